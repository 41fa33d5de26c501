using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AcMonitor.Settings;

/// <summary>Настройки в settings.json (PascalCase) в папке приложения: загрузка, сохранение, импорт, экспорт и сброс.</summary>
public sealed class SettingsStore
{
    /// <summary>Папка настроек: тут же error.log, perf.log, crash.txt, фото фона оверлея и history-sync.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AcMonitor");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        // Файл правят руками: кириллица и «+» в клавишах остаются читаемыми.
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private readonly Timer _saveTimer;
    private string? _pending;

    /// <summary>
    /// No due time is given, so the timer stays idle until NotifyChanged arms it.
    /// </summary>
    public SettingsStore() => _saveTimer = new Timer(_ => SavePending());

    public AppSettings Current { get; private set; } = new();

    public event Action? Changed;

    public void Load(bool startup)
    {
        AppSettings? s = null;
        try
        {
            if (File.Exists(FilePath))
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json);
        }
        catch (Exception ex) { App.Log(ex); }
        // A missing or unreadable file falls back to defaults; the error is only logged.
        Current = s ?? new AppSettings();
        Current.Normalize();
        if (!startup) return;
        // Язык, ключ Pro и ограничения Free на старте больше никто не применяет.
        L.Set(Current.General.Language);
        Edition.SetKey(Current.General.ProKey);
        Current.ApplyEditionColors();
    }

    /// <summary>Настройки изменились: сообщить подписчикам и сохранить (с задержкой — ползунки шлют много изменений).</summary>
    public void NotifyChanged()
    {
        Changed?.Invoke();
        // Снимок делаем сразу, в потоке вызывающего: таймер пишет готовый текст и не читает живые настройки.
        lock (_gate) _pending = JsonSerializer.Serialize(Current, Json);
        // Each call restarts the 500 ms wait, so a burst of changes gives one write 500 ms after
        // the last.
        _saveTimer.Change(500, Timeout.Infinite);
    }

    public void SaveNow()
    {
        lock (_gate)
        {
            // Cleared under the lock so a timer that is already due does not overwrite this save
            // with an older snapshot.
            _pending = null;
            Write(FilePath, JsonSerializer.Serialize(Current, Json));
        }
    }

    private void SavePending()
    {
        lock (_gate)
        {
            if (_pending == null) return;
            try { Write(FilePath, _pending); _pending = null; }
            catch (Exception ex) { App.Log(ex); }
        }
    }

    private static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a .tmp file first and is then moved over the target, so a failed write
        // leaves the previous settings.json intact.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }

    /// <summary>Экспорт в файл. Ключ Pro не выгружается: импорт всё равно оставляет ключ этого ПК.</summary>
    public void Export(string path)
    {
        var node = JsonSerializer.SerializeToNode(Current, Json)!;
        // Assumes the serialized settings always contain a General object.
        node["General"]!["ProKey"] = "";
        File.WriteAllText(path, node.ToJsonString(Json));
    }

    /// <summary>Импорт из файла; файл без настроек AcMonitor отклоняется исключением с понятным текстом.</summary>
    public void Import(string path)
    {
        AppSettings? s = null;
        try
        {
            // JSON without a top-level General object is treated as foreign. Parse errors end in
            // the same InvalidDataException, while file read errors propagate unchanged.
            if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject o && o["General"] is JsonObject)
                s = o.Deserialize<AppSettings>(Json);
        }
        catch (JsonException) { }
        if (s == null) throw new InvalidDataException(L.T("Файл не содержит настроек AcMonitor."));
        s.Normalize();
        // This PC's key is set before ApplyEditionColors, so the colours are applied with the
        // local key, not the file's.
        s.General.ProKey = Current.General.ProKey;
        s.ApplyEditionColors();
        Current = s;
        NotifyChanged();
    }

    /// <summary>Всё к стандартному, кроме ключа Pro: лицензию снимает только «Убрать ключ».</summary>
    public void Reset()
    {
        var s = new AppSettings();
        s.General.ProKey = Current.General.ProKey;
        Current = s;
        NotifyChanged();
    }
}
