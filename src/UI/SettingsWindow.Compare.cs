/*
 * Builds parts of the settings window. CompareBlock draws a side-by-side comparison of two session
 * records: a colored verdict line, optional benchmark notes, an FPS table with percentage deltas,
 * and a stutters-per-minute row. Record a is always orange (#FF8A2A) and record b blue (#4EA3FF).
 * MergePoints lays two point series on one axis for charting, and small helpers format names,
 * values, durations and grade colors. GameProfilesCard edits S.GameProfiles and the default game
 * preset; each change calls Changed() and then ShowPage("presets") to rebuild the page. Nested
 * NoteEditor and AccountActions hold control references for inline note editing and account
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Media = System.Windows.Media;
using AcMonitor.Settings;
using AcMonitor.Monitoring;
using ControlsOrientation = System.Windows.Controls.Orientation;

using UI = System.Windows.Controls;
namespace AcMonitor.UI
{
    public sealed partial class SettingsWindow : Window
    {
        void CompareBlock(StackPanel dialog, SessionRecord a, SessionRecord b)
        {
            // An empty verdict adds no line. Any other verdict is colored by its prefix, and one
            // matching none of the three translated prefixes falls through to amber.
            string verdict = Verdict(a, b);
            if (verdict.Length > 0)
            {
                string vc = verdict.StartsWith(L.T("Стало лучше")) ? "#3DDC84" : verdict.StartsWith(L.T("Стало хуже")) ? "#FF5C5C"
                          : verdict.StartsWith(L.T("Почти")) ? "#AEB4BE" : "#FFB020";
                dialog.Children.Add(new TextBlock
                {
                    Text = verdict, FontSize = 14, FontWeight = FontWeights.SemiBold,
                    Foreground = B(vc), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 6)
                });
            }
            // Notes appear when either record has one; the record without a note shows a
            // placeholder from ComparisonNote. The grid is two equal star columns with an 8 px gap
            // column between them, and the first note stays in column 0 by default.
            if (!string.IsNullOrWhiteSpace(a.BenchmarkNote) || !string.IsNullOrWhiteSpace(b.BenchmarkNote))
            {
                var notesGrid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                notesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                notesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                notesGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var first = ComparisonNote(L.T("Эта запись"), a.BenchmarkNote, B("#FF8A2A"));
                var second = ComparisonNote(L.T("Сравнение"), b.BenchmarkNote, B("#4EA3FF"));
                Grid.SetColumn(second, 2);
                notesGrid.Children.Add(first);
                notesGrid.Children.Add(second);
                dialog.Children.Add(notesGrid);
            }
            // Column 0 is a wider label column (1.4 star) and the three metric columns share the
            // rest. Row 0 holds headers and row 1 holds values.
            var g = new Grid { Margin = new Thickness(0, 4, 0, 8) };
            for (int i = 0; i < 4; i++)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1.4, GridUnitType.Star) : new GridLength(1, GridUnitType.Star) });
            // The compared record's start time is formatted with the invariant culture, so "dd.MM
            // HH:mm" looks the same in every locale. Headers are trimmed with an ellipsis, and the
            // full text stays in the tooltip.
            string[] heads = { L.T("Сравнение с: ") + GameName(b.Game) + "  " + b.Start.ToString("dd.MM HH:mm", HistInv), L.T("Средний FPS"), "1% Low", "0.1% Low" };
            for (int c = 0; c < 4; c++)
            {
                var hd = new TextBlock { Text = heads[c], FontSize = 11.5, Foreground = Theme.Sub, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 14, 0), ToolTip = heads[c] };
                Grid.SetColumn(hd, c);
                g.Children.Add(hd);
            }
            g.RowDefinitions.Add(new RowDefinition());
            g.RowDefinitions.Add(new RowDefinition());
            // Index c in av and bv matches header column c + 1: average, 1% low, 0.1% low.
            double[] av = { a.Avg, a.Low1, a.Low01 }, bv = { b.Avg, b.Low1, b.Low01 };
            var legend = new TextBlock { Text = "● " + L.T("эта запись") + "\n● " + L.T("сравнение"), FontSize = 12.5, Foreground = Theme.Text, Margin = new Thickness(0, 4, 0, 0) };
            Grid.SetRow(legend, 1); g.Children.Add(legend);
            for (int c = 0; c < 3; c++)
            {
                var cell = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 4, 0, 0) };
                cell.Inlines.Add(new Run(V(av[c])) { Foreground = B("#FF8A2A"), FontWeight = FontWeights.SemiBold });
                // The delta is shown only when both values are positive, which also avoids
                // dividing by zero. For example, a = 66 and b = 60 gives d = 10, shown as "+10%"
                // in green. Values within ±0.5% are gray and get no plus sign, and negative deltas
                // carry their own minus from formatting.
                if (av[c] > 0 && bv[c] > 0)
                {
                    double d = (av[c] - bv[c]) / bv[c] * 100;
                    string sign = d > 0.5 ? "+" : "";
                    cell.Inlines.Add(new Run("  " + sign + Math.Round(d).ToString("0", HistInv) + "%") { Foreground = d > 0.5 ? B("#3DDC84") : d < -0.5 ? B("#FF5C5C") : Theme.Sub });
                }
                cell.Inlines.Add(new LineBreak());
                cell.Inlines.Add(new Run(V(bv[c])) { Foreground = B("#4EA3FF"), FontWeight = FontWeights.SemiBold });
                Grid.SetRow(cell, 1); Grid.SetColumn(cell, c + 1); g.Children.Add(cell);
            }
            // Only when both records are benchmarks with a positive duration. The rate is Stutters
            // * 60 / Seconds; for example, 12 stutters over 240 s gives "4". A third row spanning
            // all four columns is added for it.
            if (a.Kind == "bench" && b.Kind == "bench" && a.Seconds > 0 && b.Seconds > 0)
            {
                string sa = (a.Stutters * 60.0 / a.Seconds).ToString("0.#", HistInv);
                string sb = (b.Stutters * 60.0 / b.Seconds).ToString("0.#", HistInv);
                var st = new TextBlock { FontSize = 12.5, Foreground = Theme.Text, Margin = new Thickness(0, 8, 0, 0) };
                st.Inlines.Add(L.T("Статтеров в минуту") + "  ");
                st.Inlines.Add(new Run("● " + sa) { Foreground = B("#FF8A2A") });
                st.Inlines.Add("  ");
                st.Inlines.Add(new Run("● " + sb) { Foreground = B("#4EA3FF") });
                g.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(st, 2); Grid.SetColumnSpan(st, 4); g.Children.Add(st);
            }
            dialog.Children.Add(new Border
            {
                Child = g, Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(0, 0, 0, 6)
            });
        }

        static Border ComparisonNote(string title, string note, Media.Brush color)
        {
            // Builds one note card: the title in the record's color, then the note text or a
            // translated "no note" placeholder when the note is blank.
            var panel = new StackPanel();
            var titleText = AboutText(title, new Thickness(0, 0, 0, 3));
            titleText.Foreground = color;
            titleText.FontWeight = FontWeights.SemiBold;
            panel.Children.Add(titleText);
            panel.Children.Add(AboutText(string.IsNullOrWhiteSpace(note) ? L.T("Без заметки") : note, new Thickness(0)));
            return new Border
            {
                Child = panel,
                Background = Theme.Field,
                BorderBrush = Theme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(9, 6, 9, 6)
            };
        }
        // Точки двух записей на общей оси: у каждой точки значение другой записи — -1.
        internal static List<float[]> MergePoints(List<float[]> a, List<float[]> b)
        {
            // Each input point is [x, value]; points with fewer than two elements are dropped.
            // Output rows are [x, aValue, -1] or [x, -1, bValue], so -1 marks the record with no
            // sample at that x. For example, a = [[0,60]] and b = [[0,55],[1,58]] give [0,60,-1],
            // [0,-1,55], [1,-1,58]. List.Sort is not stable, so rows sharing an x may come in
            // either order.
            var out_ = new List<float[]>(a.Count + b.Count);
            foreach (var q in a) if (q.Length > 1) out_.Add(new float[] { q[0], q[1], -1f });
            foreach (var q in b) if (q.Length > 1) out_.Add(new float[] { q[0], -1f, q[1] });
            out_.Sort((x, y) => x[0].CompareTo(y[0]));
            return out_;
        }

        /// <summary>
        /// Blank input gives the translated word for "game". Otherwise the name loses its path and
        /// extension, and the raw string is kept when that leaves nothing; for example, ".exe"
        /// stays ".exe".
        /// </summary>
        static string GameName(string exe) => string.IsNullOrEmpty(exe) ? L.T("Игра") : (Path.GetFileNameWithoutExtension(exe) is { Length: > 0 } b ? b : exe);
        /// <summary>
        /// Negative values such as -1 render as a dash, while zero renders as "0".
        /// </summary>
        static string V(double v) => v >= 0 ? Math.Round(v).ToString("0", HistInv) : "—";
        /// <summary>
        /// Negative durations clamp to zero, and only the two largest units are shown. For example,
        /// 3725 s shows hours and minutes (1 and 2) and drops the 5 seconds.
        /// </summary>
        static string Dur(double sec) { var t = TimeSpan.FromSeconds(Math.Max(0, sec)); return t.TotalHours >= 1 ? (int)t.TotalHours + L.T(" ч ") + t.Minutes + L.T(" мин") : t.TotalMinutes >= 1 ? t.Minutes + L.T(" мин ") + t.Seconds + L.T(" с") : t.Seconds + L.T(" с"); }
        /// <summary>
        /// Matches untranslated grade strings; any other grade, including an empty one, gets red.
        /// </summary>
        static string GradeColor(string g) => g == "отлично" ? "#3DDC84" : g == "хорошо" ? "#9BE35A" : g == "средне" ? "#FFB020" : "#FF5C5C";

        Border StatTile(string label, string value, string color)
        {
            // A small tile with a gray label above a large bold value in the given hex color.
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Theme.Sub });
            sp.Children.Add(new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = B(color), Margin = new Thickness(0, 2, 0, 0) });
            return new Border { Child = sp, Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 9, 12, 9), Margin = new Thickness(4) };
        }

        // Подпись графика с цветными кружками: "ДИНАМИКА FPS   ● эта запись   ● сравнение"
        TextBlock ChartTitle(string text, string? c1 = null, string? c2 = null)
        {
            // Without c1 the text is used as is. With c1, the text is expected to contain at least
            // two ● marks: the first is colored c1, the last is colored c2, and the text around
            // them stays gray.
            var tb = new TextBlock { FontSize = 12, Foreground = Theme.Sub, Margin = new Thickness(0, 6, 0, 4) };
            if (c1 == null) { tb.Text = text; return tb; }
            int i1 = text.IndexOf('●'), i2 = text.LastIndexOf('●');
            tb.Inlines.Add(new Run(text[..i1]));
            tb.Inlines.Add(new Run("●") { Foreground = B(c1) });
            tb.Inlines.Add(new Run(text[(i1 + 1)..i2]));
            tb.Inlines.Add(new Run("●") { Foreground = B(c2) });
            tb.Inlines.Add(new Run(text[(i2 + 1)..]));
            return tb;
        }


        void GameProfilesCard()
        {
            // Non-Pro users get a lock note with a count of their saved profiles and no editor;
            // the profiles stay in settings untouched.
            var card = Card(L.T("Профили игр"));
            card.Children.Add(Note(L.T("Свой пресет для каждой игры: он включается сам, как только игра начинает выводить кадры. Например, в CS2 — только FPS строкой, в Cyberpunk — полный набор.")));
            if (!Edition.IsPro)
            {
                LockNote(card, L.T("Профили игр доступны в Pro.") + (S.GameProfiles.Count > 0 ? L.T(" Ваши профили (") + S.GameProfiles.Count + L.T(") сохранены и снова заработают с Pro.") : ""));
                return;
            }
            // arr is the index-to-name lookup for dropdown callbacks, and items holds the display
            // names in the same order.
            var names = AcMonitor.Settings.Presets.AllNames(S); var arr = names.ToArray();
            var items = names.Select(AcMonitor.Settings.Presets.Display).ToArray();
            // Iterates over a snapshot so the remove button can change S.GameProfiles safely.
            foreach (var gp in S.GameProfiles.ToArray())
            {
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel { Orientation = ControlsOrientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                left.Children.Add(new TextBlock { Text = "\uE7FC", FontFamily = IconFont, FontSize = 13, Foreground = Theme.Accent, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) });
                left.Children.Add(new TextBlock { Text = gp.Exe, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(left);
                // When a profile's preset is no longer in names, IndexOf returns -1 and the
                // dropdown gets a label marking the preset as deleted.
                var presetDrop = Dropdown(items, names.IndexOf(gp.Preset), AcMonitor.Settings.Presets.Display(gp.Preset) + L.T(" (удалён)"), i => { gp.Preset = arr[i]; Changed(); ShowPage("presets"); });
                presetDrop.Width = 270; Grid.SetColumn(presetDrop, 1); row.Children.Add(presetDrop);
                var remove = ActionButton(L.T("Убрать"), false, () => { S.GameProfiles.Remove(gp); Changed(); ShowPage("presets"); }, danger: true);
                Grid.SetColumn(remove, 2); row.Children.Add(remove);
                card.Children.Add(row);
            }
            var addRow = new Grid { Margin = new Thickness(0, 8, 0, 4) };
            addRow.ColumnDefinitions.Add(new ColumnDefinition());
            addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Prefilled with the last game the app saw, so one click can add a profile for it.
            var exe = new TextBox { Height = 34, Padding = new Thickness(10, 0, 10, 0), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
                Background = Theme.Field, Foreground = Theme.Text, BorderBrush = Theme.Line,
                CaretBrush = Media.Brushes.White, BorderThickness = new Thickness(1),
                Text = _app.LastGameExe ?? "", ToolTip = L.T("Имя файла игры, например cs2.exe") };
            addRow.Children.Add(exe);
            var addBtn = ActionButton(L.T("Добавить профиль"), true, () =>
            {
                // Input is normalized before the duplicate check. Whitespace and surrounding
                // quotes are trimmed, a pasted path is cut to its file name, and ".exe" is
                // appended if missing. For example, "\"C:\\Games\\CS2.EXE\"" becomes "CS2.EXE",
                // matches existing profiles case-insensitively, and is stored as "cs2.exe".
                var e = (exe.Text ?? "").Trim().Trim('"');
                if (e.Length == 0) { Dialog.Info(this, L.T("Впишите имя файла игры, например cs2.exe — или запустите игру, и её имя подставится само.")); return; }
                e = Path.GetFileName(e);
                if (!e.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) e += ".exe";
                if (S.GameProfiles.Any(x => string.Equals(x.Exe, e, StringComparison.OrdinalIgnoreCase)))
                { Dialog.Info(this, L.T("Для ") + e + L.T(" профиль уже есть — выберите для него пресет в списке.")); return; }
                // The new profile takes the last used preset if it still exists; otherwise it
                // takes names[0], which assumes at least one preset name.
                S.GameProfiles.Add(new GameProfile
                {
                    Exe = e.ToLowerInvariant(),
                    Preset = string.IsNullOrEmpty(S.General.LastPreset) || !names.Contains(S.General.LastPreset) ? names[0] : S.General.LastPreset,
                });
                Changed(); ShowPage("presets");
            });
            Grid.SetColumn(addBtn, 1); addRow.Children.Add(addBtn);
            card.Children.Add(addRow);
            if (!string.IsNullOrEmpty(_app.LastGameExe))
                card.Children.Add(Note(L.T("Подставлена последняя игра: ") + _app.LastGameExe + L.T(". Профиль получит текущий пресет — потом его можно сменить.")));
            // и для любой игры без своего профиля — общий пресет
            var optsDef = new List<string> { "Не менять" }; optsDef.AddRange(names);
            var defOpts = optsDef.Select((x, i) => i == 0 ? L.T(x) : AcMonitor.Settings.Presets.Display(x)).ToArray();
            var defArr = optsDef.ToArray();
            // An empty stored default selects index 0. A stored default missing from names gives
            // -1, and the dropdown then shows its fallback label.
            int defIdx = string.IsNullOrEmpty(S.General.DefaultGamePreset) ? 0 : optsDef.IndexOf(S.General.DefaultGamePreset);
            card.Children.Add(Row(L.T("Для остальных игр"), Dropdown(defOpts, defIdx, L.T("Не менять"),
                i => { S.General.DefaultGamePreset = i == 0 ? "" : defArr[i]; Changed(); ShowPage("presets"); }),
                L.T("Какой пресет включать в играх без своего профиля. «Не менять» — оставить как есть.")));
        }
        /// <summary>
        /// Shared brushes and templates, built once per type rather than per page.
        /// </summary>
        static readonly System.Windows.Media.Brush AboutHeroBackground = MakeGrad("#2B211B", "#171C24");
        static readonly System.Windows.Media.Brush AboutProfileBackground = MakeGrad("#251F1F", "#181E27");
        static readonly System.Windows.Media.Brush AboutAvatarBackground = MakeGrad("#493024", "#29212B");
        static readonly ControlTemplate AboutValueTemplate = CreateAboutValueTemplate();
        static readonly ControlTemplate RoundedInputTemplate = CreateRoundedInputTemplate();
        static readonly ControlTemplate AboutControlTemplate = CreateAboutControlTemplate(8);
        static readonly ControlTemplate AboutAvatarTemplate = CreateAboutControlTemplate(32);
        static readonly ControlTemplate PanelButtonTemplate = CreatePanelButtonTemplate();
        /// <summary>
        /// Holds the controls of one inline note editor. The summary panel and the edit panel are
        /// shown alternately, and refresh is called after a successful save.
        /// </summary>
        sealed class NoteEditor
        {
            public TextBox input;
            public string note;
            public DockPanel summary;
            public StackPanel edit;
            public SessionRecord @record;
            public Action refresh;
            public TextBlock feedback;
            public Button change;

            // сводка прячется: заметка становится полем ввода с курсором и выделенным текстом
            internal void BeginEdit()
            {
                // The input is reloaded from the saved note on each edit, so text typed before a
                // cancel is discarded.
                input.Text = note ?? "";
                summary.Visibility = Visibility.Collapsed;
                edit.Visibility = Visibility.Visible;
                input.Focus();
                input.SelectAll();
            }

            internal void Save()
            {
                // On success the refresh callback runs. On failure the editor stays open and the
                // feedback text is shown, so the user can retry.
                if (Monitoring.SessionHistory.SaveBenchmarkNote(@record, input.Text)) refresh();
                else { feedback.Text = L.T("Не удалось сохранить заметку. Попробуйте ещё раз."); feedback.Visibility = Visibility.Visible; }
            }

            /// <summary>
            /// Enter saves and marks the key as handled, so it goes no further.
            /// </summary>
            internal void OnInputKeyDown(object s, KeyEventArgs e)
            { if (e.Key == System.Windows.Input.Key.Enter) { e.Handled = true; Save(); } }
            /// <summary>
            /// Clearing saves an empty note through the same path as a normal save.
            /// </summary>
            internal void ClearNote() { input.Clear(); Save(); }

            /// <summary>
            /// Hides the feedback and edit panels, then returns focus to the change button so
            /// keyboard users keep their place.
            /// </summary>
            internal void CancelEdit()
            { feedback.Visibility = edit.Visibility = Visibility.Collapsed; summary.Visibility = Visibility.Visible; change.Focus(); }
        }

        sealed partial class AccountActions
        {
            public SettingsWindow window;
            public TextBlock initials;
            public Image photo;
            public TextBlock status;

            internal void GiftPro()
            {
                // With Telegram linked, the gift goes through the bot. Otherwise the user confirms
                // first, and only then the site's pricing section opens.
                if (Account.HasTelegram) { Account.OpenBot("gift"); return; }
                if (Dialog.Confirm(window, L.T("Купите ключ Pro на сайте и передайте его другу."), L.T("Открыть сайт"), L.T("Отмена"), false))
                    Account.OpenSite("#pricing");
            }

            /// <summary>
            /// Does nothing when no login is in progress.
            /// </summary>
            internal void CancelLogin() => window._login?.Cancel();

            internal void SetStatus(string m)
            {
                // Posted through the window dispatcher so it can be called from non-UI threads.
                // The update is asynchronous and lands after the call returns.
                window.Dispatcher.BeginInvoke(new Action(() => { status.Text = m; }));
            }
        }
        static readonly ControlTemplate NavigationTemplate = CreateNavigationTemplate();
        static readonly Media.Brush PrimaryBg = MakeGrad("#FF7A1A", "#FF9A45");
        static readonly Media.Brush PrimaryHover = MakeGrad("#FF8C3A", "#FFAD62");

        /// <summary>
        /// Font names offered for the overlay.
        /// </summary>
        public static readonly string[] OverlayFonts =
        {
            "Segoe UI", "Segoe UI Semibold", "Segoe UI Variable Display",
            "Bahnschrift", "Bahnschrift SemiCondensed",
            "Cascadia Mono", "Consolas", "Arial", "Verdana", "Tahoma",
            "Trebuchet MS", "Calibri", "Franklin Gothic Medium",
        };
        static readonly System.Windows.Media.FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

        /// <summary>
        /// Invariant culture so numbers and dates format the same under any system locale.
        /// </summary>
        static readonly System.Globalization.CultureInfo HistInv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
