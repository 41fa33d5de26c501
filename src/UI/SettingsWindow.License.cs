/*
 * Builds the license block of the settings "about" page into the given card and wires up its
 * buttons. It reads Edition, Trial, Account and TrustedClock to decide which status text, hints,
 * buttons and key field to show. The trial, activate/replace and remove handlers change the stored
 * key or trial through those same types. Each one that changes state then calls
 * _app.OnEditionChanged and ShowPage("about"), so the page is rebuilt from the new state instead
 * of being patched in place. Activation runs local checks first and adds an online KeyServer check
 * only when Account.Configured is true, before the key is saved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcMonitor.Settings;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow
{
    // ── О приложении / ключ ────────────────────────────────────────────
    // Блок «Этот ПК» — это только привязка ключа к компьютеру, не его валидность.
    private void AboutLicense(StackPanel card)
    {
        // The binding line depends on src: "acc" shows Telegram, "key" or "trial" show this PC's
        // name, and any other value leaves pc empty so the binding line is skipped.
        string src = Edition.Source;
        // A Pro edition with a null end date is shown as lifetime Pro. Otherwise the end date is
        // shown in local time using the "g" short date-time format.
        DateTime? proEnds = Edition.ProEndsUtc;

        // ── Что должен видеть пользователь ─────────────────────────────
        string status = Edition.IsPro
            ? (proEnds == null ? L.T("Pro навсегда") : (Edition.IsTrial ? L.T("Пробный Pro до ") : L.T("Pro до ")) + proEnds.Value.ToLocalTime().ToString("g"))
            : Edition.StatusText();
        string pc = src == "acc" ? "Telegram"
                  : src == "key" || src == "trial" ? L.T("Этот ПК: ") + Account.PcName : "";

        var statusCard = new StackPanel();
        var stLine = AboutText(status, new Thickness(0));
        // The status line is green for Pro, uses Theme.Key when the key is expired or waiting so
        // the problem stands out, and uses plain text colour otherwise.
        stLine.Foreground = Edition.IsPro ? B("#55E5A0") : (Edition.Expired || Edition.KeyWaiting ? Theme.Key : Theme.Text);
        stLine.FontWeight = FontWeights.SemiBold;
        statusCard.Children.Add(stLine);
        if (pc.Length > 0) statusCard.Children.Add(AboutText(L.T("Привязка: ") + pc, new Thickness(0, 4, 0, 0)));
        card.Children.Add(new Border
        {
            Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 8), Child = statusCard
        });

        // Что открывает Pro.
        card.Children.Add(AboutText(L.T("Pro открывает: настройку цветов и фото фона · выбор шрифта · свои пресеты · профили игр · свои горячие клавиши · скрытие оверлея от записи и стримов."), new Thickness(0, 0, 0, 8)));
        card.Children.Add(AboutText(L.T("Полная история сессий, сравнение бенчмарков и экспорт отчётов."), new Thickness(0, 0, 0, 8)));

        // Часы компьютера переведены назад: срок ключа считается по проверенному времени.
        if (Edition.IsPro && TrustedClock.ClockRolledBack)
        {
            var clk = AboutText(L.T("Часы компьютера переведены назад — срок ключа считается по проверенному времени."),
                                new Thickness(0, 0, 0, 8));
            clk.Foreground = Theme.Key;
            card.Children.Add(clk);
        }

        // Кнопки.
        var btns = new WrapPanel { Margin = new Thickness(0, 4, 0, 6) };
        // The free trial is offered only when the user is not Pro and the trial has not been used.
        // Trial.Days fills both the button label and the confirmation text.
        if (!Edition.IsPro && !Trial.Used)
        {
            btns.Children.Add(AboutButton(L.T("Попробовать Pro бесплатно — ") + Trial.Days + L.T(" дня"), true, async () =>
            {
                // Declining the confirmation returns before any server call, so nothing changes
                // and the page is not rebuilt.
                if (!Dialog.Confirm(this, L.T("Включить пробный Pro на ") + Trial.Days + L.T(" дня?\n\n" +
                        "Пробный период даётся один раз на компьютер."), L.T("Включить"), L.T("Отмена"), false)) return;
                // Only three outcomes are handled: Ok, Used, and anything else, which is reported
                // as a connection failure.
                var r = await Trial.StartAsync();
                if (r == Trial.StartResult.Ok)
                {
                    // The "!" assumes Trial.EndsUtc is set once StartAsync returns Ok. The edition
                    // is refreshed before the dialog so Pro features are live while it is open.
                    _app.OnEditionChanged();
                    Dialog.Info(this, L.T("Пробный Pro включён до ") + Trial.EndsUtc!.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                                      + L.T(". Все функции Pro открыты!"));
                }
                else if (r == Trial.StartResult.Used)
                {
                    // Used also refreshes the edition. The failure branch below leaves edition
                    // state untouched.
                    _app.OnEditionChanged();
                    Dialog.Info(this, L.T("Пробный период на этом компьютере уже был использован."));
                }
                else
                {
                    Dialog.Info(this, L.T("Не удалось связаться с сервером. Пробный период включается онлайн — проверьте интернет и попробуйте ещё раз."));
                }
                // The page is rebuilt after any server answer so the trial button disappears once
                // the trial is on or used.
                ShowPage("about");
            }));
        }
        // dated means Pro with an end date, such as a trial or a timed key. The purchase button
        // appears when there is no active key or Pro is dated, and only without a configured
        // account. With an account, the site button below replaces it. The label switches to
        // "extend" when a key is active or expired.
        bool dated = Edition.IsPro && Edition.ProEndsUtc != null;
        if ((!Edition.KeyActive || dated) && !Account.Configured)
            btns.Children.Add(AboutButton(Edition.KeyActive || Edition.Expired ? L.T("Продлить Pro в Discord") : L.T("Купить Pro в Discord"),
                                          Edition.IsPro || Trial.Used,
                                          () => OpenUrl("https://discord.com/users/000000000000000000")));
        // The panel is added only if it received a button, so no empty margin is left.
        if (btns.Children.Count > 0) card.Children.Add(btns);

        // Активный ключ (только если активирован).
        if (Edition.KeyActive)
            card.Children.Add(Row(L.T("Активный ключ"), new TextBlock
            { Text = MaskKey(S.General.ProKey), FontFamily = new FontFamily("Consolas"), FontSize = 12.5,
              Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }));

        // Кнопка покупки на сайте — над вводом ключа.
        if (Account.Configured)
        {
            // forever is an active key with no expiry. The site purchase button and its hint are
            // hidden when either the local key or the account is lifetime.
            bool forever = Edition.KeyActive && Edition.Info.ExpiresUtc == null;
            var tg = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            if (!forever && !Account.Forever)
                tg.Children.Add(AboutButton(L.T("Купить ключ на сайте"), !Account.SignedIn,
                                            () => Account.OpenSite("#pricing"), icon: "key"));
            if (tg.Children.Count > 0) card.Children.Add(tg);
            // Оплата по карте/СБП через Telegram недоступна: покупка и продление — только на сайте.
            if (!forever && !Account.Forever)
                card.Children.Add(new TextBlock { Text = L.T("Карта или СБП, Telegram не нужен. Ключ появится сразу после оплаты — вставьте его ниже. Срок нового ключа считается с покупки."),
                                               FontSize = 12, Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 2) });
        }

        // Поле ввода ключа — не текстовое: ключ скрыт точками, его нельзя посмотреть и скопировать.
        if (!Edition.KeyActive || Edition.Info.ExpiresUtc != null)
            card.Children.Add(new TextBlock
            { Text = Edition.KeyActive ? L.T("Новый ключ (продление)") : Account.Configured ? L.T("Введите ключ ACM-…") : L.T("Pro-ключ"),
              FontSize = 12.5, Foreground = Theme.Sub, Margin = new Thickness(0, 6, 0, 6) });
        // The box is always created because the activate handler reads key.Password. For an active
        // lifetime key, neither the label, the box nor the activate button is added.
        var key = new PasswordBox
        { Height = 34, Padding = new Thickness(10, 0, 10, 0), FontSize = 13, PasswordChar = '•',
          HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, FontFamily = new FontFamily("Consolas"),
          Background = Theme.Field, Foreground = Theme.Text, BorderBrush = Theme.Line,
          CaretBrush = Brushes.White, BorderThickness = new Thickness(1),
          VerticalContentAlignment = VerticalAlignment.Center,
          ToolTip = L.T("Вставьте ключ (Ctrl+V) — он скрыт точками") };
        if (!Edition.KeyActive || Edition.Info.ExpiresUtc != null) card.Children.Add(key);

        var act = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // An active lifetime key gets no activate/replace button. The remove button below is still
        // added.
        if (Edition.KeyActive && Edition.Info.ExpiresUtc == null) { /* бессрочный — менять нечего */ }
        else act.Children.Add(AboutButton(Edition.KeyActive ? L.T("Заменить ключ") : L.T("Активировать"), true, async () =>
        {
            // Local validation runs first. When it fails, the extra hint is chosen by matching the
            // untranslated error prefix, so changing the wording of CheckKey's messages silently
            // drops these hints.
            var info = Edition.CheckKey(key.Password);
            if (!info.Valid)
            {
                bool shapeError = info.Error.StartsWith("Ключ введён") || info.Error.StartsWith("Неизвестный формат") || info.Error.StartsWith("Введите");
                bool revoked = info.Error.StartsWith("Этот ключ заблокирован");
                Dialog.Info(this, L.T(info.Error) + (shapeError ? L.T("\n\nКлюч начинается с ACM- — скопируйте его целиком.") :
                    revoked ? L.T(" Если это ошибка — напишите автору в Discord или в Telegram-бот в раздел «Поддержка».") : ""));
                return;
            }
            // Expiry is compared with TrustedClock.UtcNow rather than the system clock. A key that
            // expires exactly now counts as expired because the check is >=.
            if (info.ExpiresUtc != null && TrustedClock.UtcNow >= info.ExpiresUtc.Value)
            {
                Dialog.Info(this, L.T("Срок этого ключа уже истёк (")
                                  + info.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + ").");
                return;
            }
            // Этот же ключ уже активирован.
            if (Edition.KeyActive && info.Serial == Edition.Info.Serial) { Dialog.Info(this, L.T("Этот ключ уже активирован.")); return; }
            // Новый ключ кончается раньше активного — страховка от случайной замены.
            if (Edition.KeyActive && Edition.Info.ExpiresUtc != null && info.ExpiresUtc != null
                && info.ExpiresUtc.Value < Edition.Info.ExpiresUtc.Value
                && !Dialog.Confirm(this, L.T("Текущий ключ действует дольше — до ") + Edition.Info.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + L.T(", а новый только до ") + info.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + L.T(".\n\nВсё равно заменить?"), L.T("Заменить"), L.T("Отмена"), true)) return;
            // The key is stored in its pretty form, but duplicates are detected with Normalize.
            // The same key pasted with different formatting is therefore refused even when the
            // serial comparison above did not catch it.
            string newKey = License.Pretty(key.Password);
            string oldKey = S.General.ProKey;
            if (Edition.KeyActive && License.Normalize(oldKey) == License.Normalize(newKey))
            {
                Dialog.Info(this, L.T("Этот ключ уже активирован."));
                return;
            }
            // Короткий ACM-XXXX: срок нового ключа в оффлайн-проверке не читается (он известен
            // только серверу) — спрашиваем, не потеряли ли оплаченный срок.
            if (Edition.KeyActive && License.IsShortKey(newKey) && info.Serial == 0
                && !Dialog.Confirm(this, L.T("Срок нового ключа станет известен после активации. Заменить текущий ключ?"),
                                   L.T("Заменить"), L.T("Отмена"), true)) return;
            // Привязанный к серверу ключ на чужом ПК сервер не примет — проверяем на лету,
            // чтобы человек не остался с бесполезным ключом без понятной ошибки.
            if (Account.Configured)
            {
                // Any result other than Ok shows its message, rebuilds the page and returns before
                // anything is saved, so the old key stays active.
                var sv = await KeyServer.ActivateAsync(newKey, false);
                string? fail = sv switch
                {
                    KeyServer.Result.NoServer => L.T("Не удалось связаться с сервером. Ключ проверяется онлайн — подключитесь к интернету и нажмите «Активировать» ещё раз."),
                    KeyServer.Result.Revoked => L.T("Этот ключ заблокирован автором.") + L.T(" Если это ошибка — напишите автору в Discord или в Telegram-бот в раздел «Поддержка»."),
                    KeyServer.Result.Limit => L.T("Этот ключ уже активирован на ") + KeyServer.MaxDevices + L.T(" ПК — больше нельзя. Уберите его на одном из компьютеров (кнопка «Убрать ключ») или напишите автору."),
                    KeyServer.Result.Expired => L.T("Срок этого ключа уже истёк."),
                    KeyServer.Result.Invalid => L.T("Ключ недействителен."),
                    KeyServer.Result.Ok => null,
                    _ => L.T("Сервер не принял ключ. Попробуйте позже или напишите автору.")
                };
                // fail is null only for Ok. Unknown results fall into the generic refusal message.
                if (fail != null) { Dialog.Info(this, fail); ShowPage("about"); return; }
                // Короткий ключ после проверки сервером — перечитываем его, чтобы плашка сразу
                // показала актуальную дату.
                if (License.IsShortKey(newKey)) info = Edition.CheckKey(newKey);
                // The old key is released only after the server has accepted the new one and only
                // when they differ. The release is fire-and-forget, since its task is discarded.
                if (!string.IsNullOrEmpty(oldKey) && License.Normalize(oldKey) != License.Normalize(newKey))
                    _ = KeyServer.ReleaseAsync(oldKey);
            }
            // The key is saved to settings first, then Edition is set from the stored value.
            // Changed and OnEditionChanged then propagate the new edition.
            S.General.ProKey = newKey;
            Edition.SetKey(S.General.ProKey);
            Changed(); _app.OnEditionChanged();
            // info was re-read after the server check for short keys, so the shown expiry reflects
            // the server's date rather than the offline result.
            string exp = info.ExpiresUtc == null ? L.T("навсегда") : L.T("до ") + info.ExpiresUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            Dialog.Info(this, L.T("Pro активирована ") + exp + (info.Owner.Length > 0 ? L.T(" для @") + info.Owner : "") + L.T(". Спасибо за поддержку!"));
            // Обновляем страницу, не выходя из настроек: без этого старая кнопка «Продлить»
            // сохранялась, а по её нажатию повторный круг проверки возвращал то же предупреждение.
            ShowPage("about");
        }));
        // Removal is offered for an active, expired or waiting key, so a dead key can also be
        // cleared.
        if (Edition.KeyActive || Edition.Expired || Edition.KeyWaiting)
        {
            act.Children.Add(AboutButton(L.T("Убрать ключ"), false, () =>
            {
                if (!Dialog.Confirm(this, L.T("Убрать ключ Pro с этого компьютера?"), L.T("Убрать"), L.T("Отмена"), true)) return;
                // The order is: release on the server without awaiting, clear KeyServer state,
                // blank the stored key, reset Edition, then reapply edition colours so Pro colours
                // are dropped.
                _ = KeyServer.ReleaseAsync(S.General.ProKey);
                KeyServer.Clear();
                S.General.ProKey = "";
                Edition.SetKey("");
                S.ApplyEditionColors();
                Changed(); _app.OnEditionChanged();
                ShowPage("about");
            }, danger: true));
        }
        // The lost-key link needs a configured account because it opens the site's key page.
        if (Account.Configured)
            act.Children.Add(AboutButton(L.T("Потеряли ключ?"), false,
                                         () => Account.OpenSite("mykey")));
        // The action panel is always added, even when it holds no buttons.
        card.Children.Add(act);
    }
}
