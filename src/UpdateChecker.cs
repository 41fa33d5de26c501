using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AcMonitor;

/// <summary>
/// Проверка обновлений через GitHub Releases latest API. Без авто-установки: пользователь видит версию,
/// а затем скачивает/запускает установщик сам.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// Ok is false only when the check itself failed. HasUpdate is set only together with
    /// InstallerUrl, Size and Digest, so DownloadAsync can rely on all three.
    /// </summary>
    public sealed class Result
    {
        public bool Ok;
        public bool HasUpdate;
        public string Latest = "";
        public string Message = "";
        /// <summary>Установщик выбирается только из ассета текущего release.tag; ссылка формируется канонически из этого тега.</summary>
        internal Uri InstallerUrl = null!;
        internal long Size;
        internal byte[] Digest = null!;
    }
    /// <summary>Страница релизов на этом проекте (GitHub).</summary>
    public static string ReleasesPage => "https://github.com/Ixvarel/AcMonitor/releases";

    /// <summary>
    /// GitHub's API rejects requests without a User-Agent. The caller owns and disposes the
    /// returned client.
    /// </summary>
    internal static HttpClient CreateClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd("AcMonitor/" + Edition.Version);
        return client;
    }

    /// <summary>Делает один GitHub request и возвращает результат. Не меняет состояние приложения.</summary>
    public static async Task<Result> CheckAsync()
    {
        using var client = CreateClient();
        return await CheckAsync(client).ConfigureAwait(false);
    }

    /// <summary>
    /// One 10-second budget covers the request and reading the whole body.
    /// </summary>
    internal static async Task<Result> CheckAsync(HttpClient client)
    {
        try
        {
            using var stall = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var req = new HttpRequestMessage(HttpMethod.Get,
                "https://api.github.com/repos/Ixvarel/AcMonitor/releases/latest");
            req.Headers.Accept.ParseAdd("application/vnd.github+json");
            using var resp = await client.SendAsync(req, stall.Token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var bytes = await resp.Content.ReadAsByteArrayAsync(stall.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            var tag = root.GetProperty("tag_name").GetString() ?? "";
            // Only one leading "v" is stripped: "v1.2.3" becomes "1.2.3". The raw tag is still
            // used in the download URL.
            var latest = tag.StartsWith("v", StringComparison.Ordinal) ? tag[1..] : tag;
            // Tag on GitHub is untrusted remote data. Reject anything but a SemVer string and
            // compare only a successfully parsed version object against the installed one.
            if (!Version.TryParse(latest, out var latestVersion) ||
                !Regex.IsMatch(latest, @"^\d+\.\d+\.\d+(?:\.\d+)?\z"))
                return new Result { Message = L.T("GitHub вернул некорректную версию.") };

            // Version compares numerically, so 1.10.0 counts as newer than 1.9.0. An equal version
            // means no update.
            if (latestVersion <= Version.Parse(Edition.Version))
                return new Result { Ok = true, Latest = latest,
                    Message = L.T("Обновлений нет — установлена последняя версия ") + Edition.Version + "." };

            // The installer is fully determined by the release tag. Never follow another
            // asset from GitHub: a workflow compromise must not pivot to an unverified EXE.
            string installer = $"AcMonitor_{latest}_Setup.exe";
            // With tag "v1.2.3" this yields .../download/v1.2.3/AcMonitor_1.2.3_Setup.exe.
            var installerUrl = new Uri($"{ReleasesPage}/download/{tag}/{installer}");
            foreach (var a in root.GetProperty("assets").EnumerateArray())
            {
                if (a.GetProperty("name").GetString() != installer) continue;
                if (a.GetProperty("state").GetString() != "uploaded") continue;
                // The API value must equal the escaped AbsoluteUri form exactly, character for
                // character.
                if (a.GetProperty("browser_download_url").GetString() != installerUrl.AbsoluteUri) continue;
                // GitHub's API marks which state governs downloads; only "uploaded" is complete.
                // Size and full SHA‑256 digest are part of the same verified API object. Treat
                // a missing digest as "not available" rather than trusting the release tag or TLS.
                if (!a.TryGetProperty("size", out var size) || !size.TryGetInt64(out long bytesTotal) ||
                    bytesTotal <= 2 || !a.TryGetProperty("digest", out var digest) ||
                    digest.ValueKind != JsonValueKind.String) continue;
                // hex[7..] drops the 7-character "sha256:" prefix, leaving the 64 hex digits that
                // become 32 bytes.
                var hex = digest.GetString()!;
                if (!Regex.IsMatch(hex, @"^sha256:[0-9a-fA-F]{64}\z")) continue;
                return new Result { Ok = true, HasUpdate = true, Latest = latest,
                    InstallerUrl = installerUrl,
                    Size = bytesTotal, Digest = Convert.FromHexString(hex[7..]),
                    Message = L.T("Доступна новая версия ") + latest + L.T(" (у вас ") + Edition.Version + ")." };
            }
            // Do not offer a version that cannot later be downloaded and verified.
            return new Result { Latest = latest,
                Message = L.T("Новая версия есть на GitHub, но установщик или его SHA‑256 ещё недоступен.") };
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        { App.Log(ex); return new Result { Message = L.T("Не удалось проверить обновления. Проверьте подключение и попробуйте снова.") }; }
    }

    /// <summary>
    /// Expects a Result with HasUpdate set. The target file must not exist yet. Any mismatch throws
    /// InvalidDataException, and whatever was written stays on disk for the caller to handle.
    /// </summary>
    internal static async Task DownloadAsync(HttpClient client, Result release, string file, IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        // The source is linked so that caller cancellation also stops network reads. Each
        // CancelAfter restarts the 45-second timer.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        TimeSpan networkTimeout = TimeSpan.FromSeconds(45);
        stall.CancelAfter(networkTimeout);
        using var resp = await client.GetAsync(release.InstallerUrl,
            HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // Content-Length may be absent, for example with chunked transfer. In that case only the
        // byte count in the loop enforces the size.
        long? len = resp.Content.Headers.ContentLength;
        // The API size is not the security barrier, but it is an excellent early fail for
        // a truncated or unexpectedly different response. SHA‑256 below is the real check.
        if (len != null && len.Value != release.Size) throw DamagedInstaller();
        await using var src = await resp.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false);
        // CreateNew is the final filesystem guard: an existing file can never be truncated
        // or reused by the updater.
        await using var dst = new FileStream(file, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 65536, FileOptions.Asynchronous);
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var header = new byte[2];
        // Stall protection is per read. Canceling the download after completion would
        // discard a complete, undisplayed installer and throw a misleading timeout.
        stall.CancelAfter(networkTimeout);
        // Throws if the stream ends before 2 bytes. A size of at least 3 was already required by
        // CheckAsync.
        await src.ReadExactlyAsync(header, stall.Token).ConfigureAwait(false);
        if (header[0] != (byte)'M' || header[1] != (byte)'Z') throw DamagedInstaller();
        hash.AppendData(header);
        // Writes use only the caller's token, so the stall timer never interrupts disk I/O.
        await dst.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        byte[] buffer = new byte[65536];
        long done = header.Length;
        int lastPercent = 0;
        while (true)
        {
            stall.CancelAfter(networkTimeout);
            int n = await src.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
            if (n == 0) break;
            done += n;
            // Stops as soon as the stream exceeds the announced size instead of writing the
            // excess.
            if (done > release.Size) throw DamagedInstaller();
            hash.AppendData(buffer, 0, n);
            await dst.WriteAsync(buffer.AsMemory(0, n), cancellationToken).ConfigureAwait(false);
            // For example, 5,000,000 of 20,000,000 bytes gives 25. Reporting only on change caps
            // reports at about 100.
            int percent = (int)(done * 100d / release.Size);
            if (percent != lastPercent) { lastPercent = percent; progress?.Report(percent); }
        }
        // A short stream fails the size test even if its hash would match. The fixed-time
        // comparison takes equally long whether the bytes match or not.
        if (done != release.Size ||
            !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), release.Digest))
            throw DamagedInstaller();
    }

    private static InvalidDataException DamagedInstaller() =>
        new(L.T("Скачанный файл повреждён — попробуйте ещё раз."));
}
