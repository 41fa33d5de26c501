/*
 * Builds the settings window's left navigation and swaps the page shown beside it. NavItem makes
 * one RadioButton per section, styles it with the template from CreateNavigationTemplate, records
 * it in _navItems and routes its click to ShowPage. ShowPage is the one path for changing
 * sections: it stores _current, sizes the preview column, syncs the checked nav button, clears the
 * page host and the live-status fields, then runs that section's builder. PageGeneral builds the
 * General page from shared row helpers that read and write S.General directly. RefreshPage
 * rebuilds whatever page is current through ShowPage.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using AcMonitor.Settings;

namespace AcMonitor.UI;

/// <summary>
/// Центр управления — одно окно с разделами в левом меню (в стиле приложений настройки).
/// Мышевые слайдеры, кнопки-переключатели, живой предпросмотр.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    // КАЖДЫЙ ПУНКТ — РЕАЛЬНАЯ КНОПКА (RadioButton внутри группы "SettingsNavigation"):
    // клавиатура — ↑↓ переключают пункт, Tab выводит фокус в содержимое, Shift+Tab возвращает
    // к пункту; кадр фокуса — как у остальных элементов окна.
    private System.Windows.Controls.RadioButton NavItem(string key, string text, string glyph, string color)
    {
        // The colour string is parsed once, and two tinted copies are made from it. Color is a
        // struct, so changing the alpha of iconBack or iconBorder leaves keyColor opaque. Alpha 25
        // of 255 gives about 10% opacity for the fill, and 53 gives about 21% for the outline.
        var keyColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color);
        var iconBack = keyColor;
        iconBack.A = 25;
        var iconBorder = keyColor;
        iconBorder.A = 53;

        var row = new DockPanel { Margin = new Thickness(11, 4, 10, 4) };
        Border icon = new()
        {
            Width = 27, Height = 27, CornerRadius = new CornerRadius(8),
            Background = new System.Windows.Media.SolidColorBrush(iconBack),
            BorderBrush = new System.Windows.Media.SolidColorBrush(iconBorder),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The glyph text in IconFont is used only when NavIcons.Create returns null. Either way
        // the icon takes the item's key colour.
        icon.Child = NavIcons.Create(key, keyColor, 15)
                     ?? new TextBlock
                     {
                         Text = glyph, FontFamily = IconFont, FontSize = 13,
                         Foreground = new System.Windows.Media.SolidColorBrush(keyColor),
                         HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                         VerticalAlignment = VerticalAlignment.Center
                     };
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = text, Foreground = Theme.Text, FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });

        // All items share the group name, so checking one unchecks the rest. Tag holds the section
        // key that ShowPage compares against. FocusVisualStyle is null because the template's
        // keyboard-focus trigger draws the focus outline instead.
        var b = new System.Windows.Controls.RadioButton
        {
            Content = row,
            Template = NavigationTemplate,
            GroupName = "SettingsNavigation",
            Tag = key, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = text,
            Margin = new Thickness(0, 1, 0, 1), FocusVisualStyle = null,
        };
        // Content is a panel rather than a string, so the accessible name is set explicitly for
        // screen readers.
        AutomationProperties.SetName(b, text);
        // The click does not set IsChecked itself; ShowPage sets the checked state of every item,
        // including this one.
        b.Click += (s, e) => ShowPage(key);
        // ShowPage walks only _navItems when syncing the checked state. An item not added here
        // would never show as active.
        _navItems.Add(b);
        return b;
    }

    /// <summary>Стиль навигации без голубого прямоугольника WPF: тонкая янтарная метка,
    /// мягкий hover у всего пункта и читаемый неактивный текст.</summary>
    private static ControlTemplate CreateNavigationTemplate()
    {
        // The names "Frame" and "Marker" are the TargetName values used by the trigger setters
        // below. Renaming either one breaks those setters.
        var borderFactory = new FrameworkElementFactory(typeof(Border), "Frame");
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        borderFactory.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        borderFactory.SetValue(Border.BorderBrushProperty, System.Windows.Media.Brushes.Transparent);
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));

        var grid = new FrameworkElementFactory(typeof(Grid));
        var marker = new FrameworkElementFactory(typeof(Border), "Marker");
        marker.SetValue(FrameworkElement.WidthProperty, 2.0);
        marker.SetValue(FrameworkElement.HeightProperty, 16.0);
        marker.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        marker.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        marker.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 0, 0, 0));
        marker.SetValue(Border.CornerRadiusProperty, new CornerRadius(1));
        marker.SetValue(Border.BackgroundProperty, Theme.Accent);
        // The accent marker starts fully transparent. Only the IsChecked trigger raises its
        // opacity to 1.
        marker.SetValue(UIElement.OpacityProperty, 0.0);
        grid.AppendChild(marker);
        grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        borderFactory.AppendChild(grid);

        // WPF applies triggers in order, so the active trigger, added after hover, wins the
        // background and border when an item is both checked and hovered. The keyboard-focus
        // trigger is added last, so its accent border overrides both.
        var template = new ControlTemplate(typeof(System.Windows.Controls.RadioButton)) { VisualTree = borderFactory };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Theme.Hover, "Frame"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Theme.Line, "Frame"));
        template.Triggers.Add(hover);

        var active = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        active.Setters.Add(new Setter(Border.BackgroundProperty, Theme.AccentSoft, "Frame"));
        active.Setters.Add(new Setter(Border.BorderBrushProperty, B("#50FF8A2A"), "Frame"));
        active.Setters.Add(new Setter(UIElement.OpacityProperty, 1.0, "Marker"));
        // This setter has no target name, so it sets the RadioButton's own FontWeight. The label
        // TextBlock sets no weight of its own and inherits it.
        active.Setters.Add(new Setter(System.Windows.Controls.Control.FontWeightProperty, FontWeights.SemiBold));
        template.Triggers.Add(active);

        var keyboardFocus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        keyboardFocus.Setters.Add(new Setter(Border.BorderBrushProperty, Theme.Accent, "Frame"));
        template.Triggers.Add(keyboardFocus);
        return template;
    }

    /// <summary>
    /// Builds a Border that acts as a button: click runs on left-button release, and hover swaps
    /// the background. The danger variant uses red tones, and on hover turns its text white over a
    /// solid red fill.
    /// </summary>
    private UIElement SmallButton(string text, bool danger, Action click)
    {
        var bg = danger ? B("#1AE5484D") : B("#1F242C");
        var border = danger ? B("#66E5484D") : Theme.Line;
        var hover = danger ? B("#E5484D") : Theme.Hover;
        var tb = new TextBlock { Text = text, FontSize = 12.5, Foreground = danger ? B("#FF6B6B") : Theme.Text, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var b = new Border
        {
            Padding = new Thickness(0, 7, 0, 7), Margin = new Thickness(3, 0, 3, 0), CornerRadius = new CornerRadius(8),
            Background = bg, BorderBrush = border, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand,
            Child = tb
        };
        b.MouseEnter += (s, e) => { b.Background = hover; if (danger) tb.Foreground = System.Windows.Media.Brushes.White; };
        // On leave, the normal background is restored. Only the danger variant changed its text
        // colour, so only it needs the red text put back.
        b.MouseLeave += (s, e) => { b.Background = bg; if (danger) tb.Foreground = B("#FF6B6B"); };
        b.MouseLeftButtonUp += (s, e) => click();
        return b;
    }

    /// <summary>Цвет из #RRGGBB — общий для страниц.</summary>
    private static SolidColorBrush B(string hex) => Theme.B(hex);

    /// <summary>Бейдж тарифа рядом с логотипом: PRO (зелёный), пробный PRO (янтарный) или FREE.</summary>
    private void UpdateBadge()
    {
        // The badge controls may not exist yet when this runs, so it does nothing until they are
        // built. Once _badge exists, _badgeText is treated as present too.
        if (_badge is null) return;
        string text, fore, back;
        // The branch order matters: a trial reaches the amber case even when IsPro is also true,
        // because the first branch excludes trials.
        if (Edition.IsPro && !Edition.IsTrial)
        {
            text = "PRO"; fore = "#3DDC84"; back = "#1F3DDC84";
        }
        else if (Edition.IsTrial)
        {
            text = "PRO"; fore = "#FFB020"; back = "#1FFFB020";
        }
        else
        {
            text = "FREE"; fore = "#8A919C"; back = "#14FFFFFF";
        }
        _badgeText!.Text = text;
        _badgeText.Foreground = B(fore);
        _badge.Background = B(back);
        // The border reuses the text colour at alpha 85 of 255, about one third opacity. For
        // example, the trial amber #FFB020 becomes #55FFB020.
        var borderColor = B(fore).Color;
        borderColor.A = 85;
        _badge.BorderBrush = new SolidColorBrush(borderColor);
        _badge.ToolTip = Edition.StatusText();
    }

    public void ShowPage(string key)
    {
        // История перечитывается заново при каждом входе на страницу.
        if (key == "history" && _current != "history") _hist = null;
        // _current must be assigned after the history check above, because that check compares
        // against the page being left.
        _current = key;

        // У «Истории» и «О программе» нет предпросмотра — содержимое занимает всю ширину.
        bool showPreview = key != "history" && key != "about";
        // History and About get no preview: the preview column collapses to 0 and the header's
        // right padding grows from 16 to 144. The divider line on the content panel is also
        // removed.
        _previewColumn.Width = new GridLength(showPreview ? 340 : 0);
        _previewPanel.Visibility = showPreview ? Visibility.Visible : Visibility.Collapsed;
        _pageHeader.Padding = new Thickness(24, 0, showPreview ? 16 : 144, 0);
        _contentPanel.BorderThickness = new Thickness(0, 0, showPreview ? 1 : 0, 0);
        UpdateBadge();

        // The checked state is synced here, so calls that do not come from a nav click, such as
        // RefreshPage, still highlight the right item.
        foreach (var item in _navItems)
            item.IsChecked = (string)item.Tag == key;

        _page.Children.Clear();
        // The live-status fields are cleared before building, so only the new page's builder can
        // set them again. PageGeneral sets _liveStatus and _liveStatusText; other pages leave them
        // null.
        _liveChip = null;
        _liveStatus = null;
        _liveChipText = null;
        _liveStatusText = null;

        // An unknown key matches no case, so the page stays empty while _current still holds that
        // key.
        switch (key)
        {
            case "general": PageGeneral(); break;
            case "look": PageLook(); break;
            case "presets": PagePresets(); break;
            case "fps": PageFps(); break;
            case "gpu": PageGpu(); break;
            case "cpu": PageCpu(); break;
            case "ram": PageRam(); break;
            case "stats": PageStats(); break;
            case "graph": PageGraph(); break;
            case "about": PageAbout(); break;
            case "history": PageHistory(); break;
        }
        _scroll.ScrollToTop();
    }

    private void SetPageTitle(string title, string sub)
    {
        _pageTitle.Text = title;
        _pageSub.Text = sub;
    }

    /// <summary>
    /// Marks the settings as changed through the store; callers that need the data on disk at once
    /// also call SaveNow.
    /// </summary>
    private void Changed() => _app.Store.NotifyChanged();

    private void PageGeneral()
    {
        SetPageTitle(L.T("Общие"), L.T("Когда и где виден оверлей"));

        var main = Card(L.T("Основные параметры"), null);
        // The question and button labels are chosen by the newly picked language, not the current
        // one, so the prompt appears in the language being switched to. The setting is saved
        // before asking, so it is stored whether the user restarts now or later.
        main.Children.Add(RowSeg("Язык / Language", new[] { "Русский", "English" },
            () => L.English ? 1 : 0,
            v =>
            {
                S.General.Language = v == 1 ? "en" : "ru";
                Changed();
                _app.Store.SaveNow();
                var question = v == 1
                    ? "Restart AcMonitor now to switch the language to English?"
                    : "Перезапустить AcMonitor, чтобы включить русский язык?";
                if (Dialog.Confirm(this, question, v == 1 ? "Restart" : "Перезапустить", v == 1 ? "Later" : "Позже", false))
                    _app.Restart();
            }, null));
        main.Children.Add(RowToggle(L.T("Включить оверлей"), () => S.General.OverlayEnabled, v => S.General.OverlayEnabled = v, null));
        // The segment index is cast straight to ShowWhen, so the label order must match the enum's
        // numeric values. The same holds for the other enum-backed segment rows on this page.
        main.Children.Add(RowSeg(L.T("Показывать"), new[] { L.T("Всегда"), L.T("Только в играх") },
            () => (int)S.General.ShowWhen, v => S.General.ShowWhen = (ShowWhen)v,
            L.T("«Только в играх» — оверлей появляется, когда активное окно выводит кадры на весь экран (полноэкранный режим или «без рамки»).")));
        main.Children.Add(RowToggle(L.T("Показывать время"), () => S.General.ShowTime, v => S.General.ShowTime = v, null));
        main.Children.Add(RowToggle(L.T("Разделитель"), () => S.General.Separators, v => S.General.Separators = v, null));
        main.Children.Add(RowSeg(L.T("Режим оверлея"), new[] { L.T("Полноразмерный"), L.T("Строка") },
            () => (int)S.General.Mode,
            v =>
            {
                S.General.Mode = (OverlayMode)v;
                // The rebuild is queued rather than run inline, because ShowPage clears _page,
                // which holds the very control whose handler is still running.
                Dispatcher.BeginInvoke(new Action(RefreshPage));
            },
            L.T("Полноразмерный — блоки один под другим. Строка — все выбранные показатели в одну компактную строку.")));
        main.Children.Add(RowSlider(L.T("Ширина оверлея"), 60, 200, 5, " %",
            () => S.General.WidthPercent, v => S.General.WidthPercent = (int)v, null));
        main.Children.Add(RowSlider(L.T("Масштаб окна"), 50, 200, 5, " %",
            () => S.General.ScalePercent, v => S.General.ScalePercent = (int)v,
            L.T("Общий масштаб оверлея: текст, отступы и графики увеличиваются или уменьшаются вместе.")));
        // IntervalIndex maps the stored milliseconds to a segment, and the setter maps back
        // through the array, so both must keep the label order. For example, choosing index 2
        // stores 500.
        main.Children.Add(RowSeg(L.T("Интервал обновления"), new[] { L.T("100 мс"), L.T("250 мс"), L.T("500 мс"), L.T("1000 мс") },
            () => IntervalIndex(S.General.UpdateIntervalMs),
            v => S.General.UpdateIntervalMs = new[] { 100, 250, 500, 1000 }[v],
            L.T("Как часто обновляются цифры. 250–500 мс — оптимально: почти нулевая нагрузка на процессор.")));
        main.Children.Add(RowSeg(L.T("Температура"), new[] { L.T("°C (Цельсий)"), L.T("°F (Фаренгейт)") },
            () => (int)S.General.TempUnit, v => S.General.TempUnit = (TempUnit)v, null));
        main.Children.Add(RowSeg(L.T("Частота"), new[] { L.T("МГц"), L.T("ГГц") },
            () => (int)S.General.FreqUnit, v => S.General.FreqUnit = (FreqUnit)v, null));
        main.Children.Add(RowSeg(L.T("Единицы памяти"), new[] { L.T("ГБ"), L.T("МБ") },
            () => (int)S.General.MemUnit, v => S.General.MemUnit = (MemUnit)v, null));

        // Живая строка состояния оверлея — обновляется без пересборки страницы.
        var diag = Card(L.T("Диагностика оверлея"), null);
        // The delegate is kept so the status text can be refreshed later without rebuilding the
        // page; it is read once here for the initial text.
        _liveStatusText = _app.OverlayDiagnostics;
        _liveStatus = new TextBlock { Text = _liveStatusText(), Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8) };
        diag.Children.Add(_liveStatus);
        var actions = new WrapPanel { Margin = new Thickness(-8, 0, 0, 8) };
        actions.Children.Add(ActionButton(L.T("Скопировать диагностику"), false, () =>
        {
            // Clipboard.SetText can throw when another process holds the clipboard. The failure is
            // reported to the user and logged instead of being allowed to escape the click.
            try { System.Windows.Clipboard.SetText(_app.OverlayDiagnostics()); }
            catch (Exception ex)
            {
                Dialog.Info(this, L.T("Не удалось скопировать диагностику."));
                App.Log(ex);
            }
        }, false));
        actions.Children.Add(ActionButton(L.T("Поддержка на сайте"), false, () => Account.OpenSite("support"), false));
        diag.Children.Add(actions);

        var pos = Card(L.T("Положение оверлея"), null);
        var mons = new List<string>();
        // Entry 0 is labelled as the primary monitor, and later entries are numbered from 2. With
        // three screens the list reads Основной, Монитор 2, Монитор 3, and the selector appears
        // only when there is more than one screen.
        var screens = AcMonitor.Overlay.OverlayWindow.Screens();
        mons.Add(L.T("Основной"));
        for (int i = 1; i < screens.Length; i++)
            mons.Add(L.T("Монитор ") + (i + 1));
        if (screens.Length > 1)
            pos.Children.Add(RowSeg(L.T("Монитор"), mons.ToArray(),
                () => Math.Min(S.General.MonitorIndex, mons.Count - 1), v => S.General.MonitorIndex = v, null));
        // The nine labels are in row-major order, top row first, and the index is cast to
        // OverlayPos, so the enum must follow the same order.
        pos.Children.Add(RowGrid(L.T("Позиция"), new[]
            {
                L.T("Сверху слева"), L.T("Сверху по центру"), L.T("Сверху справа"),
                L.T("По центру слева"), L.T("По центру"), L.T("По центру справа"),
                L.T("Снизу слева"), L.T("Снизу по центру"), L.T("Снизу справа")
            },
            () => (int)S.General.Position, v => S.General.Position = (OverlayPos)v));
        pos.Children.Add(RowSlider(L.T("Отступ X"), 0, 400, 1, " px", () => S.General.OffsetX, v => S.General.OffsetX = (int)v, null));
        pos.Children.Add(RowSlider(L.T("Отступ Y"), 0, 400, 1, " px", () => S.General.OffsetY, v => S.General.OffsetY = (int)v, null));

        var extra = Card(L.T("Дополнительно"), null);
        // Only Pro gets the working toggle; other editions see the same label with a Pro chip and
        // no control.
        if (Edition.IsPro)
            extra.Children.Add(RowToggle(L.T("Скрывать на записи и стримах"), () => S.General.HideFromCapture, v => S.General.HideFromCapture = v,
                L.T("Оверлей видите только вы: OBS, Discord и запись Windows его не захватят.")));
        else
            extra.Children.Add(Row(L.T("Скрывать на записи и стримах"), ProChip(),
                L.T("Оверлей видите только вы: OBS, Discord и запись Windows его не захватят. Доступно в Pro.")));
        // Turning autostart on or off both stores the flag and applies it through
        // _app.SetAutostart in the same step.
        extra.Children.Add(RowToggle(L.T("Запускать вместе с Windows"), () => S.General.Autostart,
            v => { S.General.Autostart = v; _app.SetAutostart(v); },
            L.T("Программа стартует свёрнутой в трей при входе в Windows (через планировщик задач, с правами администратора).")));
        extra.Children.Add(RowToggle(L.T("FPS на значке в трее"), () => S.General.TrayFps, v => S.General.TrayFps = v,
            L.T("Мини-режим: во время игры значок в трее показывает число FPS, а подсказка при наведении — температуры и загрузку ГП и ЦП. Удобно, когда оверлей скрыт.")));

        var hotkeys = Card(L.T("Горячие клавиши"), null);
        // Pro users get editable hotkey fields. Other editions see the fixed default combinations
        // as read-only rows.
        if (Edition.IsPro)
        {
            hotkeys.Children.Add(RowHotkey(L.T("Показать / скрыть оверлей"), () => S.General.HotkeyToggle, v => S.General.HotkeyToggle = v));
            hotkeys.Children.Add(RowHotkey(L.T("Сбросить статистику"), () => S.General.HotkeyReset, v => S.General.HotkeyReset = v));
            hotkeys.Children.Add(RowHotkey(L.T("Следующий пресет"), () => S.General.HotkeyPreset, v => S.General.HotkeyPreset = v));
            hotkeys.Children.Add(RowHotkey(L.T("Бенчмарк"), () => S.General.HotkeyBench, v => S.General.HotkeyBench = v));
            hotkeys.Children.Add(Note(L.T("Нажмите на поле и затем нужное сочетание (с Ctrl, Shift или Alt, либо F1–F12). Esc — отмена, Backspace — отключить клавишу.")));
        }
        else
        {
            hotkeys.Children.Add(RowInfo(L.T("Показать / скрыть оверлей"), "Ctrl+Shift+O"));
            hotkeys.Children.Add(RowInfo(L.T("Сбросить статистику"), "Ctrl+Shift+R"));
            hotkeys.Children.Add(RowInfo(L.T("Следующий пресет"), "Ctrl+Shift+P"));
            hotkeys.Children.Add(RowInfo(L.T("Бенчмарк"), "Ctrl+Shift+B"));
            LockNote(hotkeys, L.T("Свои сочетания клавиш доступны в Pro. Сейчас работают стандартные."));
        }
        // The error line is created after the rows, then filled by RefreshHotkeyInfo. That call
        // must stay after this assignment.
        _hkErrors = new TextBlock { Foreground = B("#FF6B6B"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8) };
        hotkeys.Children.Add(_hkErrors);
        RefreshHotkeyInfo();
    }

    /// <summary>
    /// Rebuilds the current page from the stored settings, so controls reflect values changed
    /// elsewhere.
    /// </summary>
    public void RefreshPage() => ShowPage(_current);
}
