/*
 * Gives UpdateChecker a fake GitHub: an in-process handler answers api.github.com with release
 * JSON and every other host with installer bytes. Release builds that JSON for a tag with one
 * Setup.exe asset whose size matches Installer and whose digest is optional. Check and Download
 * each make a new HttpClient on the handler. The tests cover an update offered, downloaded and
 * matched against its SHA-256 digest. They also cover refusal without a digest or with a tag that
 * is not x.y.z, no offer for the running version, and a damaged installer.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace AcMonitor.Tests;

// GitHub is played by an in-process handler: no request leaves the test.
public class UpdateCheckerTests
{
    /// <summary>
    /// The handler routes only by host: the release API gets the JSON text, and any other URL, such
    /// as the download, gets the installer bytes, all with 200 OK.
    /// </summary>
    private sealed class GitHub(string release, byte[] installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = req.RequestUri!.Host == "api.github.com" ? new StringContent(release) : new ByteArrayContent(installer)
            });
    }

    /// <summary>
    /// The fake installer starts with the MZ bytes of a Windows executable, followed by 5000
    /// patterned bytes.
    /// </summary>
    private static readonly byte[] Installer = [(byte)'M', (byte)'Z', .. Enumerable.Range(0, 5000).Select(i => (byte)(i * 7))];
    /// <summary>
    /// The asset's digest is "sha256:" followed by the lower-case hex of the installer's hash.
    /// </summary>
    private static readonly string Sha = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Installer));

    private static string Release(string tag, string? digest)
    {
        // The asset name is the tag without its leading v, so v1.2.0 gives
        // AcMonitor_1.2.0_Setup.exe.
        var name = $"AcMonitor_{tag.TrimStart('v')}_Setup.exe";
        return JsonSerializer.Serialize(new { tag_name = tag, assets = new[] { new {
            name, state = "uploaded", size = Installer.Length, digest,
            browser_download_url = $"https://github.com/Ixvarel/AcMonitor/releases/download/{tag}/{name}" } } });
    }

    private static Task<UpdateChecker.Result> Check(string release) =>
        UpdateChecker.CheckAsync(new HttpClient(new GitHub(release, [])));

    private static Task Download(UpdateChecker.Result r, byte[] served, string file) =>
        UpdateChecker.DownloadAsync(new HttpClient(new GitHub("", served)), r, file, null, CancellationToken.None);

    [Fact]
    public async Task NewerReleaseIsOfferedAndItsInstallerDownloadedAndVerified()
    {
        var r = await Check(Release("v1.2.0", Sha));
        Assert.True(r.Ok && r.HasUpdate);
        Assert.Equal("1.2.0", r.Latest);

        var dir = Directory.CreateTempSubdirectory("acm-update-");
        try
        {
            var file = Path.Combine(dir.FullName, "setup.exe");
            await Download(r, Installer, file);
            Assert.Equal(Installer, File.ReadAllBytes(file));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public async Task NoOfferWithoutDigestForBadTagOrForTheInstalledVersion()
    {
        var noDigest = await Check(Release("v1.2.0", null));
        // Without a digest the version is still read, but the check fails and nothing is offered.
        Assert.Equal((false, false, "1.2.0"), (noDigest.Ok, noDigest.HasUpdate, noDigest.Latest));
        // "1.2" parses as a Version but is no x.y.z tag: refused even with a matching asset
        var badTag = await Check(Release("v1.2", Sha));
        Assert.Equal((false, false, ""), (badTag.Ok, badTag.HasUpdate, badTag.Latest));
        // A tag equal to the running version gives a successful check with no update.
        var current = await Check(Release("v" + Edition.Version, Sha));
        Assert.Equal((true, false, Edition.Version), (current.Ok, current.HasUpdate, current.Latest));
    }

    [Fact]
    public async Task DamagedInstallerIsRefused()
    {
        var r = await Check(Release("v1.2.0", Sha));
        var damaged = Installer.ToArray();
        // Flipping every bit of the last byte changes the hash, so the download is refused with
        // InvalidDataException.
        damaged[^1] ^= 0xFF;
        var dir = Directory.CreateTempSubdirectory("acm-update-");
        try { await Assert.ThrowsAsync<InvalidDataException>(() => Download(r, damaged, Path.Combine(dir.FullName, "setup.exe"))); }
        finally { dir.Delete(true); }
    }
}
