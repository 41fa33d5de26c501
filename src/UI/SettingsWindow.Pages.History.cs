/*
 * Builds the history page of the settings window: a details card for the selected session or
 * benchmark, followed by a clickable list of the records that match the search. RenderHistory
 * reads the shared fields _hist, _histHidden, _histSearch, _histSel and _histCmp. Each action that
 * selects, compares, edits or deletes a record updates those fields and calls RenderHistory again,
 * which rebuilds the whole panel from scratch. FilterHistory narrows the list by game,
 * BenchmarkNoteEditor saves notes through HistorySync, and Verdict turns two records into the
 * percentage text attached to the shared image. Image export, comparison and the full history are
 * gated on Edition.IsPro.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AcMonitor.Monitoring;
using AcMonitor.Settings;
using AcMonitor.Updates;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow : Window
{
    // ---- История сессий и бенчмарков -----------------------------------------

    private void RenderHistory(Panel results)
    {
        // Each call rebuilds the panel from nothing, so repeated re-renders never stack duplicate
        // cards.
        results.Children.Clear();
        // The empty-state card appears only when no records are loaded and none are hidden. If
        // records exist but are hidden, the page falls through and still shows the hidden-records
        // lock note.
        if (_hist!.Count == 0 && _histHidden == 0)
        {
            var card = Card(L.T("Пока пусто"), results);
            card.Children.Add(Note(L.T("Сыграйте в любую игру хотя бы ")
                + S.Stats.ReportMinSeconds + L.T(" с — сессия появится здесь с графиком FPS и температур. ")
                + L.T("Бенчмарк запускается клавишей ")
                + (string.IsNullOrEmpty(S.General.KeyBench()) ? L.T("бенчмарка") : S.General.KeyBench())
                + L.T(" прямо в игре.")));
            if (!S.Stats.SaveReports)
                card.Children.Add(Note(L.T("Сейчас сохранение сессий выключено: «Статистика» → «Отчёты сессий».")));
            return;
        }
        // Filtering runs on the loaded list only. Hidden records are never searched.
        var filtered = FilterHistory(_hist!, _histSearch);
        if (filtered.Count == 0)
        {
            // The title tells an empty unfiltered list apart from a search that matched nothing.
            var empty = Card(string.IsNullOrWhiteSpace(_histSearch) ? L.T("История") : L.T("Игры не найдены"),
                results);
            HiddenNote(empty);
            return;
        }
        // Keeps the current selection while it stays visible under the search. Otherwise it falls
        // back to the first filtered record, so a non-empty filter always has a selection.
        if (_histSel is null || !filtered.Contains(_histSel)) _histSel = filtered[0];
        // The comparison target is dropped if it was deleted, if it is now the selected record
        // itself, or if Pro is not active. It may lie outside the current search results, because
        // only membership in _hist is checked.
        if (_histCmp is not null && (!_hist!.Contains(_histCmp) || ReferenceEquals(_histCmp, _histSel) || !Edition.IsPro))
            _histCmp = null;
        var r = _histSel;
        var bench = r.Kind == "bench";

        // Шапка выбранной записи.
        var detailsCard = Card(bench ? L.T("Бенчмарк") : L.T("Сессия"), results);
        var head = new Grid { Margin = new Thickness(0, 2, 0, 8) };
        head.ColumnDefinitions.Add(new ColumnDefinition());
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = GameName(r.Game), FontSize = 17, FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text });
        titles.Children.Add(new TextBlock
        {
            Text = r.Start.ToString("dd.MM.yyyy HH:mm", HistInv) + "  ·  " + Dur(r.Seconds)
                + (r.GpuName.Length > 0 ? "  ·  " + r.GpuName : ""),
            FontSize = 12, Foreground = Theme.Sub, Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        head.Children.Add(titles);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        // The handler captures r and _histCmp at click time. The verdict text is passed only when
        // a comparison is active; otherwise an empty string is passed.
        var imgBtn = ActionButton(L.T("Картинка"), true, () =>
        {
            if (!Edition.IsPro)
            {
                Dialog.Info(this, L.T("Картинка с итогами для Discord доступна в Pro."));
                return;
            }
            try
            {
                string? path = ShareCard.Make(r, _histCmp, _histCmp is null ? "" : Verdict(r, _histCmp));
                Dialog.Info(this, L.T("Картинка скопирована — вставьте её в Discord (Ctrl+V).\nФайл: ") + path);
            }
            catch (Exception ex) { Dialog.Info(this, L.T("Не удалось создать картинку: ") + ex.Message); }
        });
        imgBtn.ToolTip = L.T("PNG с итогами сессии и графиком FPS копируется в буфер обмена и сохраняется в папке отчётов. Доступно в Pro.");
        // Sessions always offer the image. Benchmarks offer it only when they have at least two
        // points, enough to draw a chart.
        if (!bench || r.Points.Count >= 2) actions.Children.Add(imgBtn);
        // The report button appears only if the stored path still exists on disk.
        if (!string.IsNullOrEmpty(r.Report) && File.Exists(r.Report))
            actions.Children.Add(ActionButton(L.T("Отчёт"), false, () => OpenUrl(r.Report!)));
        actions.Children.Add(ActionButton(L.T("Удалить"), false, async () =>
        {
            // An empty owner means no profile is attached. The owner decides both the prompt
            // wording and whether a cloud sync follows.
            string owner = HistorySync.CaptureOwner();
            string askRemove = L.T(owner == ""
                ? "Удалить эту запись из истории?"
                : "Удалить эту запись с этого ПК и из истории профиля?");
            if (!Dialog.Confirm(this, askRemove, L.T("Удалить"), L.T("Отмена"), destructive: true)) return;
            // If removal fails, the local list and selection are left untouched so the view stays
            // consistent with storage.
            if (!HistorySync.Remove(r, owner))
            {
                Dialog.Info(this, L.T("Не удалось удалить сессию. Попробуйте ещё раз."));
                return;
            }
            // The record is removed and the page re-rendered before the sync is awaited, so the UI
            // updates without waiting on the network step. Clearing _histSel lets RenderHistory
            // pick the first remaining record.
            _hist!.Remove(r); _histSel = null;
            RenderHistory(results);
            if (owner != "") await HistorySync.RunAsync();
        }, true));
        Grid.SetColumn(actions, 1);
        head.Children.Add(actions);
        detailsCard.Children.Add(head);
        // Only benchmarks get the note editor. Its refresh callback re-renders the whole page
        // after a successful save.
        if (bench)
            BenchmarkNoteEditor(detailsCard, r, () => RenderHistory(results));

        // Плитки метрик.
        var stats = new UniformGrid { Columns = 4, Margin = new Thickness(-4, 0, -4, 6) };
        stats.Children.Add(StatTile(L.T("Средний FPS"), V(r.Avg), "#FF8A2A"));
        stats.Children.Add(StatTile("1% Low", V(r.Low1), "#FFB020"));
        stats.Children.Add(StatTile("0.1% Low", V(r.Low01), "#FF5C5C"));
        // The fourth tile depends on the record kind: benchmarks show the smoothness grade,
        // sessions show the worst frame time in milliseconds. Negative Worst means no value and
        // renders as a dash.
        if (bench)
        {
            // Оценка плавности — только для бенчмарка.
            stats.Children.Add(StatTile(L.T("Плавность"),
                string.IsNullOrEmpty(r.Grade) ? "—" : L.T(r.Grade), GradeColor(r.Grade)));
        }
        else stats.Children.Add(StatTile(L.T("Худший кадр"),
            r.Worst >= 0 ? r.Worst.ToString("0.0", HistInv) + L.T(" мс") : "—", "#B48CFF"));
        detailsCard.Children.Add(stats);

        // Сравнение двух записей — свежий до/после-патча остаётся под рукой.
        if (_hist!.Count + _histHidden > 1)
        {
            if (Edition.IsPro)
            {
                // Candidates come from all loaded records, not just the filtered ones, excluding
                // the record being viewed.
                List<SessionRecord> others = _hist.Where(x => !ReferenceEquals(x, r)).ToList();
                var items = new List<string> { L.T("Не сравнивать") };
                items.AddRange(others.Select(x => GameName(x.Game)
                    + (x.Kind == "bench" ? L.T(" (бенчмарк)") : "") + "  ·  "
                    + x.Start.ToString("dd.MM HH:mm", HistInv) + "  ·  " + V(x.Avg) + " FPS"));
                // Dropdown index 0 is "do not compare", so record i in others sits at index i + 1.
                // If the current target is not in others, IndexOf returns -1 and the index becomes
                // 0.
                int ci = _histCmp is null ? 0 : others.IndexOf(_histCmp) + 1;
                detailsCard.Children.Add(Row(L.T("Сравнить с"),
                    Dropdown(items.ToArray(), ci, L.T("Не сравнивать"),
                             i => { _histCmp = i <= 0 ? null : others[i - 1]; RenderHistory(results); }, null),
                    L.T("Две записи на одном графике и разница в процентах — например, до и после смены настроек графики.")));
            }
            else detailsCard.Children.Add(Row(L.T("Сравнить с"), CompareChip(),
                L.T("Две записи на одном графике и разница в процентах — например, до и после смены настроек графики. Доступно в Pro.")));
        }
        if (_histCmp is not null) CompareBlock(detailsCard, r, _histCmp);

        // Доп. факты сессии.
        var extra = new List<string>();
        // Negative values mark metrics the record lacks, and each is skipped. For example,
        // CpuTempMax = -1 omits the CPU temperature fact.
        if (r.Real >= 0) extra.Add(L.T("реальные кадры ") + V(r.Real) + (r.Fg.Length > 0 ? " (" + r.Fg + ")" : ""));
        if (r.Stutters > 0) extra.Add(L.T("статтеров: ") + r.Stutters);
        if (r.GpuTempMax >= 0) extra.Add(L.T("ГП до ") + V(r.GpuTempMax) + " °C");
        if (r.CpuTempMax >= 0) extra.Add(L.T("ЦП до ") + V(r.CpuTempMax) + " °C");
        if (r.GpuLoadAvg >= 0) extra.Add(L.T("загрузка ГП ") + V(r.GpuLoadAvg) + " %");
        if (r.CpuLoadAvg >= 0) extra.Add(L.T("ЦП ") + V(r.CpuLoadAvg) + " %");
        if (extra.Count > 0) detailsCard.Children.Add(Note(string.Join("  ·  ", extra)));
        // Предупреждения, всплывавшие на экране (статтер, перегрев, VRM)
        // с меткой, когда каждое случилось. Записи прежних версий не имели меток.
        if (r.Problems.Count > 0)
            detailsCard.Children.Add(new TextBlock
            {
                Text = L.T("⚠ Во время игры:") + "\n"
                    + string.Join("\n", r.Problems.Select(problem =>
                        r.ProblemSeconds != null && r.ProblemSeconds.TryGetValue(problem, out int problemSecond)
                            ? $"•  {problemSecond / 60}:{problemSecond % 60:00}  {problem}"
                            : "•  " + problem)),
                FontSize = 12.5, Foreground = B("#FFB020"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 8)
            });

        // Графики: сравнение двух записей — FPS наложением, иначе FPS и
        // температуры.
        if (_histCmp is not null && r.Points.Count >= 2 && _histCmp.Points.Count >= 2)
        {
            detailsCard.Children.Add(ChartTitle(L.T("FPS  ·  ● эта запись  ● сравнение"), "#FF8A2A", "#4EA3FF"));
            // Обе записи на общей шкале времени — графики совпадают по оси X.
            detailsCard.Children.Add(new LineChart(MergePoints(r.Points, _histCmp.Points), new[] { 1, 2 },
                new[] { "#FF8A2A", "#4EA3FF" }, "", false, r) { Height = 150, Margin = new Thickness(0, 0, 0, 10) });
        }
        else if (r.Points.Count >= 2)
        {
            detailsCard.Children.Add(ChartTitle("FPS"));
            // Column 1 of the points is FPS, and columns 2 and 3 feed the temperature chart as GPU
            // and CPU.
            detailsCard.Children.Add(new LineChart(r.Points, new[] { 1 }, new[] { "#FF8A2A" }, "", true, r)
            { Height = 140, Margin = new Thickness(0, 0, 0, 10) });
            detailsCard.Children.Add(ChartTitle(L.T("Температуры, °C  ·  ● ГП  ● ЦП"), "#3DDC84", "#4EA3FF"));
            detailsCard.Children.Add(new LineChart(r.Points, new[] { 2, 3 }, new[] { "#3DDC84", "#4EA3FF" }, "°", false)
            { Height = 120, Margin = new Thickness(0, 0, 0, 10) });
        }
        else if (!bench)
            detailsCard.Children.Add(Note(L.T("Для этой сессии нет данных для графика (слишком короткая).")));

        // Список записей.
        string listInfo = string.IsNullOrWhiteSpace(_histSearch)
            ? L.T("Все записи (") + (_hist.Count + _histHidden) + ")"
            : L.T("Найдено записей (") + filtered.Count + ")";
        var listCard = Card(listInfo, results);
        foreach (var x in filtered)
        {
            // on is captured per row, so the hover handlers below never overwrite the selected
            // row's highlight background.
            bool on = ReferenceEquals(x, _histSel);
            // Средний FPS стоит у правого края строки: список первым делом
            // читают сравнением значения, а не датой.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var left = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = GameName(x.Game), FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = on ? Brushes.White : Theme.Text
            });
            // Benchmarks get a small badge next to the game name to set them apart from sessions
            // in a mixed list.
            if (x.Kind == "bench")
                titleRow.Children.Add(new Border
                {
                    Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(6, 0, 6, 1),
                    CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center,
                    Background = B("#225EE6C8"),
                    Child = new TextBlock { Text = L.T("бенчмарк"), FontSize = 10.5, Foreground = B("#5EE6C8"),
                        FontWeight = FontWeights.SemiBold }
                });
            left.Children.Add(titleRow);
            left.Children.Add(new TextBlock
            {
                Text = x.Start.ToString("dd.MM.yyyy HH:mm", HistInv) + "  ·  " + Dur(x.Seconds),
                FontSize = 11.5, Foreground = Theme.Sub, Margin = new Thickness(0, 1, 0, 0)
            });
            // Long notes are trimmed with an ellipsis, and the tooltip shows the full text.
            if (!string.IsNullOrWhiteSpace(x.BenchmarkNote))
            {
                left.Children.Add(new TextBlock
                {
                    Text = x.BenchmarkNote,
                    Foreground = Theme.Key, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = x.BenchmarkNote, Margin = new Thickness(0, 2, 0, 0)
                });
            }
            grid.Children.Add(left);
            var avgText = new TextBlock { FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Foreground = Theme.Sub };
            avgText.Inlines.Add(new System.Windows.Documents.Run(V(x.Avg))
            { Foreground = B("#FF8A2A"), FontWeight = FontWeights.SemiBold });
            // The row ends with the average FPS in orange, then the 1% Low value in the secondary
            // color.
            avgText.Inlines.Add(new System.Windows.Documents.Run(" FPS   1% " + V(x.Low1)));
            Grid.SetColumn(avgText, 1);
            grid.Children.Add(avgText);
            var row = new Border
            {
                Child = grid,
                Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(9),
                Margin = new Thickness(-6, 1, -6, 1), Cursor = Cursors.Hand,
                Background = on ? Theme.AccentSoft : Brushes.Transparent,
                BorderBrush = on ? Theme.Accent : Brushes.Transparent, BorderThickness = new Thickness(1)
            };
            row.MouseEnter += (_, _) => { if (!on) row.Background = Theme.Hover; };
            row.MouseLeave += (_, _) => { if (!on) row.Background = Brushes.Transparent; };
            row.MouseLeftButtonUp += (_, _) =>
            {
                // Selecting a row only changes _histSel and re-renders. The comparison target is
                // kept unless it now equals the selection.
                _histSel = x; RenderHistory(results);
                // Подробности открываются над списком — долистываем до них.
                results.BringIntoView(new Rect(0, 0, 1, 1));
            };
            listCard.Children.Add(row);
        }
        // The hidden-records note sits under the list, after all rows, so free users see it below
        // the visible records.
        HiddenNote(listCard);
        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(-8, 8, 0, 8) };
        // Sets _hist to null and then reopens the history page.
        actionsPanel.Children.Add(ActionButton(L.T("Обновить список"), false, () => { _hist = null; ShowPage("history"); }));
        actionsPanel.Children.Add(ActionButton(L.T("Папка отчётов"), false,
            () => OpenFolder(SessionTracker.Folder)));
        listCard.Children.Add(actionsPanel);
    }
    /// <summary>
    /// Filters records by the trimmed search text. A blank query returns the same list instance,
    /// not a copy.
    /// </summary>
    private static List<SessionRecord> FilterHistory(List<SessionRecord> history,
        string query)
    {
        string needle = query.Trim();
        if (needle.Length == 0) return history;
        // A record matches if its display name contains the text, ignoring case under the current
        // culture, or if the file-name part of its Game path contains it, ignoring case ordinally.
        // A null Game is treated as an empty path.
        return history.Where(record =>
            GameName(record.Game).Contains(needle, StringComparison.CurrentCultureIgnoreCase)
            || Path.GetFileName(record.Game ?? "").Contains(needle,
                StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// Creates a single-line themed text box capped at limit characters. The label is set as its UI
    /// Automation name so it is named even without a visible caption.
    /// </summary>
    private static TextBox HistoryInput(string label, string value, int limit)
    {
        var box = new TextBox { Text = value, MaxLength = limit };
        box.Height = 34;
        box.Template = RoundedInputTemplate;
        box.Background = Theme.Field;
        box.Foreground = Theme.Text;
        box.BorderBrush = Theme.Line;
        box.CaretBrush = Theme.Text;
        box.Padding = new Thickness(9, 0, 9, 0);
        box.VerticalContentAlignment = VerticalAlignment.Center;
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        return box;
    }

    /// <summary>
    /// Adds a bordered block with two panels that swap visibility: a summary showing the note with
    /// an add/change button, and an editor with a text box and buttons. Only one is visible at a
    /// time.
    /// </summary>
    private void BenchmarkNoteEditor(Panel details, SessionRecord record, Action refresh)
    {
        var body = new StackPanel();
        var summary = new DockPanel();
        string note = record.BenchmarkNote;
        bool hasNote = !string.IsNullOrWhiteSpace(note);
        var edit = new StackPanel { Visibility = Visibility.Collapsed };
        // Input is capped at SessionHistory.BenchmarkNoteLimit, and a null note starts as empty
        // text.
        var input = HistoryInput(L.T("Заметка к бенчмарку"), note ?? "", SessionHistory.BenchmarkNoteLimit);
        var change = AboutButton(L.T(hasNote ? "Изменить заметку" : "Добавить заметку"), false, () =>
        {
            summary.Visibility = Visibility.Collapsed;
            edit.Visibility = Visibility.Visible;
            input.Focus();
        });
        change.Margin = new Thickness(0);
        // Without a note the button stands alone, aligned left. With a note it docks right and the
        // note text fills the remaining space.
        if (!hasNote) change.HorizontalAlignment = HorizontalAlignment.Left;
        else DockPanel.SetDock(change, Dock.Right);
        summary.Children.Add(change);
        if (hasNote) summary.Children.Add(AboutText(note,
            new Thickness(0, 0, 10, 0)));
        edit.Children.Add(input);
        var feedback = AboutText("", new Thickness(0));
        feedback.Foreground = B("#FFB020"); feedback.Visibility = Visibility.Collapsed;
        // Shared by the Enter key, the save button and the delete-note button.
        async void SaveNote()
        {
            string owner = HistorySync.CaptureOwner();
            // Blank or whitespace-only text is sent as a null note, which is how the delete-note
            // button clears it.
            var change = new HistoryNoteChange(new[] { record },
                string.IsNullOrWhiteSpace(input.Text) ? null : input.Text);
            Mouse.OverrideCursor = Cursors.Wait;
            feedback.Visibility = Visibility.Collapsed;
            HistorySyncResult result;
            // The save runs on a worker thread. The finally block restores the cursor even if the
            // call throws.
            try { result = await Task.Run(() => HistorySync.ApplyNotesAsync(change, owner)); }
            finally { Mouse.OverrideCursor = null; }
            // On a local failure, or on a sync error after a local save, the editor stays open and
            // the message is shown. The result's error text is appended in both cases.
            if (!result.LocalUpdated || !string.IsNullOrEmpty(result.Error))
            {
                feedback.Text = L.T(!result.LocalUpdated
                    ? "Не удалось сохранить заметку в этой копии истории."
                    : "Заметка сохранена только на этом ПК. Облако обновится позднее: ") + result.Error;
                feedback.Visibility = Visibility.Visible;
                return;
            }
            edit.Visibility = Visibility.Collapsed;
            summary.Visibility = Visibility.Visible;
            // refresh re-renders the whole history, so the saved note also appears in the list
            // rows.
            refresh();
        }
        void InputKeyDown(object? sender, KeyEventArgs e)
        {
            // Escape cancels without saving and does not reset the edited text.
            if (e.Key == Key.Escape) { edit.Visibility = Visibility.Collapsed; summary.Visibility = Visibility.Visible; return; }
            if (e.Key != Key.Enter) return;
            // Enter is marked handled before saving so the key press does not travel further.
            e.Handled = true;
            SaveNote();
        }
        input.KeyDown += InputKeyDown;
        var editButtons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        editButtons.Children.Add(AboutButton(L.T("Сохранить заметку"), true, SaveNote));
        // Delete appears only when a note already exists. It empties the box and saves, which
        // sends a null note.
        if (hasNote) editButtons.Children.Add(AboutButton(L.T("Удалить заметку"), false, () =>
        {
            input.Text = "";
            SaveNote();
        }));
        editButtons.Children.Add(AboutButton(L.T("Отмена"), false, () =>
        {
            edit.Visibility = Visibility.Collapsed;
            summary.Visibility = Visibility.Visible;
        }));
        edit.Children.Add(editButtons);
        edit.Children.Add(feedback);
        body.Children.Add(summary); body.Children.Add(edit);
        details.Children.Add(new Border
        {
            Child = body, Background = Theme.Field, BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(0, 0, 0, 9)
        });
    }

    /// <summary>
    /// Adds the hidden-records lock note only for free users who actually have hidden records.
    /// </summary>
    private void HiddenNote(StackPanel card)
    {
        if (_histHidden <= 0 || Edition.IsPro) return;
        LockNote(card, HiddenCount(_histHidden) + L.T(" — без Pro видны последние ")
            + SessionHistory.FreeLimit + L.T(" сессий и ") + SessionHistory.FreeLimit
            + L.T(" бенчмарков. С Pro откроется вся история и сравнение."));
    }

    /// <summary>
    /// Picks the plural form for the hidden count. English uses singular only for 1. Russian uses
    /// the singular for 1, 21, 31 but not 11; the "записи" form for 2–4, 22–24 but not 12–14; and
    /// the genitive form for everything else, such as 5, 12 or 25.
    /// </summary>
    private static string HiddenCount(int n)
    {
        if (L.English)
            return n + (n == 1 ? " more record saved" : " more records saved");
        int mod100 = n % 100, mod10 = n % 10;
        if (mod10 == 1 && mod100 != 11) return "Ещё " + n + " запись сохранена";
        if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14)) return "Ещё " + n + " записи сохранены";
        return "Ещё " + n + " записей сохранено";
    }

    private Border CompareChip()
    {
        // The cast assumes ProChip returns a Border whose child is a TextBlock; the text is
        // replaced with the compare label.
        var b = ProChip();
        ((TextBlock)b.Child).Text = "🔑 " + L.T("Сравнить");
        b.ToolTip = L.T("Сравнение двух записей на одном графике — в Pro");
        b.Margin = new Thickness(4, 0, 4, 0);
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    /// <summary>Прирост в процентах и вывод: «стало лучше/хуже».</summary>
    internal static string Verdict(SessionRecord a, SessionRecord b)
    {
        // The verdict is empty unless both averages are positive. Writing !(x > 0) also rejects
        // NaN.
        if (!(a.Avg > 0) || !(b.Avg > 0)) return "";
        // Relative change of a against b: with a.Avg = 66 and b.Avg = 60, d is +10.
        double d = (a.Avg - b.Avg) / b.Avg * 100;
        // The 1% Low change is NaN when either record lacks positive lows, and then only the
        // average counts.
        double d2 = (a.Low1 > 0 && b.Low1 > 0) ? (a.Low1 - b.Low1) / b.Low1 * 100 : double.NaN;
        // Positive values get a plus; zero and negative values get the minus sign. The absolute
        // value is rounded to a whole percent.
        Func<double, string> pct = p => (p > 0 ? "+" : "−") + Math.Round(Math.Abs(p)).ToString("0", HistInv) + "%";
        bool hasLows = !double.IsNaN(d2);
        // Display names are compared ignoring case. Different games add a note that the comparison
        // is approximate.
        string note = string.Equals(GameName(a.Game), GameName(b.Game), StringComparison.OrdinalIgnoreCase)
            ? ""
            : L.T(" (разные игры — сравнение примерное)");
        // Values within 3% count as no change: d = 2 with d2 = -1 gives the "almost no difference"
        // text.
        if (Math.Abs(d) < 3 && (!hasLows || Math.Abs(d2) < 3))
            return L.T("Почти без разницы: отличие в пределах 3%") + note;
        string both = L.T("средний FPS ") + pct(d) + (hasLows ? ", 1% Low " + pct(d2) : "");
        // Better means neither metric fell by more than 3%: d = +10 with d2 = -2 reads as better.
        if (d >= -3 && (!hasLows || d2 >= -3)) return L.T("Стало лучше: ") + both + note;
        // Worse means neither metric rose by more than 3%, so a drop beyond 3% together with a
        // small rise still counts as worse.
        if (d <= 3 && (!hasLows || d2 <= 3)) return L.T("Стало хуже: ") + both + note;
        // Only mixed results reach this line, where one metric rose beyond 3% and the other fell
        // beyond 3%. For example, d = +8 with d2 = -6 reads as higher FPS but worse smoothness.
        return (d > 0 ? L.T("FPS выше, но плавность хуже: ") : L.T("FPS ниже, но игра плавнее: ")) + both + note;
    }
}
