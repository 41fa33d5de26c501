namespace AcMonitor.Native;

/// <summary>Текстовая запись сочетания из настроек («Ctrl+Shift+O», «Alt+F10», «F12») → модификаторы и код клавиши для RegisterHotKey.</summary>
public static class Hotkey
{
    public const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_SHIFT = 0x4, MOD_WIN = 0x8;

    /// <summary>Клавиши: буквы A–Z, цифры 0–9, F1–F24; перед ними — модификаторы Ctrl, Shift, Alt, Win.</summary>
    public static bool TryParse(string text, out uint mods, out uint vk)
    {
        mods = 0; vk = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        uint m = 0, k = 0;
        foreach (string raw in text.Split('+'))
        {
            string t = raw.Trim();
            // Checked before the token is read, so any token after the key fails, even a modifier:
            // "O+Ctrl" is rejected.
            if (k != 0) return false; // клавиша — только последней
            switch (t.ToUpperInvariant())
            {
                case "CTRL": case "CONTROL": m |= MOD_CONTROL; continue;
                case "SHIFT": m |= MOD_SHIFT; continue;
                case "ALT": m |= MOD_ALT; continue;
                case "WIN": m |= MOD_WIN; continue;
            }
            // An empty token, as in "Ctrl++O", reaches Key and returns 0.
            k = Key(t);
            if (k == 0) return false;
        }
        if (k == 0) return false; // одни модификаторы
        mods = m; vk = k;
        return true;
    }

    static uint Key(string t)
    {
        if (t.Length == 1)
        {
            char c = char.ToUpperInvariant(t[0]);
            return c is >= 'A' and <= 'Z' or >= '0' and <= '9' ? c : 0u; // VK_A…VK_Z и VK_0…VK_9 совпадают с ASCII
        }
        // Accepts only F1–F24. The second char may not be '0', which rules out "F0" and "F05", and
        // NumberStyles.None rejects signs and spaces. "F12" gives 0x70 + 11 = 0x7B.
        if (t.Length is 2 or 3 && (t[0] == 'F' || t[0] == 'f') && t[1] != '0'
            && int.TryParse(t.AsSpan(1), System.Globalization.NumberStyles.None, null, out int n) && n <= 24)
            return 0x70u + (uint)(n - 1); // VK_F1 = 0x70
        return 0;
    }
}
