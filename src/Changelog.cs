/*
 * Keeps the release notes for each app version in one static list, newest first, with each
 * version's change lines in parallel Russian and English arrays. For finds a version's notes by an
 * exact string match on the version number and returns null when that version is not listed.
 */
using System.Collections.Generic;

namespace AcMonitor;

/// <summary>История изменений по версиям: тексты на русском и английском.</summary>
public static class Changelog
{
    /// <summary>
    /// One release record. Its fields are public and mutable and are filled by object initializers
    /// in Versions, so nothing checks that they are present or consistent.
    /// </summary>
    public sealed class Entry
    {
        public string Version;
        /// <summary>
        /// Year-month text kept as written; no code here parses or sorts by it.
        /// </summary>
        public string Date;
        /// <summary>
        /// Russian change lines. In every entry shown, index i here describes the same change as
        /// index i in En, with counts of 6, 8 and 17, but nothing enforces equal lengths.
        /// </summary>
        public string[] Ru;
        /// <summary>
        /// English change lines, parallel to Ru by index. A lookup that picks one array by language
        /// gets the same number of lines either way only while the two arrays stay aligned.
        /// </summary>
        public string[] En;
    }

    /// <summary>
    /// Newest version first. The field is readonly, but the List itself can still be changed. Any
    /// code that adds to it while For is enumerating would make the foreach throw.
    /// </summary>
    public static readonly List<Entry> Versions =
    [
        new()
        {
            // Three-part form, the same shape Edition.Version produces with ToString(3). If this
            // text and the assembly version disagree, For returns null for the running build.
            Version = "1.0.2",
            Date = "2026-12",
            Ru =
            [
                "На графике FPS в истории появились отметки предупреждений. В списке видно время первого появления каждого предупреждения.",
                "Сообщения об ошибках входа теперь различают сетевой сбой, тайм-аут, ограничение попыток и ошибку сервера.",
                "В сравнении бенчмарков Pro появилось число статтеров в минуту.",
                "Обновлён раздел «О приложении»: подписка, аккаунт, лицензия, обновления, поддержка и диагностика собраны в отдельных карточках.",
                "В аккаунте видно, сколько ПК подключено. При заполненном лимите можно сразу открыть управление устройствами.",
                "В истории появился поиск по названию игры. К бенчмаркам можно добавлять заметки, а в Pro видно заметки обоих сравниваемых замеров.",
            ],
            En =
            [
                "History now marks warnings on the FPS chart. The list shows when each warning first appeared.",
                "Sign-in errors now distinguish connection failures, timeouts, rate limits, and server errors.",
                "Pro benchmark comparisons now show stutters per minute.",
                "The About page has updated cards for your plan, account, license, updates, support, and diagnostics.",
                "Your account shows how many PCs are connected. When all slots are in use, you can open device management directly.",
                "Search history by game name and add notes to benchmarks. Pro shows both notes when comparing results.",
            ],
        },
        new()
        {
            Version = "1.0.1",
            Date = "2026-11",
            Ru =
            [
                "В «О программе» появились отдельные карточки аккаунта, лицензии, обновлений и поддержки.",
                "Для Pro можно поставить фото на фон оверлея и изменить его масштаб от 25% до 250%. Шрифт применяется сразу.",
                "Исправлено разворачивание окна настроек. В «Общие» добавлена диагностика оверлея и выбранного монитора.",
                "Обновление показывает прогресс, поддерживает отмену загрузки и проверяет SHA-256 установщика.",
                "Добавлена поддержка коротких Pro-ключей. Действующие ключи по-прежнему подходят.",
                "Вход в профиль через браузер с Telegram, VK ID и Google. Вход через Telegram-бота также доступен.",
                "История сессий синхронизируется с профилем. Удаление записи в приложении передаётся на сайт при включённой синхронизации.",
                "В верхней строке оверлея появился знак AcM.",
            ],
            En =
            [
                "About now has separate cards for your account, license, updates, and support.",
                "Pro can use an overlay background photo and zoom it from 25% to 250%. Font changes apply immediately.",
                "Settings maximize correctly. General now shows overlay and monitor diagnostics.",
                "The updater shows progress, lets you cancel the download, and verifies the installer's SHA-256.",
                "Short Pro keys are supported. Existing keys continue to work.",
                "Sign in to your profile in the browser with Telegram, VK ID, or Google. Telegram bot sign-in is also available.",
                "Session history syncs with your profile. Entries deleted in the app are removed from the site when sync is enabled.",
                "The AcM mark now appears at the top of the overlay.",
            ],
        },
        new()
        {
            Version = "1.0.0",
            Date = "2026-11",
            Ru =
            [
                "Первый выпуск AcMonitor 🎉",
                "FPS по событиям Windows: средний, 1% и 0.1% Low, задержка, реальные кадры при DLSS / FSR / XeSS",
                "Видеокарта, процессор и ОЗУ: загрузка, температуры, частоты, потребление",
                "Бенчмарк по клавише и «История» с графиками FPS и температур",
                "Цвет FPS по порогам, предупреждение о просадке и мигание при перегреве",
                "Пресеты, режим «Строка», профили игр (Pro)",
                "Свои цвета оверлея: палитра и выбор любого цвета с прозрачностью (Pro)",
                "Вся история сессий, сравнение двух записей на одном графике с выводом «стало лучше / хуже», отчёты txt и csv (Pro); без Pro — последние 5 сессий",
                "Картинка с итогами сессии для Discord — в буфер обмена одной кнопкой (Pro)",
                "Предупреждения о перегреве и троттлинге, заполненной видеопамяти и ОЗУ, горячем SSD; причина просадки FPS",
                "Мини-режим: число FPS на значке в трее, температуры в подсказке",
                "Подписка Pro через Telegram: вход в один клик, покупка и продление в боте, до 3 ПК на аккаунт",
                "Ключи Pro проверяются сервером: до 3 ПК на ключ, без интернета Pro работает до 3 дней",
                "Ключ Pro можно купить прямо на сайте картой или через СБП — без Telegram; потерянный ключ находится по почте и номеру заказа",
                "Пробный Pro на 3 дня — один раз на компьютер",
                "Установщик с драйвером датчиков PawnIO в один клик",
                "Русский и английский язык, автообновление в один клик",
            ],
            En =
            [
                "First AcMonitor release 🎉",
                "FPS from Windows events: average, 1% and 0.1% Low, latency, real frames with DLSS / FSR / XeSS",
                "GPU, CPU and RAM: load, temperatures, clocks, power",
                "Hotkey benchmark and «History» with FPS and temperature charts",
                "FPS color thresholds, FPS drop alert and overheat blinking",
                "Presets, «Line» mode, game profiles (Pro)",
                "Custom overlay colors: palette and any color with transparency (Pro)",
                "Full session history, comparing two records on one chart with a «better / worse» verdict, txt and csv reports (Pro); without Pro — the last 5 sessions",
                "Session results image for Discord — copied to the clipboard in one click (Pro)",
                "Warnings about overheating and throttling, full VRAM and RAM, a hot SSD; the cause of FPS drops",
                "Mini mode: FPS number on the tray icon, temperatures in its tooltip",
                "Pro subscription via Telegram: one-click sign-in, buy and renew in the bot, up to 3 PCs per account",
                "Pro keys are verified by the server: up to 3 PCs per key, Pro works offline for up to 3 days",
                "A Pro key can be bought right on the website by card or SBP — no Telegram needed; a lost key is found by email and order number",
                "3-day Pro trial — once per computer",
                "Installer with the PawnIO sensor driver in one click",
                "Russian and English UI, one-click auto-update",
            ],
        },
    ];

    /// <summary>
    /// Linear search that returns the first entry whose Version equals the argument. With duplicate
    /// versions, the earlier, newer-placed entry wins. A null argument compares unequal to every
    /// non-null Version, so the method returns null.
    /// </summary>
    public static Entry For(string version)
    {
        // Walks the list in stored order. With three entries, For("1.0.0") checks "1.0.2" and then
        // "1.0.1" before it matches on the third entry.
        foreach (var e in Versions)
            if (e.Version == version)
                return e;
        // Reached when no entry matches, including an empty list. Callers must handle null rather
        // than expect an empty Entry.
        return null;
    }
}
