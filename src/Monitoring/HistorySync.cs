/*
 * Keeps a per-account queue of session summaries on disk and pushes it to the user's profile
 * through Account. Each owner gets a folder named by a hash of the owner string. Each record gets
 * a file named by a hash of the machine id and session file name, and its extension carries the
 * state: .json pending upload, .delete a pending server delete, .sent confirmed, .rejected
 * refused. Enqueue, QueueExistingAsync and QueueNote write pending documents through Queue, and
 * Remove writes tombstones. RunAsync drains tombstones before uploads, QueueGate pairs each
 * existence check with the write that follows it, and _owner/_state feed Status.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AcMonitor.Settings;
using AcMonitor.Updates;

namespace AcMonitor.Monitoring;

// Opt-in cloud mirror of SessionHistory: each record joins a local queue
// that is uploaded in the background.
internal static class HistorySync
{
    private static readonly string Root = Path.Combine(SettingsStore.Folder, "history-sync");
    /// <summary>
    /// Set for the whole of RunAsync, so a call made while an upload is in flight returns at once
    /// instead of starting a second pass over the same folder.
    /// </summary>
    private static bool _running;
    private static string _owner = "";
    /// <summary>
    /// One of queued, busy, offline, account, error or ok; it only describes _owner, so Status
    /// ignores it once the signed-in owner differs.
    /// </summary>
    private static string _state = "";
    private static readonly object QueueGate = new();

    /// <summary>
    /// Until assigned, sync stays off: Status reports it disabled, CaptureOwner returns "" and
    /// RunAsync never starts.
    /// </summary>
    internal static Func<bool> Enabled = () => false;

    /// <summary>
    /// Lower-case hex SHA-256 of the UTF-8 bytes, always 64 characters, so owners and file names
    /// never appear in paths.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string Folder(string owner) => Path.Combine(Root, Hash(owner));
    /// <summary>
    /// Only the file name is hashed with the machine id, so the same session file name on two
    /// machines yields two different ids, and the directory part plays no role.
    /// </summary>
    private static string RecordId(string path) => Hash(Account.MachineId + "|" + Path.GetFileName(path));
    // Some JSON source already holds a synchronization state for this record;
    // do not resurrect it into the queue.
    private static bool QueueBlocked(string pending) =>
        File.Exists(pending)
        || File.Exists(Path.ChangeExtension(pending, ".sent"))
        || File.Exists(Path.ChangeExtension(pending, ".rejected"))
        || File.Exists(Path.ChangeExtension(pending, ".delete"));

    /// <summary>
    /// Checks run in order: disabled, no signed-in owner, owner differing from the one the last
    /// state belongs to, then the stored state.
    /// </summary>
    internal static string Status()
    {
        if (!Enabled())
            return L.T("Синхронизация отключена.");
        var (_, owner) = Account.HistoryCredentials();
        if (owner == "")
            return L.T("Войдите в профиль AcMonitor, чтобы синхронизировать историю.");
        if (owner != _owner)
            return L.T("Готово к синхронизации.");
        return L.T(_state switch
        {
            "queued" => "Есть сессии в очереди.",
            "busy" => "Синхронизирую историю…",
            "offline" => "Ожидает интернета. Повторю автоматически.",
            "account" => "Не удалось подтвердить аккаунт. Проверьте вход и повторите.",
            "error" => "Не все сессии удалось синхронизировать.",
            "ok" => "История синхронизирована.",
            _ => "Готово к синхронизации."
        });
    }

    /// <summary>
    /// Returns "" both when sync is disabled and when nobody is signed in, so callers comparing a
    /// captured owner with this value refuse either case.
    /// </summary>
    internal static string CaptureOwner()
    {
        if (!Enabled())
            return "";
        return Account.HistoryCredentials().Item2;
    }

    internal static void Enqueue(SessionRecord record, string path, string owner)
    {
        // The owner was captured by the caller earlier; if the account changed or sync was turned
        // off since then, the record is left alone.
        if (owner == "" || owner != CaptureOwner())
            return;
        if (Queue(record, path, owner))
        {
            // Owner and state change only when a document was actually written.
            _owner = owner;
            _state = "queued";
        }
    }

    // Temporary write + atomic rename: no partial pending JSON or lost record on cancellation.
    // The rename and the one already-sent check are the same QueueGate transition
    // as Remove's tombstone — without it, a point of deletion between the check
    // and the Move can resurrect a deleted session.
    private static bool Queue(SessionRecord record, string path, string owner)
    {
        // Returns true only when a new pending document was placed. False covers invalid records,
        // records already known in any state, a vanished source file and any exception.
        try
        {
            // Rejects starts before 2000 and durations that are negative, non-finite or above
            // 604800 seconds (seven days).
            if (record.Start.Year < 2000 || record.Seconds < 0 || record.Seconds > 604800
                || !double.IsFinite(record.Seconds))
                return false;
            string id = RecordId(path);
            string folder = Folder(owner);
            Directory.CreateDirectory(folder);
            string pending = Path.Combine(folder, id + ".json");
            // Cheap early exit before serialising; the same check is repeated under QueueGate just
            // before the rename.
            if (QueueBlocked(pending))
                return false;
            int total = record.Points.Count;
            // Picks at most 40 evenly spaced points, including the first and last. With 100
            // points, index i*99/39 gives 0, 2, 5 … 99; with one point, steps is 1 and index 0 is
            // used; with none, the array is empty. The Where then drops points whose second
            // element is missing, non-finite or negative, so fewer than 40 values may be sent,
            // each rounded to one decimal.
            int steps = Math.Min(total, 40);
            // Only the game's file name and a normalised kind (bench or session) go into the
            // document; note is null when the record carries none.
            var document = new
            {
                id,
                startUnix = new DateTimeOffset(record.Start).ToUnixTimeSeconds(),
                kind = record.Kind == "bench" ? "bench" : "session",
                game = Path.GetFileName(record.Game ?? ""),
                seconds = (int)Math.Round(record.Seconds),
                avg = SessionHistory.N(record.Avg),
                low1 = SessionHistory.N(record.Low1),
                stutters = record.Stutters,
                gpuTempMax = SessionHistory.N(record.GpuTempMax),
                cpuTempMax = SessionHistory.N(record.CpuTempMax),
                note = record.BenchmarkNote,
                points = Enumerable.Range(0, steps)
                    .Select(i => record.Points[steps == 1 ? 0 : i * (total - 1) / (steps - 1)])
                    .Where(p => p != null && p.Length > 1 && float.IsFinite(p[1]) && p[1] >= 0)
                    .Select(p => Math.Round(p[1], 1))
                    .ToArray()
            };
            // A unique temporary name keeps concurrent Queue calls for the same record from
            // writing into one file.
            string temp = pending + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(document));
                lock (QueueGate)
                {
                    // The session file may have been deleted, or the record tombstoned or queued,
                    // while the JSON was being written; either way the temp file is discarded.
                    if (!File.Exists(path) || QueueBlocked(pending))
                        return false;
                    File.Move(temp, pending);
                }
                return true;
            }
            finally
            {
                // Runs on every path. After a successful Move the temp file no longer exists, and
                // File.Delete on a missing file does nothing.
                File.Delete(temp);
            }
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return false;
        }
    }

    // A non-synchronized record is a purely local delete. For a synchronized one,
    // the tombstone (or its unsent pending record) exists before the local file
    // disappears, so the delete does not race the upload.
    internal static bool Remove(SessionRecord record, string owner)
    {
        // Without an owner nothing was ever synced for this record, so only the local file is
        // deleted.
        if (owner == "")
            return SessionHistory.Delete(record);
        // An owner captured under another account, or with sync now off, is refused without
        // touching the file.
        if (owner != CaptureOwner())
            return false;
        lock (QueueGate)
        {
            try
            {
                string folder = Folder(owner);
                Directory.CreateDirectory(folder);
                string tombstone = Path.Combine(folder, RecordId(record.FilePath) + ".delete");
                // A tombstone that already existed belongs to an earlier Remove and must survive
                // if this delete fails.
                bool wasDelete = File.Exists(tombstone);
                if (!wasDelete)
                    File.WriteAllText(tombstone, "");
                // Any pending .json for the record stays until RunAsync gets the server's
                // confirmation and removes it together with the tombstone.
                if (!SessionHistory.Delete(record))
                {
                    if (!wasDelete)
                        File.Delete(tombstone);
                    return false;
                }
                _owner = owner;
                _state = "queued";
                return true;
            }
            catch (Exception ex)
            {
                App.Log(ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Caps every batch at 16 files; a missing folder gives an empty batch.
    /// </summary>
    private static string[] Pending(string folder, string pattern) => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, pattern).Take(16).ToArray()
        : [];

    internal static async Task QueueExistingAsync()
    {
        var (_, owner) = Account.HistoryCredentials();
        if (!Enabled() || owner == "")
            return;
        // Scans on a worker thread. QueueBlocked makes records already pending, sent, rejected or
        // deleted fall through, so repeating this only adds new ones.
        await Task.Run(() =>
        {
            foreach (var record in SessionHistory.Load(5000))
            {
                // Stops scanning once the account changes or sync is disabled, since CaptureOwner
                // then differs.
                if (CaptureOwner() != owner)
                    return;
                Queue(record, record.FilePath, owner);
            }
        });
        await RunAsync();
    }

    internal static async Task RunAsync()
    {
        var (token, owner) = Account.HistoryCredentials();
        if (_running || !Enabled() || owner == "")
            return;
        _running = true;
        _owner = owner;
        string folder = Folder(owner);
        try
        {
            // Set by any rejection and kept across all rounds, so a later clean round cannot
            // report ok. The loop runs at most four rounds, each sending one batch of up to 16
            // tombstones or, when none remain, up to 16 pending documents.
            bool failed = false;
            // Bounded: a new record created during the upload waits for the next call.
            for (int round = 0; round < 4 && Enabled(); round++)
            {
                // Compares the (token, owner) pair, so signing out or into another account mid-run
                // stops further requests with stale credentials.
                if (Account.HistoryCredentials() != (token, owner))
                    break;

                string[] deletes = Pending(folder, "*.delete");
                if (deletes.Length > 0)
                {
                    _state = "busy";
                    // File names without extension are the record ids sent to the server.
                    string[] ids = deletes.Select(Path.GetFileNameWithoutExtension).ToArray()!;
                    var deleted = await Account.DeleteSyncedHistoryAsync(token, owner, ids);
                    // A reply that is not a JSON element counts as no connection; tombstones stay
                    // and the next call retries them.
                    if (deleted is not JsonElement reply) { _state = "offline"; return; }
                    string replyState = Account.Str(reply, "state");
                    if (replyState != "ok")
                    {
                        // logout and forbidden point to the account, any other state to a general
                        // error; either way every tombstone is kept.
                        _state = replyState is "logout" or "forbidden" ? "account" : "error";
                        return;
                    }
                    if (!reply.TryGetProperty("deleted", out var gone)
                        || gone.ValueKind != JsonValueKind.Array)
                    {
                        _state = "error";
                        return;
                    }
                    var removed = gone.EnumerateArray()
                        .Where(id => id.ValueKind == JsonValueKind.String)
                        .Select(id => id.GetString())
                        .ToHashSet()!;
                    // Confirmation is all-or-nothing: one id missing from deleted keeps the whole
                    // batch for a retry.
                    if (!ids.All(removed.Contains))
                    {
                        // Never drop a tombstone the server did not confirm.
                        _state = "error";
                        return;
                    }
                    // .sent is written before the pending .json and the tombstone are removed, so
                    // at no moment does Queue see the record as unknown.
                    lock (QueueGate)
                        foreach (string file in deletes)
                        {
                            // The .sent marker keeps the deleted record from being queued again.
                            File.WriteAllText(Path.ChangeExtension(file, ".sent"), "");
                            File.Delete(Path.ChangeExtension(file, ".json"));
                            File.Delete(file);
                        }
                    _state = "queued";
                    // The next round looks for tombstones again, so deletes are drained before any
                    // upload starts.
                    continue;
                }

                var files = Pending(folder, "*.json");
                if (files.Length == 0)
                {
                    // Nothing left to upload; a rejection in an earlier round still reports error.
                    _state = failed ? "error" : "ok";
                    return;
                }
                _state = "busy";
                // A malformed pending file throws here and ends the run as error through the catch
                // below.
                var records = files.Select(path => JsonSerializer.Deserialize<JsonElement>(
                    File.ReadAllText(path))).ToArray();
                var uploaded = await Account.UploadHistoryAsync(token, owner, records);
                if (uploaded is not JsonElement body) { _state = "offline"; return; }
                string state = Account.Str(body, "state");
                if (state != "ok")
                {
                    _state = state is "logout" or "forbidden" ? "account" : "error";
                    return;
                }
                // Accepted and rejected ids not in this batch, and non-string entries, are
                // ignored.
                foreach (string outcome in new[] { "accepted", "rejected" })
                {
                    if (!body.TryGetProperty(outcome, out var data) || data.ValueKind != JsonValueKind.Array)
                        continue;
                    foreach (var item in data.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.String)
                            continue;
                        string? file = Array.Find(files, f => Path.GetFileNameWithoutExtension(f) == item.GetString());
                        if (file == null)
                            continue;
                        // The file is compared with the exact text that was uploaded; if QueueNote
                        // replaced it meanwhile, the text differs and the file stays pending.
                        lock (QueueGate)
                        {
                            // A note saved during the upload queued a newer document: it waits for the next round.
                            if (File.Exists(file) && File.ReadAllText(file) != records[Array.IndexOf(files, file)].GetRawText())
                                continue;
                            if (outcome == "accepted")
                            {
                                File.WriteAllText(Path.ChangeExtension(file, ".sent"), "");
                                File.Delete(file);
                            }
                            else
                            {
                                // An invalid record is moved out of the pending path. Its JSON stays for diagnostics.
                                File.Move(file, Path.ChangeExtension(file, ".rejected"), true);
                                failed = true;
                            }
                        }
                    }
                }
                // With no rejection the state stays queued, so the next round, or the final check,
                // decides whether everything went through.
                _state = failed ? "error" : "queued";
            }
            // After four rounds, a credential change or sync being disabled, ok is reported only
            // if no document or tombstone remains and no error occurred. Otherwise the current
            // state, often queued, remains for the next call.
            _state = Pending(folder, "*.json").Length == 0 && Pending(folder, "*.delete").Length == 0
                && _state != "error" ? "ok" : _state;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            _state = "error";
        }
        finally
        {
            // Cleared on every exit, including the early returns, so the next RunAsync can start.
            _running = false;
        }
    }

    // Заметка сохраняется в файле записи, а в профиль уходит той же выгрузкой, что и записи:
    // запись заново встаёт в очередь, уже с полем note (null — заметка удалена).
    internal static async Task<HistorySyncResult> ApplyNotesAsync(HistoryNoteChange change, string owner)
    {
        // &= does not short-circuit, so the note is saved to every record even after one fails; a
        // null note is saved as an empty string.
        bool local = true;
        foreach (var record in change.Records)
            local &= SessionHistory.SaveBenchmarkNote(record, change.Note ?? "");
        // A failed local save or a missing owner returns with an empty message and queues nothing.
        if (!local || owner == "")
            return new HistorySyncResult(local, "");
        // The note is kept locally, but under another account it is not sent.
        if (owner != CaptureOwner())
            return new HistorySyncResult(true, Status());
        var queued = change.Records.Where(r => QueueNote(r, owner)).ToArray();
        // One record that could not be requeued makes the whole result report a partial sync, and
        // no upload is started.
        if (queued.Length < change.Records.Length)
            return new HistorySyncResult(true, L.T("Не все сессии удалось синхронизировать."));
        await RunAsync();
        // Success is judged from disk after the run: each queued record has no pending .json and
        // has a .sent marker.
        bool sent = queued.All(r => !File.Exists(Path.Combine(Folder(owner), RecordId(r.FilePath) + ".json"))
            && File.Exists(Path.Combine(Folder(owner), RecordId(r.FilePath) + ".sent")));
        return new HistorySyncResult(true, sent ? "" : Status());
    }

    // Запись с заметкой заново встаёт в очередь той же Queue (документ несёт поле note), если её не удаляют.
    private static bool QueueNote(SessionRecord record, string owner)
    {
        string pending = Path.Combine(Folder(owner), RecordId(record.FilePath) + ".json");
        try
        {
            // Monitor locks are reentrant, so Queue taking QueueGate again does not block. Holding
            // it across the deletes and Queue means RunAsync sees either the old document or the
            // new one, never a gap between them.
            lock (QueueGate)
            {
                if (File.Exists(Path.ChangeExtension(pending, ".delete")))
                    return false;
                Directory.CreateDirectory(Folder(owner));
                // Removing these three files clears everything QueueBlocked checks apart from the
                // tombstone, so Queue writes a fresh document carrying the current note.
                foreach (string ext in new[] { ".json", ".sent", ".rejected" })
                    File.Delete(Path.ChangeExtension(pending, ext));
                if (!Queue(record, record.FilePath, owner))
                    return false;
            }
            _owner = owner;
            _state = "queued";
            return true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            return false;
        }
    }
}
