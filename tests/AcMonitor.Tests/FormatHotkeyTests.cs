/*
 * Checks that Format turns readings into text in the chosen units, and that Hotkey.TryParse maps
 * text to modifier flags and a key code or refuses it. The language is set to Russian first
 * because the unit names are localized.
 */
using AcMonitor.Monitoring;
using AcMonitor.Native;
using AcMonitor.Settings;

namespace AcMonitor.Tests;

public class FormatHotkeyTests
{
    [Fact]
    public void ReadingsFollowTheChosenUnitsAndMissingDataIsADash()
    {
        L.Set("ru");
        var si = new GeneralSettings();
        var alt = new GeneralSettings { TempUnit = TempUnit.Fahrenheit, FreqUnit = FreqUnit.GHz, MemUnit = MemUnit.MB };
        Assert.Equal("65 °C", Format.Temp(65, si));
        // 100 °C becomes 212 °F, while 2345.6 MHz rounds to 2346 MHz, or to 2.35 with two decimals
        // in GHz.
        Assert.Equal("212 °F", Format.Temp(100, alt));
        Assert.Equal("2346 МГц", Format.Freq(2345.6, si));
        Assert.Equal("2.35 ГГц", Format.Freq(2345.6, alt));
        // 8192 MB shows as 8.0 GB and the total as a whole 16. The total is left out when the
        // fourth argument is true or when the total is NaN.
        Assert.Equal("8.0 / 16 ГБ", Format.Mem(8192, 16384, si, false));
        Assert.Equal("8.0 ГБ", Format.Mem(8192, 16384, si, true));
        Assert.Equal("8192 / 16384 МБ", Format.Mem(8192, 16384, alt, false));
        Assert.Equal("8.0 ГБ", Format.Mem(8192, double.NaN, si, false));
        // A NaN reading gives a dash in every formatter.
        Assert.All(new[] { Format.Temp(double.NaN, alt), Format.Freq(double.NaN, si), Format.Mem(double.NaN, 1, si, false) }, v => Assert.Equal("—", v));
    }

    [Fact]
    public void HotkeyTextGivesModifiersAndKeyCode()
    {
        Assert.True(Hotkey.TryParse("Ctrl+Shift+O", out uint mods, out uint vk));
        Assert.Equal((Hotkey.MOD_CONTROL | Hotkey.MOD_SHIFT, (uint)'O'), (mods, vk));
        Assert.True(Hotkey.TryParse("F12", out mods, out vk));
        // F12 maps to virtual-key 0x7B with no modifiers, while letters and digits use their
        // character code.
        Assert.Equal((0u, 0x7Bu), (mods, vk));
        // Letter case and spaces around the plus signs make no difference.
        Assert.True(Hotkey.TryParse("alt + win + 5", out mods, out vk));
        Assert.Equal((Hotkey.MOD_ALT | Hotkey.MOD_WIN, (uint)'5'), (mods, vk));
    }

    [Fact]
    public void BadHotkeyTextIsRefused()
    {
        // пусто, нет клавиши, чужая клавиша, одни модификаторы, клавиша не последней, F вне 1–24
        foreach (var text in new[] { "", "Ctrl+", "Ctrl+Foo", "Ctrl+Shift", "O+Ctrl", "F0", "F25" })
        {
            Assert.False(Hotkey.TryParse(text, out uint mods, out uint vk), text);
            // On refusal both outputs are zeroed.
            Assert.Equal((0u, 0u), (mods, vk));
        }
    }
}
