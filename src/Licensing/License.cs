/*
 * Builds, encodes and verifies signed license keys, and also makes short random keys. BuildPayload
 * packs the plan, issue and expiry minutes, a serial and a cleaned owner nick into bytes. Encode
 * appends a 64-byte signature over SignedData(payload), turns the token into Base32 after the ACM
 * prefix and groups it with Pretty. Check runs the reverse path: Normalize, the prefix test,
 * FromBase32, length and version checks, ECDSA P-256/SHA-256 verification over the same
 * domain-prefixed bytes, field decoding, and a lookup in the revoked serial list.
 */
using System.Security.Cryptography;
using System.Text;

namespace AcMonitor;


/// <summary>
/// Result of Check. Error holds a user-facing message whenever Valid is false, and the remaining
/// fields are filled only after the signature has verified.
/// </summary>
public sealed class LicenseInfo
{
    /// <summary>
    /// Set to true only after the format, signature, plan and revocation checks all pass; the
    /// expiry is not compared with any clock here.
    /// </summary>
    public bool Valid;
    public string Error = "";
    public KeyPlan Plan;
    public DateTime IssuedUtc;
    /// <summary>
    /// Null means the key carries no expiry, stored in the key as 0.
    /// </summary>
    public DateTime? ExpiresUtc;           
    /// <summary>
    /// Holds at most 24 bits, because the key stores only three bytes of it.
    /// </summary>
    public uint Serial;                    
    public string Owner = "";              
}

/// <summary>
/// Формат лицензионного ключа и его проверка.
/// </summary>
public static class License
{
    /// <summary>Этот префикс обязателен: ключи без него не принимаются.</summary>
    public const string Prefix = "ACM";

    /// <summary>Алфавит Base32 без похожих знаков (I, O, 0, 1).</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Zero point for the minute counts stored in keys. Three bytes of minutes reach 16,777,215
    /// minutes, about 31.9 years past it.
    /// </summary>
    private static readonly DateTime Epoch = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>3 — формат с ником владельца.</summary>
    private const int Version = 3;
    /// <summary>
    /// Put in front of the payload for both signing and verifying. Changing it makes every
    /// previously issued key fail verification.
    /// </summary>
    private static readonly byte[] Domain = Encoding.ASCII.GetBytes("AcMonitor/Pro/v3|");

    /// <summary>
    /// Length of a fixed plan in days. Custom and any unlisted plan map to 0.
    /// </summary>
    public static int Days(KeyPlan p) =>
        p switch { KeyPlan.Days3 => 3, KeyPlan.Days7 => 7, KeyPlan.Days14 => 14, KeyPlan.Month => 30, _ => 0 };

    /// <summary>
    /// Any plan not listed here, including an unknown value, is shown as unlimited.
    /// </summary>
    public static string PlanName(KeyPlan p) => p switch
    {
        KeyPlan.Days3 => "3 дня",
        KeyPlan.Days7 => "7 дней",
        KeyPlan.Days14 => "14 дней",
        KeyPlan.Month => "месяц",
        KeyPlan.Custom => "своя дата",
        _ => "навсегда",
    };

    /// <summary>
    /// Head is the fixed payload header, 11 bytes in all: 1 version/plan byte, 3 bytes issued, 3
    /// bytes expiry, 3 bytes serial and 1 owner-length byte. SigLen is a P-256 signature in r||s
    /// form.
    /// </summary>
    private const int SigLen = 64, MaxOwner = 32, Head = 1 + 3 + 3 + 3 + 1;

    /// <summary>Ник после очистки: латиница, цифры, точка и подчёркивание без @ и пробелов.</summary>
    public static string CleanOwner(string? owner)
    {
        // Null gives an empty nick, which encodes as owner length 0.
        if (owner is null) return "";
        var sb = new StringBuilder();
        // Whitespace is trimmed first, then any leading @ signs, then the text is lower-cased
        // before filtering. For example, ' @Some_User! ' becomes 'some_user'.
        foreach (var ch in owner.Trim().TrimStart('@').ToLowerInvariant())
        {
            // Anything outside a–z, 0–9, '.' and '_' is dropped silently, including non-Latin
            // letters.
            if (ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '.' or '_') sb.Append(ch);
            // Stops at 32 kept characters, so the length fits the owner-length byte and passes
            // Check's MaxOwner test.
            if (sb.Length >= MaxOwner) break;
        }
        return sb.ToString();
    }

    /// <summary>Полезная нагрузка ключа: план, дата, серийник и ник владельца.</summary>
    public static byte[] BuildPayload(KeyPlan plan, DateTime issuedUtc, DateTime? expiresUtc, uint serial, string? owner = null)
    {
        // Cleaning here guarantees the owner bytes are ASCII and number at most 32.
        owner = CleanOwner(owner);
        var ownerBytes = Encoding.ASCII.GetBytes(owner);
        // Minutes since Epoch, rounded down; dates before Epoch clamp to 0.
        int issued = (int)Math.Max(0, Math.Floor((issuedUtc - Epoch).TotalMinutes));
        // Expiry is rounded up so a key never ends earlier than asked. It is also clamped to at
        // least 1, because 0 means no expiry; for example, Epoch plus 90 seconds stores 2.
        int expires = expiresUtc is { } e ? (int)Math.Max(1, Math.Ceiling((e - Epoch).TotalMinutes)) : 0;
        // Only the expiry is range-checked here, since three bytes hold at most 0xFFFFFF.
        if (expires > 0xFFFFFF) throw new ArgumentOutOfRangeException(nameof(expiresUtc), "Слишком далёкая дата.");
        var buf = new byte[Head + ownerBytes.Length];
        // High nibble is the format version (3) and the low nibble is the plan, so only plans 0–15
        // fit; Check accepts only 0–5.
        buf[0] = (byte)(((int)Version << 4) | ((int)plan & 0x0F));
        // Big-endian, keeping the low 24 bits of each value.
        buf[1] = (byte)(issued >> 16); buf[2] = (byte)(issued >> 8); buf[3] = (byte)issued;
        buf[4] = (byte)(expires >> 16); buf[5] = (byte)(expires >> 8); buf[6] = (byte)expires;
        // Serial bits above the 24th are discarded.
        buf[7] = (byte)(serial >> 16); buf[8] = (byte)(serial >> 8); buf[9] = (byte)serial;
        buf[10] = (byte)ownerBytes.Length;
        Buffer.BlockCopy(ownerBytes, 0, buf, Head, ownerBytes.Length);
        return buf;
    }

    /// <summary>
    /// Returns Domain followed by the payload. The signer and Check must both use exactly these
    /// bytes.
    /// </summary>
    public static byte[] SignedData(byte[] payload)
    {
        var data = new byte[Domain.Length + payload.Length];
        Buffer.BlockCopy(Domain, 0, data, 0, Domain.Length);
        Buffer.BlockCopy(payload, 0, data, Domain.Length, payload.Length);
        return data;
    }

    /// <summary>
    /// Token is the payload followed by the signature. With no owner it is 75 bytes, which ToBase32
    /// turns into exactly 120 characters; with a 32-character owner, 107 bytes become 172
    /// characters.
    /// </summary>
    public static string Encode(byte[] payload, byte[] signature)
    {
        var token = new byte[payload.Length + signature.Length];
        Buffer.BlockCopy(payload, 0, token, 0, payload.Length);
        Buffer.BlockCopy(signature, 0, token, payload.Length, signature.Length);
        return Pretty(Prefix + ToBase32(token));
    }

    /// <summary>Встроенный публичный ключ для проверки подписи.</summary>
    public static ECParameters EmbeddedPublicKey => new ECParameters
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
            X = FromHex(LicenseKey.PublicX),
            Y = FromHex(LicenseKey.PublicY),
        },
    };

    /// <summary>Проверка ключа встроенным публичным ключом и списком отзыва.</summary>
    public static LicenseInfo Check(string? key) =>
        Check(key, EmbeddedPublicKey, LicenseKey.Revoked);

    /// <summary>Проверка ключа: формат, подпись и список отзыва.</summary>
    public static LicenseInfo Check(string? key, ECParameters publicKey, uint[]? revoked)
    {
        var r = new LicenseInfo();
        // Normalizing first lets users paste keys with dashes, spaces or lower case.
        var norm = Normalize(key);
        if (norm.Length == 0) { r.Error = "Введите ключ."; return r; }
        if (!norm.StartsWith(Prefix, StringComparison.Ordinal))
        {
            r.Error = $"Это не ключ AcMonitor. Ключ начинается с «{Prefix}-».";
            return r;
        }

        // Everything after the prefix is Base32. A mistyped I, O, 0 or 1 is not in the alphabet,
        // so FromBase32 returns null.
        var data = norm[Prefix.Length..];
        var token = FromBase32(data);
        // 75 bytes is the shortest possible token: the 11-byte header, no owner, and the
        // signature.
        if (token is null || token.Length < Head + SigLen)
        {
            r.Error = "Ключ введён не полностью или с ошибкой."; return r;
        }
        // Byte 10 is the owner length written by BuildPayload. The total length must match it
        // exactly, so truncated or padded tokens are rejected.
        int ownerLen = token[10];
        int payloadLen = Head + ownerLen;
        if (ownerLen > MaxOwner || token.Length != payloadLen + SigLen)
        {
            r.Error = "Ключ введён не полностью или с ошибкой."; return r;
        }
        // Checked before any signature work, so keys in another format version get their own
        // message.
        if ((token[0] >> 4) != Version) { r.Error = "Неизвестный формат ключа."; return r; }

        var payload = new byte[payloadLen];
        Buffer.BlockCopy(token, 0, payload, 0, payloadLen);
        var signature = new byte[SigLen];
        Buffer.BlockCopy(token, payloadLen, signature, 0, SigLen);

        // FromHex yields null for an empty or odd-length hex string, so a build without an
        // embedded key stops here instead of inside ECDsa.
        if (publicKey.Q.X is not { Length: 32 })
        {
            r.Error = "В этой сборке нет ключа проверки (запустите Keygen и пересоберите программу).";
            return r;
        }
        bool ok;
        // Any exception while importing the key or verifying counts as an invalid signature.
        try
        {
            using var ecdsa = ECDsa.Create(publicKey);
            // Verification covers the domain prefix plus the whole payload, so every field read
            // below is covered by the signature.
            ok = ecdsa.VerifyData(SignedData(payload), signature, HashAlgorithmName.SHA256);
        }
        catch { ok = false; }
        if (!ok) { r.Error = "Ключ недействителен."; return r; }

        // The plan is read only after verification, and values above 5 are rejected even when
        // signed.
        int tb = token[0] & 0x0F;
        if (tb > 5) { r.Error = "Неизвестный тип ключа."; return r; }
        r.Plan = (KeyPlan)tb;
        // Reverses the big-endian packing done in BuildPayload.
        int issued = (token[1] << 16) | (token[2] << 8) | token[3];
        int expires = (token[4] << 16) | (token[5] << 8) | token[6];
        r.IssuedUtc = Epoch.AddMinutes(issued);
        // A stored 0 means no expiry, matching BuildPayload.
        r.ExpiresUtc = expires > 0 ? Epoch.AddMinutes(expires) : null;
        r.Serial = ((uint)token[7] << 16) | ((uint)token[8] << 8) | token[9];
        r.Owner = Encoding.ASCII.GetString(token, Head, ownerLen);

        // Revocation is checked after decoding, so the returned info still shows the serial and
        // owner of a blocked key.
        if (revoked is not null && Array.IndexOf(revoked, r.Serial) >= 0)
        {
            r.Error = "Этот ключ заблокирован автором.";
            return r;
        }
        r.Valid = true;
        return r;
    }

    /// <summary>Нормализация ключа: верхний регистр, только буквы и цифры.</summary>
    public static string Normalize(string? key)
    {
        if (key is null) return "";
        var sb = new StringBuilder();
        // Only letters and digits survive, so the dashes added by Pretty disappear; for example,
        // 'acm-ab12' becomes 'ACMAB12'.
        foreach (var ch in key.ToUpperInvariant())
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        return sb.ToString();
    }

    // ---------------- Короткие ключи ----------------

    /// <summary>Короткий ключ: "ACM" + 20 знаков алфавита, без привязки к учётной записи.</summary>
    public static bool IsShortKey(string? key)
    {
        var n = Normalize(key);
        // A short key is exactly 23 characters: the prefix plus 20 alphabet characters.
        if (n.Length != Prefix.Length + 20 || !n.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        for (int i = Prefix.Length; i < n.Length; i++)
            if (Alphabet.IndexOf(n[i]) < 0) return false;   // даже редкие опечатки (I, O) отвергаем
        return true;
    }

    /// <summary>
    /// The low 5 bits of each random byte pick one of the 32 alphabet characters. This gives 20
    /// characters and 100 random bits, and the result always passes IsShortKey.
    /// </summary>
    public static string NewShortKey()
    {
        var sb = new StringBuilder(Prefix);
        foreach (byte b in RandomNumberGenerator.GetBytes(20))
            sb.Append(Alphabet[b & 0x1F]);
        return Pretty(sb.ToString());
    }
    /// <summary>Группирует ключ по 6 знаков для красивого вывода.</summary>
    public static string Pretty(string key)
    {
        var n = Normalize(key);
        // Text without the prefix is returned unchanged.
        if (!n.StartsWith(Prefix, StringComparison.Ordinal)) return key ?? "";
        var data = n[Prefix.Length..];
        var sb = new StringBuilder(Prefix);
        // Short keys become ACM-ABCD-EFGH-JKLM-NPQR-STUV. A long key of 120 characters splits into
        // 20 groups of 6; other lengths end with a shorter group.
        int chunk = IsShortKey(n) ? 4 : 6;   // короткие ключи: ACM-XXXX-..., длинные: ACM-XXXXXX-...
        for (int i = 0; i < data.Length; i += chunk)
            sb.Append('-').Append(data, i, Math.Min(chunk, data.Length - i));
        return sb.ToString();
    }

    // ---------------- Base32 ----------------

    private static string ToBase32(byte[] data)
    {
        // Capacity is the output length: one character per 5 bits, rounded up.
        var sb = new StringBuilder((data.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // Only the low pending bits are read afterwards, so bits shifted out of the int do not
            // matter.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 31]);
            }
        }
        // Leftover bits are padded with zeros on the right. For example, one byte gives one
        // character for 5 bits, then its last 3 bits shifted left by 2 make a second character.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    private static byte[]? FromBase32(string s)
    {
        var list = new List<byte>(s.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var ch in s)
        {
            // Any character outside the alphabet rejects the whole string.
            int v = Alphabet.IndexOf(ch);
            if (v < 0) return null;
            // Masking to 16 bits keeps the accumulator small; at most 12 unread bits are ever
            // pending.
            buffer = ((buffer << 5) | v) & 0xFFFF;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                list.Add((byte)(buffer >> bits));
            }
        }
        // Five or more leftover bits means an extra whole character that ToBase32 would never
        // produce.
        if (bits >= 5) return null;              // неправильный «хвост»: укорочили ключ
        // Padding bits must be zero, as ToBase32 writes them, so each byte string has exactly one
        // accepted spelling.
        if ((buffer & ((1 << bits) - 1)) != 0) return null; // ненулевой дополнительный хвост
        return list.ToArray();
    }

    public static byte[]? FromHex(string hex)
    {
        // Empty or odd-length input gives null; non-hex characters make Convert.ToByte throw.
        if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++)
            b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return b;
    }

    public static string ToHex(byte[] b)
    {
        var sb = new StringBuilder(b.Length * 2);
        // Upper-case, two digits per byte, which is the form FromHex reads back.
        foreach (var x in b) sb.Append(x.ToString("X2"));
        return sb.ToString();
    }
}

/// <summary>Публичный ключ проверки подписи и список отозванных серийных номеров.</summary>
public static class LicenseKey
{
    public const string PublicX = "16DB7C941CA9F24953D11F6A9766FDACD543D22DD0E371DC5BC82046163EE07C";
    public const string PublicY = "E346E3C9B70253B411B4EAECF2A9DFA4C001428E16BA85B50C792F4FA9B48F41";

    public static readonly uint[] Revoked =
    {
        111141u, 610774u, 957569u, 1729080u, 2750376u, 2790995u, 3434691u, 4067404u, 4268236u, 4375640u,
        6817518u, 7646222u, 10355593u, 11382363u, 11439220u, 12646333u, 13292615u, 13713147u, 14143226u,
        15706501u, 15940997u,
    };
}
