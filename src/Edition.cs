using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcMonitor.Settings;

namespace AcMonitor;

public static class Edition
{
    /// <summary>Название приложения.</summary>
    public const string AppName = "AcMonitor";
    public const string Author = "Ixvarel";

    /// <summary>Репозиторий GitHub "owner/repo".</summary>
    public const string GitHubRepo = "Ixvarel/AcMonitor";
    public const string Discord = "https://discord.com/users/000000000000000000";
    public const string Server = "https://monitor-server.example";
    public const string TelegramBot = "AcMonitorProBot";
    /// <summary>Что открывает Pro.</summary>
    public const string ProFeatures =
        "Pro открывает: настройку цветов и фото фона · выбор шрифта · свои пресеты · профили игр · " +
        "свои горячие клавиши · скрытие оверлея от записи и стримов.";

    private static bool _init;

    /// <summary>Загрузка состояния подписки — вызывается один раз при старте приложения.</summary>
    public static void Init()
    {
        // The guard makes repeated calls no-ops. SetKey calls Init so a key can be checked before
        // explicit startup. TrustedClock loads before KeyServer because KeyServer.Load verifies
        // the stored pass, which calls TrustedClock.Observe.
        if (_init) return;
        _init = true;
        TrustedClock.Load();
        Trial.Load();
        Account.Load();
        KeyServer.Load();
    }

    /// <summary>
    /// Null when no key is entered; SetKey sets it.
    /// </summary>
    public static LicenseInfo Info { get; private set; }

    /// <summary>Ключ действует — для «привязанного» ключа это ещё и успешная проверка на сервере.</summary>
    public static bool KeyActive => Info != null && Info.Valid && !Expired &&
                                    (!Account.Configured || KeyServer.ValidFor(Info.Serial));

    /// <summary>Ключ введён, но сервер (ещё) не подтвердил его для этого ПК.</summary>
    public static bool KeyWaiting => Info != null && Info.Valid && !Expired &&
                                     Account.Configured && !KeyServer.ValidFor(Info.Serial);

    /// <summary>
    /// With a server configured, a key counts only once the stored pass matches its serial on this
    /// machine. Without a server, a valid unexpired signature is enough.
    /// </summary>
    public static bool IsPro => Account.ProActive || KeyActive || Trial.Active;
    /// <summary>
    /// The trial is reported only when no account or key Pro is active.
    /// </summary>
    public static bool IsTrial => !KeyActive && !Account.ProActive && Trial.Active;

    /// <summary>Откуда берётся Pro: "acc" — аккаунт, "key" — ключ, "trial" — пробный, "" — нет.
    /// Бессрочный Pro побеждает сразу, иначе — источник с более поздним сроком; пробный — только если других нет.</summary>
    public static string Source
    {
        get
        {
            // A perpetual account or perpetual key wins before any dates are compared. Because the
            // null expiry returned here, reading ExpiresUtc.Value below is safe.
            if (Account.Forever) return "acc";
            if (KeyActive && Info.ExpiresUtc == null) return "key";
            var source = "";
            var end = DateTime.MinValue;
            // The comparison is strict. An account ending in 10 days and a key ending in 20 days
            // give "key"; on equal dates the account, checked first, keeps the source.
            if (Account.ProActive && Account.SubEndsUtc.Value > end)
            {
                source = "acc";
                end = Account.SubEndsUtc.Value;
            }
            if (KeyActive && Info.ExpiresUtc.Value > end)
            {
                source = "key";
                end = Info.ExpiresUtc.Value;
            }
            if (source == "" && Trial.Active) source = "trial";
            return source;
        }
    }

    /// <summary>
    /// Uses TrustedClock, not the system clock; the key counts as expired from the exact expiry
    /// moment onward.
    /// </summary>
    public static bool Expired => Info != null && Info.Valid && Info.ExpiresUtc.HasValue && TrustedClock.UtcNow >= Info.ExpiresUtc.Value;

    public static void SetKey(string key)
    {
        Init();
        // Blank input clears the key, which turns off both KeyActive and KeyWaiting.
        Info = string.IsNullOrWhiteSpace(key) ? null : CheckKey(key);
    }

    /// <summary>Проверка ключа: короткий — по пропуску сервера, иначе — по подписи.</summary>
    public static LicenseInfo CheckKey(string key) =>
        Account.Configured && License.IsShortKey(key) ? KeyServer.ShortKeyInfo(key) :
        !Account.Configured ? License.Check(key) :
        License.Check(key, License.EmbeddedPublicKey, null);

    /// <summary>До какого момента действует Pro из текущего источника — иначе null.</summary>
    public static DateTime? ProEndsUtc =>
        Source == "acc" ? Account.SubEndsUtc : Source == "key" ? Info.ExpiresUtc : Source == "trial" ? Trial.EndsUtc : null;

    /// <summary>Метка текущего источника Pro: подписка — «a&lt;telegramId&gt;_&lt;подписка до&gt;»,
    /// ключ — «k&lt;серийник&gt;_&lt;срок до&gt;» (0 — бессрочный), пробный — «trial».</summary>
    public static string ProTag => Source switch
    {
        "acc" => "a" + Account.Pass.TgId + "_" + Account.Pass.SubUntil,
        "key" => "k" + Info.Serial + "_" + (Info.ExpiresUtc?.Ticks ?? 0),
        "trial" => "trial",
        _ => ""
    };

    /// <summary>Сколько осталось до окончания Pro — для сообщения о статусе.</summary>
    public static string Left(DateTime endUtc)
    {
        // Examples: 1 day 5 h 30 min left gives "1 дн. 5 ч". 40 seconds gives "1 мин" because of
        // Math.Max. Anything at or past zero reads as expired.
        var d = endUtc - TrustedClock.UtcNow;
        if (d <= TimeSpan.Zero) return L.T("срок истёк");
        if (d.TotalDays >= 1) return (int)d.TotalDays + L.T(" дн. ") + d.Hours + L.T(" ч");
        if (d.TotalHours >= 1) return (int)d.TotalHours + L.T(" ч ") + d.Minutes + L.T(" мин");
        return Math.Max(1, (int)d.TotalMinutes) + L.T(" мин");
    }

    private static string Local(DateTime utc) => utc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

    /// <summary>
    /// Checks run in priority order and the first match wins, so an active account subscription is
    /// shown even when a key or trial is also active.
    /// </summary>
    public static string StatusText()
    {
        var who = Info != null && Info.Valid && Info.Owner.Length > 0 ? " · Discord: @" + Info.Owner : "";
        if (Source == "acc")
            return Account.Forever
                ? L.T("✓  Pro навсегда") + " · Telegram " + Account.Name + "."
                : L.T("✓  Pro до ") + Local(Account.SubEndsUtc.Value) + L.T(" (осталось ") + Left(Account.SubEndsUtc.Value) + ")" + " · Telegram " + Account.Name + ".";
        if (KeyActive)
            return Info.ExpiresUtc == null
                ? L.T("✓  Pro навсегда") + who + "."
                : L.T("✓  Pro до ") + Local(Info.ExpiresUtc.Value) + L.T(" (осталось ") + Left(Info.ExpiresUtc.Value) + ")" + who + ".";
        // KeyWaiting text is appended during a trial so the user still sees why the entered key is
        // not in use.
        if (Trial.Active)
            return L.T("✓  Пробный Pro до ") + Local(Trial.EndsUtc.Value) + L.T(" (осталось ") + Left(Trial.EndsUtc.Value) + ")." +
                   (KeyWaiting ? "\n" + KeyWaitingText() : "");
        if (KeyWaiting) return KeyWaitingText();
        if (Info != null && !Info.Valid) return L.T("Ключ не принят: ") + L.T(Info.Error);
        if (Expired) return L.T("Срок Pro-ключа истёк ") + Local(Info.ExpiresUtc.Value) + who + L.T(". Продлите Pro, чтобы вернуть функции.");
        if (Account.SignedIn && Account.SubEndsUtc != null && !Account.ProActive && Account.PassValid)
            return L.T("Подписка Pro закончилась ") + Local(Account.SubEndsUtc.Value) +
                   L.T(". Продлите её в Telegram-боте — функции вернутся сразу.");
        if (Account.SignedIn && !Account.PassValid)
            return L.T("Нет связи с сервером подписок с ") + Local(Account.LastSyncUtc.Value) +
                   L.T(" — подключитесь к интернету, чтобы подтвердить Pro.");
        if (Account.HasTelegram) return L.T("Бесплатная версия. Купите Pro в Telegram-боте — включится сразу.");
        if (Account.SignedIn) return L.T("Бесплатная версия. Активируйте ключ Pro или привяжите Telegram с подпиской в профиле.");
        if (Trial.Used) return Account.Configured
            ? L.T("Бесплатная версия. Пробный период уже использован — купите Pro через Telegram или активируйте ключ.")
            : L.T("Бесплатная версия. Пробный период уже использован — Pro можно получить по ключу.");
        return Account.Configured
            ? L.T("Бесплатная версия. Попробуйте Pro бесплатно 3 дня, купите через Telegram или активируйте ключ.")
            : L.T("Бесплатная версия. Попробуйте Pro бесплатно 3 дня или активируйте ключ.");
    }

    /// <summary>Почему Pro пока не включён: сервер не согласился или связи с ним давно не было.</summary>
    private static string KeyWaitingText()
    {
        // Shown only when the last server answer was "limit". MaxDevices is whatever that answer
        // carried, or 3.
        if (KeyServer.LastResult == KeyServer.Result.Limit)
            return L.T("Этот ключ уже активирован на ") + KeyServer.MaxDevices +
                   L.T(" ПК — на этом компьютере Pro выключен. Уберите ключ на одном из ПК или напишите автору.");
        // Otherwise the message depends on whether this serial ever received a pass.
        var synced = KeyServer.LastSyncUtc(Info.Serial);
        return synced == null
            ? L.T("Ключ ждёт подтверждения сервера — подключитесь к интернету.")
            : L.T("Нет связи с сервером с ") + Local(synced.Value) + L.T(" — подключитесь к интернету, чтобы подтвердить ключ.");
    }

    /// <summary>Текущая версия — из сборки.</summary>
    public static string Version { get; } = typeof(Edition).Assembly.GetName().Version.ToString(3);
}

/// <summary>
/// Привязка ключа Pro к этому ПК на сервере: сервер выдаёт подписанный пропуск, который хранится локально
/// и продлевается без повторного ввода ключа.
/// </summary>
public static class KeyServer
{
    private static readonly byte[] Domain = System.Text.Encoding.ASCII.GetBytes("AcMonitor/KeyPass/v1|");
    private static readonly string FilePath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AcMonitor", "key.dat");

    public sealed class KeyPass
    {
        public uint Serial;
        public string Machine = "";
        /// <summary>
        /// Unix seconds. A KeyExpires of -1 means the key never expires.
        /// </summary>
        public long KeyExpires, Issued, ValidUntil;
        public KeyPlan Plan;
        public string CodeHash = "", Owner = "";
        public long KeyIssued;
    }

    public static KeyPass Pass { get; private set; }
    /// <summary>Результат последней сверки ключа с сервером — чтобы UI различал «пока нет ответа» и
    /// «сервер отказал».</summary>
    public static Result LastResult { get; private set; } = Result.Ok;
    /// <summary>
    /// Stays at the default until a "limit" answer carries a numeric "max".
    /// </summary>
    public static int MaxDevices { get; private set; } = 3;

    /// <summary>Действует ли сохранённый пропуск для этого серийника на этом ПК.</summary>
    public static bool ValidFor(uint serial) =>
        Pass != null && Pass.Serial == serial && Pass.Machine == Account.MachineId &&
        TrustedClock.UtcNow < Account.FromUnix(Pass.ValidUntil);

    public static DateTime? LastSyncUtc(uint serial) =>
        Pass != null && Pass.Serial == serial ? Account.FromUnix(Pass.Issued) : null;

    // ---------------------------------------------------------------- хранение
    public static void Load()
    {
        Pass = null;
        try
        {
            if (!System.IO.File.Exists(FilePath)) return;
            // Stored bytes are masked with the "key" purpose. The token is verified again on every
            // load, so an unreadable or foreign file leaves Pass null.
            Pass = Verify(System.Text.Encoding.UTF8.GetString(Account.Mask(System.IO.File.ReadAllBytes(FilePath), "key")).Trim());
        }
        catch { Pass = null; }
    }

    private static KeyPass Verify(string token)
    {
        try
        {
            var payload = Account.VerifySigned(token, Domain);
            if (payload == null) return null;
            var f = payload.Split('|');
            // There are two formats: "1" with 6 fields, and "2" with 10 that add code hash, plan,
            // key issue time and owner. A version 1 pass keeps an empty CodeHash, so it only ever
            // matches long keys.
            var coded = f.Length == 10 && f[0] == "2";
            if (!coded && (f.Length != 6 || f[0] != "1")) return null;
            var pass = new KeyPass
            {
                Serial = uint.Parse(f[1]), Machine = f[2], KeyExpires = long.Parse(f[3]),
                Issued = long.Parse(f[4]), ValidUntil = long.Parse(f[5]),
            };
            // A pass issued for another machine, or with serial 0, is rejected.
            if (pass.Machine != Account.MachineId || pass.Serial == 0) return null;
            if (coded)
            {
                // 43 characters is the unpadded base64url length of a 32-byte SHA-256. The plan
                // must be 0 to 5.
                if (f[6].Length != 43 || !int.TryParse(f[7], out var plan) || plan is < 0 or > 5) return null;
                pass.CodeHash = f[6];
                pass.Plan = (KeyPlan)plan;
                pass.KeyIssued = long.Parse(f[8]);
                pass.Owner = f[9];
            }
            TrustedClock.Observe(Account.FromUnix(pass.Issued));
            return pass;
        }
        catch { return null; }
    }

    /// <summary>SHA-256 ключа в base64url без «=» — в таком виде хеш короткого ключа лежит в пропуске.</summary>
    private static string ShortKeyHash(string key) =>
        Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(License.Pretty(key)))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Сведения из пропуска для ключа из этого же пропуска: срок и план — от сервера;
    /// для любого другого короткого ключа приложение их знать не может и не выдумывает.</summary>
    public static LicenseInfo ShortKeyInfo(string key)
    {
        var pass = Pass;
        // An unmatched short key is reported valid with serial 0 and no expiry. ActivateAsync then
        // skips its serial comparison, and KeyActive stays false until a matching pass arrives,
        // since Verify never accepts serial 0.
        if (pass == null || pass.CodeHash != ShortKeyHash(key)) return new LicenseInfo { Valid = true };
        return new LicenseInfo
        {
            Valid = true, Serial = pass.Serial, Plan = pass.Plan, Owner = pass.Owner,
            IssuedUtc = Account.FromUnix(pass.KeyIssued),
            ExpiresUtc = pass.KeyExpires == -1 ? null : Account.FromUnix(pass.KeyExpires)
        };
    }

    /// <summary>Привязать ключ к этой машине; refresh — продлить, не перенабирая ключ.</summary>
    public static async Task<Result> ActivateAsync(string key, bool refresh)
    {
        if (!Account.Configured) return Result.NoServer;
        var li = Edition.CheckKey(key);
        if (!li.Valid) return LastResult = Result.Invalid;
        var codeHash = License.IsShortKey(key) ? ShortKeyHash(key) : "";
        // есть ли уже пропуск именно этого ключа — при отказе сервера его нужно снять
        var current = Pass != null && Pass.Serial == li.Serial && Pass.CodeHash == codeHash;
        // ConfigureAwait(true) resumes on the caller's context, where Pass and LastResult are then
        // updated.
        var answer = await Account.PostAsync(refresh ? "/api/key/refresh" : "/api/key/activate", new Dictionary<string, string>
        {
            ["key"] = License.Pretty(key), ["machine"] = Account.MachineId, ["name"] = Account.PcName
        }).ConfigureAwait(true);
        // No answer leaves any stored pass untouched, so offline use continues until its
        // ValidUntil.
        if (answer == null) return LastResult = Result.NoServer;
        var state = Account.Str(answer.Value, "state");
        // отказ сервера снимает пропуск этого ключа, если он был
        switch (state)
        {
            case "ok": break;
            case "revoked": if (current) Clear(); return LastResult = Result.Revoked;
            case "invalid": if (current) Clear(); return LastResult = Result.Invalid;
            case "expired": if (current) Clear(); return LastResult = Result.Expired;
            case "limit":
                if (answer.Value.TryGetProperty("max", out var mx) && mx.ValueKind == System.Text.Json.JsonValueKind.Number)
                    MaxDevices = mx.GetInt32();
                if (current) Clear();
                return LastResult = Result.Limit;
            // Unknown states also keep the existing pass.
            default: return LastResult = Result.Error;
        }
        // пропуск проверяется до сохранения — чтобы не сохранить пропуск другого ключа
        var pass = Verify(Account.Str(answer.Value, "pass"));
        if (pass == null || pass.CodeHash != codeHash || (li.Serial != 0 && pass.Serial != li.Serial))
            return LastResult = Result.Error;
        Pass = pass;
        // Stores the raw token rather than the parsed pass, so Load can verify its signature
        // again.
        Save(Account.Str(answer.Value, "pass"));
        return LastResult = Result.Ok;
    }

    /// <summary>Освободить место ключа, занятое этим ПК.</summary>
    public static async Task ReleaseAsync(string key)
    {
        if (!Account.Configured || string.IsNullOrEmpty(key)) return;
        // The answer is ignored; release is best effort.
        await Account.PostAsync("/api/key/release", new Dictionary<string, string>
        {
            ["key"] = License.Pretty(key), ["machine"] = Account.MachineId
        }).ConfigureAwait(false);
    }

    public static void Clear()
    {
        // Memory is cleared even if deleting the file fails; in that case the next Load reads the
        // file again.
        Pass = null;
        try { if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath); } catch { }
    }

    private static void Save(string token)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            System.IO.File.WriteAllBytes(FilePath, Account.Mask(System.Text.Encoding.UTF8.GetBytes(token), "key"));
        }
        catch { }
    }

    /// <summary>Итог привязки ключа на сервере: ok · revoked · invalid · expired · limit;
    /// NoServer — сервер не настроен или не ответил, Error — непонятный ответ.</summary>
    public enum Result { Ok, NoServer, Revoked, Limit, Invalid, Expired, Error }
}
