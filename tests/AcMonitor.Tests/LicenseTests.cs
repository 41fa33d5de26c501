/*
 * Signs license payloads with a P-256 key created once for the test process. License.Check must
 * accept them against its public half and read back the plan, dates, serial and owner. It must
 * refuse altered, truncated, foreign, revoked or blank keys, each with its own message. MakeKey
 * follows the order License expects: build the payload, sign the SignedData bytes with SHA-256,
 * then encode the payload and signature into key text. Short keys are tested separately for their
 * alphabet and grouping.
 */
using System.Security.Cryptography;

namespace AcMonitor.Tests;

public class LicenseTests
{
    /// <summary>
    /// Only the public half is passed to Check, exported without the private parameters.
    /// </summary>
    private static readonly ECDsa Signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static ECParameters Public => Signer.ExportParameters(false);

    private static string MakeKey(KeyPlan plan, DateTime issued, DateTime? expires, uint serial, string? owner)
    {
        var payload = License.BuildPayload(plan, issued, expires, serial, owner);
        var sig = Signer.SignData(License.SignedData(payload), HashAlgorithmName.SHA256);
        return License.Encode(payload, sig);
    }

    [Fact]
    public void SignedKeyReadsBackPlanDatesSerialAndOwner()
    {
        var issued = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        var key = MakeKey(KeyPlan.Month, issued, issued.AddDays(30), 4242, "@Some.Gamer_1 ");

        // The third argument lists revoked serials; 1 is not this key's serial, so the key stays
        // valid.
        var r = License.Check(key, Public, [1u]);

        Assert.True(r.Valid, r.Error);
        Assert.Equal(KeyPlan.Month, r.Plan);
        Assert.Equal(issued, r.IssuedUtc);
        Assert.Equal(issued.AddDays(30), r.ExpiresUtc);
        Assert.Equal(4242u, r.Serial);
        // The owner comes back trimmed and lower-cased, without the leading @.
        Assert.Equal("some.gamer_1", r.Owner);
        Assert.StartsWith("ACM-", key);
        // the same key, typed lower-case and without dashes, is the same key
        Assert.True(License.Check(key.Replace("-", "").ToLowerInvariant(), Public, null).Valid);
    }

    [Fact]
    public void DamagedForeignOrRevokedKeysAreRefusedWithTheirMessage()
    {
        var issued = new DateTime(2026, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        var key = MakeKey(KeyPlan.Forever, issued, null, 777, null);
        Assert.True(License.Check(key, Public, null).Valid);
        Assert.Null(License.Check(key, Public, null).ExpiresUtc);

        // One character three from the end is swapped so that the signature check fails, rather
        // than the length or prefix checks.
        int last = key.Length - 3;
        char swapped = key[last] == 'A' ? 'B' : 'A';
        var changed = key[..last] + swapped + key[(last + 1)..];
        Assert.Equal("Ключ недействителен.", License.Check(changed, Public, null).Error);
        // Dropping eight characters gives the incomplete-key message, and replacing the ACM prefix
        // gives the not-a-key message.
        Assert.Equal("Ключ введён не полностью или с ошибкой.", License.Check(key[..^8], Public, null).Error);
        Assert.StartsWith("Это не ключ AcMonitor.", License.Check("XYZ" + key[3..], Public, null).Error);
        Assert.Equal("Этот ключ заблокирован автором.", License.Check(key, Public, [777u]).Error);
        Assert.Equal("Введите ключ.", License.Check("  ", Public, null).Error);
        // the embedded key stays in force: a key signed by anyone else is not valid
        Assert.False(License.Check(key).Valid);
    }

    [Fact]
    public void ShortKeysAreRecognisedAndGroupedByFour()
    {
        var key = License.NewShortKey();
        Assert.True(License.IsShortKey(key));
        Assert.Matches("^ACM(-[A-Z2-9]{4}){5}$", key);
        // Pretty restores the dashes and upper case of a flattened key.
        Assert.Equal(key, License.Pretty(key.Replace("-", "").ToLowerInvariant()));
        Assert.False(License.IsShortKey("ACM" + new string('I', 20)));  // I is not in the alphabet
        // A key one character short is not a short key.
        Assert.False(License.IsShortKey(key[..^1]));
    }
}
