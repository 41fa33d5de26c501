/*
 * Tests SettingsStore's loading, delayed saving, normalization, export, import and reset, plus the
 * Presets helpers. Run gives each store test a clean start: no settings.json and defaults loaded.
 * Its finally block saves at once, removes the file and sets the language back to Russian. Reload
 * reads the file through a fresh store, so a test sees only what reached disk. The preset tests
 * work on plain AppSettings objects and touch no file.
 */
using System.Text.Json;
using AcMonitor.Settings;

namespace AcMonitor.Tests;

public class SettingsTests
{
    // Хранилище общее для процесса: каждый тест начинает без settings.json и убирает его за собой.
    private static void Run(Action<SettingsStore> test)
    {
        Directory.CreateDirectory(SettingsStore.Folder);
        File.Delete(SettingsStore.FilePath);
        var store = new SettingsStore();
        // Load(false) runs before the test body, so Current starts with defaults.
        try { store.Load(false); test(store); }
        finally { store.SaveNow(); File.Delete(SettingsStore.FilePath); L.Set("ru"); }
    }

    private static AppSettings Reload() { var s = new SettingsStore(); s.Load(false); return s.Current; }

    [Fact]
    public void DefaultsWithoutFileThenNotifyChangedSavesTheSnapshotAndItLoadsBack() => Run(store =>
    {
        int changed = 0;
        // NotifyChanged is expected to raise Changed once and schedule a save of the settings as
        // they stood at that call.
        store.Changed += () => changed++;
        store.Current.General.TempUnit = TempUnit.Fahrenheit;
        store.Current.General.ScalePercent = 150;
        store.NotifyChanged();
        store.Current.General.OffsetX = 77; // after the snapshot: the delayed save must not pick it up
        Assert.Equal(1, changed);
        // The save is delayed, so this polls up to about five seconds for the file to appear.
        for (int i = 0; i < 100 && !File.Exists(SettingsStore.FilePath); i++) Thread.Sleep(50);
        var back = Reload();
        Assert.Equal(TempUnit.Fahrenheit, back.General.TempUnit);
        Assert.Equal(150, back.General.ScalePercent);
        // OffsetX reads back as its default of 10 because the change made after NotifyChanged was
        // not in the saved snapshot.
        Assert.Equal(10, back.General.OffsetX);
        // SaveNow writes the current state at once, including the later change.
        store.SaveNow();
        Assert.Equal(77, Reload().General.OffsetX);
    });

    [Fact]
    public void HandEditedOrBrokenFileIsNormalized() => Run(store =>
    {
        File.WriteAllText(SettingsStore.FilePath, """
            { "General": { "UpdateIntervalMs": 333, "ScalePercent": 900, "Language": "de", "Mode": "Line" },
              "Appearance": { "FontName": "" }, "Gpu": null, "UserPresets": [ { "Name": " " } ] }
            """);
        var s = Reload();
        // UpdateIntervalMs 333 comes back as 250, ScalePercent 900 as 200, and the language "de"
        // as empty, while the Line mode name is kept.
        Assert.Equal((250, 200, "", OverlayMode.Line), (s.General.UpdateIntervalMs, s.General.ScalePercent, s.General.Language, s.General.Mode));
        // An empty font name falls back to Segoe UI, a null Gpu section to defaults, and a preset
        // with a blank name is dropped.
        Assert.Equal("Segoe UI", s.Appearance.FontName);
        Assert.True(s.Gpu.Show);
        Assert.Empty(s.UserPresets);
        File.WriteAllText(SettingsStore.FilePath, "{ not json");
        // Unparseable JSON loads defaults instead of throwing.
        Assert.Equal(250, Reload().General.UpdateIntervalMs);
    });

    [Fact]
    public void ExportLeavesOutTheKeyAndImportKeepsThisPcKeyOrRefusesForeignFiles() => Run(store =>
    {
        L.Set("ru");
        // A unique folder under the test home keeps the exported file apart from other runs.
        string dir = Directory.CreateDirectory(Path.Combine(TestSetup.Home, "export-" + Guid.NewGuid().ToString("N"))).FullName;
        string file = Path.Combine(dir, "s.json");
        store.Current.General.ProKey = "KEY-A";
        store.Current.Fps.DropBelow = 90;
        store.Export(file);
        // Export writes the key as an empty string.
        Assert.Equal("", JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("General").GetProperty("ProKey").GetString());

        var other = new SettingsStore();
        other.Current.General.ProKey = "KEY-B";
        try
        {
            // Import takes the file's values but keeps this store's own ProKey.
            other.Import(file);
            Assert.Equal(90, other.Current.Fps.DropBelow);
            Assert.Equal("KEY-B", other.Current.General.ProKey);
            // JSON holding only an Fps section and text that is not JSON are both refused with the
            // same message, and the earlier import stays in place.
            foreach (var text in new[] { """{ "Fps": { "DropBelow": 30 } }""", "hello" })
            {
                File.WriteAllText(file, text);
                var ex = Assert.Throws<InvalidDataException>(() => other.Import(file));
                Assert.Equal("Файл не содержит настроек AcMonitor.", ex.Message);
            }
            Assert.Equal(90, other.Current.Fps.DropBelow);
        }
        finally { other.SaveNow(); Directory.Delete(dir, true); }
    });

    [Fact]
    public void ResetRestoresDefaultsButKeepsTheProKey() => Run(store =>
    {
        store.Current.General.ProKey = "KEY-A";
        store.Current.General.ScalePercent = 150;
        // Reset brings ScalePercent back to its default of 100 but carries the ProKey over.
        store.Reset();
        Assert.Equal(100, store.Current.General.ScalePercent);
        Assert.Equal("KEY-A", store.Current.General.ProKey);
    });

    [Fact]
    public void NextPresetHotkeyWalksAllPresetsAndWrapsAround()
    {
        var s = new AppSettings();
        // These are all preset names in the order that ApplyByIndex walks them.
        var names = Presets.AllNames(s);
        // как App.NextPreset: следующий после последнего применённого
        string Next() => Presets.ApplyByIndex(s, Presets.IndexOf(s, s.General.LastPreset) + 1);
        foreach (var n in names)
        {
            Assert.Equal(n, Next());
            Assert.Equal(n, s.General.LastPreset);
        }
        // After the last name the index runs past the end and wraps around to the first preset.
        Assert.Equal(names[0], Next());
    }

    [Fact]
    public void UnknownNamesAndFreeUserPresetsAreRefusedAndChangeNothing()
    {
        // The test runs under Free because no key is set.
        Assert.False(Edition.IsPro);
        var s = new AppSettings();
        s.UserPresets.Add(new UserPreset { Name = "Мой", Mode = OverlayMode.Line });
        // In Free, AllNames lists only the built-in and line presets and leaves the user preset
        // out.
        Assert.Equal(Presets.Builtin.Concat(Presets.Lines).Select(p => p.Name), Presets.AllNames(s));
        string before = JsonSerializer.Serialize(s);
        Assert.False(Presets.ApplyNamed(s, "Мой"));
        Assert.False(Presets.ApplyNamed(s, "Нет такого"));
        // Comparing the serialized JSON shows that the refused names changed no setting.
        Assert.Equal(before, JsonSerializer.Serialize(s));
    }

    [Fact]
    public void PresetChangesShownMetricsAndModeButNotLookOrPlace()
    {
        var s = new AppSettings();
        s.General.Position = OverlayPos.BottomRight;
        s.General.ScalePercent = 150;
        s.Appearance.FontName = "Consolas";
        s.Fps.ValueColor = "#123456";
        s.Gpu.HeaderColor = "#654321";
        s.Fps.DropAlert = true;
        // This serializes the look, position, scale, colours and alert settings that a preset must
        // leave alone.
        string Kept() => JsonSerializer.Serialize(new object[] { s.Appearance, s.General.Position, s.General.ScalePercent,
            s.Fps.ValueColor, s.Gpu.HeaderColor, s.Graph.Color, s.Fps.DropAlert, s.Stats.SaveReports });
        string before = Kept();

        // "Строка" switches to Line mode, shows RAM used and hides GPU power; "Только FPS" returns
        // to Full mode showing FPS alone.
        Assert.True(Presets.ApplyNamed(s, "Строка"));
        Assert.Equal(OverlayMode.Line, s.General.Mode);
        Assert.True(s.Ram.Used);
        Assert.False(s.Gpu.Power);
        Assert.True(Presets.ApplyNamed(s, "Только FPS"));
        Assert.Equal(OverlayMode.Full, s.General.Mode);
        Assert.True(s.Fps.Fps);
        Assert.False(s.Fps.Avg || s.Gpu.Show || s.Graph.Show);
        Assert.Equal(before, Kept());
    }
}
