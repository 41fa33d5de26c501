/*
 * Stores each finished session or benchmark as one compact UTF-8 JSON file in a history subfolder
 * of the reports folder, and reads the files back newest first. Save builds the file name from the
 * start time, an optional bench marker, a cleaned game name and the start ticks in hex, then
 * passes the record and its path to HistorySync.Enqueue. Load and LoadFor sort by file name, which
 * gives time order because every name starts with a sortable timestamp. Read fills in FilePath and
 * empty lists, and SaveBenchmarkNote and Delete then work through that FilePath.
 */
using System.IO;
using System.Text.Json;


namespace AcMonitor.Monitoring;


/// <summary>История замеров: каждое завершение сессии = JSON-файл в папке истории.
/// Все числовые поля — NaN→-1. При ошибке записи молча пропускается, приложение не падает.</summary>
public static class SessionHistory
{
    /// <summary>
    /// In LoadFor's Free mode each kind is capped separately, so up to 5 sessions and 5 benchmarks
    /// (10 files) are shown.
    /// </summary>
    public const int FreeLimit = 5;
    /// <summary>
    /// The limit applies after trimming; a longer note is rejected, not shortened.
    /// </summary>
    public const int BenchmarkNoteLimit = 160;

    /// <summary>
    /// The history lives inside the reports folder, so moving SessionTracker.Folder also moves it.
    /// </summary>
    public static readonly string Folder = Path.Combine(SessionTracker.Folder, "история");

    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = false };

    /// <summary>Пишет JSON-файл; возвращает полный путь файла или null при ошибке.</summary>
    public static string Save(SessionRecord r, string syncOwner)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The timestamp comes first so that sorting names in descending order lists the newest
            // sessions first.
            string stamp = r.Start.ToString("yyyy-MM-dd_HH-mm-ss");
            // The hex ticks keep names apart when two records share a start second and a game;
            // bench records get the _bench_ marker that LoadFor looks for.
            string file = stamp + "_" + (r.Kind == "bench" ? "bench_" : "")
                        + Safe(Path.GetFileNameWithoutExtension(r.Game)) + "_" + r.Start.Ticks.ToString("x") + ".json";
            string path = Path.Combine(Folder, file);
            // Written as UTF-8 without a BOM, and read back as UTF-8 in Read.
            File.WriteAllText(path, JsonSerializer.Serialize(r, Json), new System.Text.UTF8Encoding(false));
            // Queued for sync only after a successful write; if the write throws, nothing is
            // queued and null is returned.
            HistorySync.Enqueue(r, path, syncOwner);
            return path;
        }
        catch { return null; }
    }

    /// <summary>
    /// Each FPS figure goes through N, so NaN becomes -1 and other values are rounded to 0.1; a
    /// null snapshot leaves the GPU and CPU names empty.
    /// </summary>
    public static string SaveBench(string game, DateTime start, int seconds, double avg, double low1, double low01,
                                   double worst, int stutters, string grade, HwSnapshot h, string syncOwner)
    {
        var r = new SessionRecord
        {
            Kind = "bench", Game = game ?? "", Start = start, Seconds = seconds,
            Avg = N(avg), Low1 = N(low1), Low01 = N(low01), Worst = N(worst),
            Stutters = stutters, Grade = grade ?? "",
            GpuName = h != null ? h.GpuName : "",
            CpuName = h != null ? h.CpuName : ""
        };
        return Save(r, syncOwner);
    }
    internal static bool SaveBenchmarkNote(SessionRecord record, string input)
    {
        // Only bench records that have a FilePath can take a note.
        if (record.Kind != "bench" || string.IsNullOrEmpty(record.FilePath)) return false;
        // The note is trimmed before the length check, so surrounding spaces do not count toward
        // the 160 characters.
        string note = input.Trim();
        if (note.Length > BenchmarkNoteLimit) return false;
        // The temp file sits beside the target so File.Replace can swap it in; the finally block
        // removes it if it is left behind.
        string tmp = record.FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The file is edited as a raw JSON tree instead of re-serializing the record, so every
            // other field keeps its stored value; Kind is checked again in the file itself.
            var parsed = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(record.FilePath));
            if (parsed is not System.Text.Json.Nodes.JsonObject root ||
                root["Kind"]?.GetValue<string>() != "bench") return false;
            // An empty note deletes the property rather than storing an empty string.
            if (note.Length == 0) root.Remove("BenchmarkNote");
            else root["BenchmarkNote"] = note;
            File.WriteAllText(tmp, root.ToJsonString(Json));
            // The in-memory record changes only after the replace succeeds, so on failure memory
            // and disk still agree.
            File.Replace(tmp, record.FilePath, null);
            record.BenchmarkNote = note.Length == 0 ? null : note;
            return true;
        }
        catch (Exception ex) { App.Log(ex); return false; }
        finally { try { File.Delete(tmp); } catch { } }
    }

    /// <summary>Сессии за всё время, свежие сверху.</summary>
    public static List<SessionRecord> Load(int max = 100)
    {
        var list = new List<SessionRecord>();
        try
        {
            if (!Directory.Exists(Folder)) return list;
            // max limits the number of files read, not the records returned, so unreadable files
            // make the list shorter.
            var files = Directory.GetFiles(Folder, "*.json").OrderByDescending(x => x).Take(max);
            foreach (string f in files)
            {
                var r = Read(f);
                if (r != null) list.Add(r);
            }
        }
        catch { }
        return list;
    }

    /// <summary>Для экрана истории: Pro видит всё, в Free — только последние 5 сессий и 5 бенчмарков (остальное прячется).</summary>
    public static List<SessionRecord> LoadFor(bool pro, out int hidden)
    {
        hidden = 0;
        // Pro reads up to 5000 files with no hidden count.
        if (pro) return Load(5000);
        var list = new List<SessionRecord>();
        try
        {
            if (!Directory.Exists(Folder)) return list;
            int shownSess = 0, shownBench = 0;
            foreach (string f in Directory.GetFiles(Folder, "*.json").OrderByDescending(x => x))
            {
                // The kind is taken from the file name, so hidden files are counted without being
                // opened.
                bool isBench = Path.GetFileName(f).IndexOf("_bench_", StringComparison.OrdinalIgnoreCase) >= 0;
                // For example, 7 session files and 2 bench files give 5 sessions and 2 benches
                // shown, with hidden = 2.
                if (isBench ? shownBench >= FreeLimit : shownSess >= FreeLimit) { hidden++; continue; }
                SessionRecord r = Read(f);
                // Unreadable files count as neither shown nor hidden.
                if (r != null) { list.Add(r); if (isBench) shownBench++; else shownSess++; }
            }
        }
        catch { }
        return list;
    }

    static SessionRecord Read(string f)
    {
        try
        {
            var r = JsonSerializer.Deserialize<SessionRecord>(File.ReadAllText(f, System.Text.Encoding.UTF8), Json);
            if (r == null) return null;
            r.FilePath = f;
            // Files that lack these arrays get empty lists, so callers need no null checks.
            if (r.Points == null) r.Points = new List<float[]>();
            if (r.Problems == null) r.Problems = new List<string>();
            return r;
        }
        catch { return null; }
    }

    internal static bool Delete(SessionRecord r)
    {
        // A record with no FilePath has no file to delete.
        if (string.IsNullOrEmpty(r.FilePath)) return false;
        try { File.Delete(r.FilePath); return true; }
        catch (Exception ex) { App.Log(ex); return false; }
    }

    /// <summary>NaN/Infinity не JSON → -1, остальное округлить до 0.1.</summary>
    public static double N(double v)
    {
        // For example, 59.96 becomes 60.0, and a value that Format.Ok rejects becomes -1.
        if (!Format.Ok(v)) return -1;
        return Math.Round(v, 1);
    }

    static string Safe(string s)
    {
        // A null or empty name becomes "game"; invalid file-name characters become underscores,
        // and the result is cut to 50 characters.
        if (string.IsNullOrEmpty(s)) return "game";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length > 50 ? s.Substring(0, 50) : s;
    }
}
