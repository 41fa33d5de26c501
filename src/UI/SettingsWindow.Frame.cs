/*
 * Builds the settings window's shell without standard window chrome and holds the shared controls
 * that the pages are made from. The constructor lays out a grid: a 236 px menu column, a flexible
 * page column and a 340 px preview column, over a 72 px header row and a content row. The page key
 * in _current picks the page that ShowPage renders into _page, which sits inside _scroll. Dropdown
 * and RowHotkey build self-contained controls whose state lives in their closures. Hotkeys are
 * suspended while the window is active so key combinations reach its fields. They are released
 * again on deactivate and on close.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using AcMonitor.Native;
using AcMonitor.Overlay;
using AcMonitor.Settings;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;

namespace AcMonitor.UI;

/// <summary>Рамка окна настроек: своя строка заголовка, левое меню, шапка страницы, прокрутка и живой предпросмотр.</summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Third grid column, holding the live preview panel.
    /// </summary>
    private readonly ColumnDefinition _previewColumn = new() { Width = new GridLength(340) };
    /// <summary>
    /// The current page's content is added here. _scroll shows it, so any page rebuild happens
    /// inside one scroll position that callers can save and restore.
    /// </summary>
    private readonly StackPanel _page = new() { Margin = new Thickness(24, 0, 24, 24) };
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _pageTitle = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _pageSub = new() { FontSize = 12.5, Foreground = Theme.Sub, Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// 270 fits the preview column. 340 minus 20+20 panel margins, minus 14+14 padding, minus 1+1
    /// border, leaves 270.
    /// </summary>
    private readonly OverlayRenderer _preview = new() { WrapWidth = 270 };
    private readonly OverlayData _demo = new();
    private readonly List<RadioButton> _navItems = new();
    private readonly Border _maxButton;
    /// <summary>
    /// Page shown first. The constructor ends with ShowPage(_current).
    /// </summary>
    private string _current = "general";
    private string _histSearch = "";

    /// <summary>Текущие настройки (после импорта или сброса — уже новые).</summary>
    private AppSettings S => _app.Store.Current;

    // Тонкая тёмная полоса прокрутки вместо светлой стандартной.
    private static readonly Style ScrollBarStyle = (Style)XamlReader.Parse(
        "<Style TargetType='ScrollBar' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<Setter Property='Width' Value='8'/><Setter Property='MinWidth' Value='8'/><Setter Property='Template'><Setter.Value>" +
        "<ControlTemplate TargetType='ScrollBar'><Track Name='PART_Track' IsDirectionReversed='True'><Track.Thumb><Thumb>" +
        "<Thumb.Template><ControlTemplate TargetType='Thumb'><Border Background='#3A424E' CornerRadius='4' Margin='1,0'/></ControlTemplate></Thumb.Template>" +
        "</Thumb></Track.Thumb></Track></ControlTemplate></Setter.Value></Setter></Style>");

    /// <summary>
    /// The window size is fixed at 1180×780, but it can shrink no further than 920×620 so the three
    /// columns still fit.
    /// </summary>
    public SettingsWindow(App app)
    {
        _app = app;
        Title = Edition.AppName + " — " + L.T("Настройки");
        Width = 1180; Height = 780; MinWidth = 920; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.None;
        Background = Theme.Bg;
        Foreground = Theme.Text;
        // A WPF fallback list. If the first family is not installed, text uses the second.
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        // Своя строка заголовка: за верхние 72 px окно перетаскивается, края тянутся.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 72, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false
        });

        // Columns: menu 236 | page (star) | preview 340. Rows: header 72 | content (star).
        var root = new Grid();
        // A style keyed by type applies implicitly to every ScrollBar under root. Popups are
        // outside this tree, so Dropdown sets the same style again on its own border.
        root.Resources[typeof(ScrollBar)] = ScrollBarStyle;
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.ColumnDefinitions.Add(_previewColumn);
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
        root.RowDefinitions.Add(new RowDefinition());

        // ── Левое меню: логотип с бейджем тарифа и разделы ──
        var logo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 0, 10, 0), Height = 72 };
        // Loaded from the application's embedded resource through a pack URI, so no file on disk
        // is needed.
        var icon = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/AcMonitor;component/Assets/AcMonitor.png")), Width = 28, Height = 28, Margin = new Thickness(0, 0, 10, 0) };
        // Keeps the icon smooth when it is drawn scaled down to 28 px.
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        logo.Children.Add(icon);
        logo.Children.Add(new TextBlock { Text = Edition.AppName, FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        _badgeText = new TextBlock { FontSize = 10.5, FontWeight = FontWeights.Bold };
        _badge = new Border { Child = _badgeText, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                              Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        logo.Children.Add(_badge);

        // The first argument of each NavItem is the page key compared with _current. "about" must
        // match the About constant that BuildAboutBody checks.
        var nav = new StackPanel { Margin = new Thickness(10, 0, 10, 12) };
        nav.Children.Add(NavGroup(L.T("Оверлей")));
        nav.Children.Add(NavItem("general", L.T("Общие"), "\uE713", "#9FA6FF"));
        nav.Children.Add(NavItem("look", L.T("Внешний вид"), "\uE790", "#79C9DE"));
        nav.Children.Add(NavItem("presets", L.T("Пресеты"), "\uE8F1", "#EDBA66"));
        nav.Children.Add(NavGroup(L.T("Показатели")));
        nav.Children.Add(NavItem("fps", "FPS", "\uE7F4", "#FF8A2A"));
        nav.Children.Add(NavItem("gpu", L.T("Видеокарта"), "\uE7F8", "#3DDC84"));
        nav.Children.Add(NavItem("cpu", L.T("Процессор"), "\uE950", "#4EA3FF"));
        nav.Children.Add(NavItem("ram", L.T("ОЗУ"), "\uE964", "#B48CFF"));
        nav.Children.Add(NavItem("stats", L.T("Статистика"), "\uE9D2", "#FFB020"));
        nav.Children.Add(NavItem("graph", L.T("График времени кадра"), "\uE9D9", "#FF5C5C"));
        nav.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new Thickness(8, 10, 8, 10) });
        nav.Children.Add(NavItem("history", L.T("История"), "\uE81C", "#5EE6C8"));
        nav.Children.Add(NavItem("about", L.T("О программе"), "\uE946", "#73B4FF"));
        var navPanel = new DockPanel();
        DockPanel.SetDock(logo, Dock.Top);
        navPanel.Children.Add(logo);
        // The logo is docked on top and stays fixed while only the item list scrolls on short
        // windows. The ScrollViewer is not focusable, so Tab skips it.
        navPanel.Children.Add(new ScrollViewer { Content = nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        var navBorder = new Border { Child = navPanel, BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        // The menu spans both rows, so the logo occupies the 72 px header row beside the page
        // title.
        Grid.SetRowSpan(navBorder, 2);
        root.Children.Add(navBorder);

        // ── Шапка страницы ──
        var head = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(_pageTitle);
        head.Children.Add(_pageSub);
        // Row 0, column 1: the header above the page, inside the draggable caption area.
        _pageHeader = new Border { Child = head };
        Grid.SetColumn(_pageHeader, 1);
        root.Children.Add(_pageHeader);

        // ── Прокручиваемая страница ──
        _scroll = new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                     HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false };
        // Horizontal scrolling is disabled on _scroll, so page content is laid out at the column
        // width instead of growing sideways.
        _contentPanel = new Border { Child = _scroll, BorderBrush = Theme.Line };
        Grid.SetRow(_contentPanel, 1); Grid.SetColumn(_contentPanel, 1);
        root.Children.Add(_contentPanel);

        // ── Живой предпросмотр ──
        var preview = new StackPanel { Margin = new Thickness(20, 0, 20, 20) };
        preview.Children.Add(new TextBlock { Text = L.T("Предпросмотр").ToUpperInvariant(), FontSize = 11.5, Foreground = Theme.Sub, Margin = new Thickness(0, 10, 0, 6) });
        // With StretchDirection.DownOnly the preview shrinks to fit the card but is never enlarged
        // past its natural size.
        preview.Children.Add(new Border
        {
            Background = MakeGrad("#1B2330", "#0D1015"), BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(14), MinHeight = 220, ClipToBounds = true,
            Child = new Viewbox { Child = _preview, StretchDirection = StretchDirection.DownOnly,
                                  HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }
        });
        _previewPanel = new Border { Child = preview };
        Grid.SetRow(_previewPanel, 1); Grid.SetColumn(_previewPanel, 2);
        root.Children.Add(_previewPanel);

        // ── Кнопки окна ──
        var caption = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
        // The caption buttons are drawn by the window itself because WindowStyle.None removes the
        // system ones.
        caption.Children.Add(CaptionButton("minimize", L.T("Свернуть"), () => WindowState = WindowState.Minimized));
        // Toggles between maximized and normal. The icon and tooltip follow in the StateChanged
        // handler, not here.
        caption.Children.Add(_maxButton = CaptionButton("maximize", L.T("Развернуть"),
            () => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized));
        // The close flag gives this button its own hover colour. Closing raises Closed, which
        // cancels _login.
        caption.Children.Add(CaptionButton("close", L.T("Закрыть окно"), Close, true));
        // Spans the page and preview columns in the header row, right-aligned at the top, so the
        // buttons sit in the top-right corner.
        Grid.SetColumn(caption, 1); Grid.SetColumnSpan(caption, 2);
        root.Children.Add(caption);

        // With WindowStyle.None there is no system border, so this 1 px line outlines the window.
        var frame = new Border { Child = root, BorderBrush = Theme.Line, BorderThickness = new Thickness(1) };
        Content = frame;
        // Runs for every change of WindowState, including maximizing by double-clicking the
        // caption, not just for the button.
        StateChanged += (_, _) =>
        {
            bool max = WindowState == WindowState.Maximized;
            _maxButton.Child = NavIcons.Create(max ? "restore" : "maximize", Theme.Sub.Color, 14);
            _maxButton.ToolTip = L.T(max ? "Восстановить" : "Развернуть");
            // Развёрнутое окно без рамки выходит за экран на толщину рамки — отступаем.
            frame.Padding = max ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        };

        // Пока окно активно, горячие клавиши приложения отпущены: сочетания приходят в поля окна.
        Activated += (_, _) => { _app.SuspendHotkeys(true); RefreshHotkeyInfo(); };
        // Releases the suspension so hotkeys work again in the game once another window takes
        // focus.
        Deactivated += (_, _) => _app.SuspendHotkeys(false);
        // Also releases hotkeys on close, because a closing active window may not receive
        // Deactivated first. Any pending login wait is cancelled.
        Closed += (_, _) => { _app.SuspendHotkeys(false); _login?.Cancel(); };

        // Fills _page, the header and the menu state for the initial key.
        ShowPage(_current);
    }

    /// <summary>
    /// Non-clickable group caption in the menu, upper-cased with the invariant culture so it does
    /// not depend on the system locale.
    /// </summary>
    private static TextBlock NavGroup(string text) => new()
    {
        Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Theme.Sub,
        Margin = new Thickness(12, 10, 0, 6)
    };

    /// <summary>
    /// The button is a Border, not a Button, and reacts only to the mouse through
    /// MouseLeftButtonUp.
    /// </summary>
    private Border CaptionButton(string icon, string tip, Action click, bool close = false)
    {
        var b = new Border { Width = 46, Height = 36, Background = Brushes.Transparent, ToolTip = tip,
                             Child = NavIcons.Create(icon, Theme.Sub.Color, 14) };
        // The chrome's 72 px CaptionHeight covers this area. Without this flag a click would start
        // a window drag instead of reaching the handlers.
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        b.MouseEnter += (_, _) => b.Background = close ? B("#E5484D") : Theme.Hover;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    // ---- общие элементы страниц ----

    /// <summary>Кнопка действия на странице: основная (акцентная), обычная или опасная.</summary>
    private Button ActionButton(string text, bool primary, Action click, bool danger = false)
    {
        // ActionButton is AboutButton plus an 8 px left margin. Rows of these buttons sit in
        // panels with a −8 left margin, so the first button lines up with the card edge.
        var b = AboutButton(text, primary, click, danger);
        b.Margin = new Thickness(8, 3, 0, 3);
        return b;
    }

    /// <summary>Тёмный выпадающий список. <paramref name="selected"/> вне списка — показывается <paramref name="fallback"/>;
    /// <paramref name="itemFont"/> задаёт шрифт пункта (список шрифтов показан их начертанием).</summary>
    private FrameworkElement Dropdown(string[] items, int selected, string fallback, Action<int> picked, Func<int, FontFamily>? itemFont = null)
    {
        // An out-of-range selected value, such as −1 or a stale index, shows fallback and leaves
        // no item highlighted in the list.
        bool known = selected >= 0 && selected < items.Length;
        var text = new TextBlock { Text = known ? items[selected] : fallback, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
                                   TextTrimming = TextTrimming.CharacterEllipsis };
        // The header text uses the chosen item's font only when the index is valid. Otherwise
        // fallback keeps the default font.
        if (known && itemFont != null) text.FontFamily = itemFont(selected);
        var chevron = new TextBlock { Text = "\uE70D", FontFamily = IconFont, FontSize = 10, Foreground = Theme.Sub,
                                      VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        DockPanel.SetDock(chevron, Dock.Right);
        var head = new DockPanel();
        head.Children.Add(chevron);
        head.Children.Add(text);
        var box = new Border { Child = head, MinWidth = 220, Height = 34, Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(8),
                               Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), Cursor = Cursors.Hand };

        var list = new StackPanel();
        // StaysOpen = false closes the popup on any click outside it. AllowsTransparency lets the
        // rounded corners show.
        var popup = new Popup
        {
            PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(4), Margin = new Thickness(0, 4, 0, 0), Resources = { [typeof(ScrollBar)] = ScrollBarStyle },
                Child = new ScrollViewer { Content = list, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            }
        };
        for (int i = 0; i < items.Length; i++)
        {
            // A per-iteration copy, so each item's handlers capture their own index and not the
            // final value of i.
            int index = i;
            var label = new TextBlock { Text = items[i], FontSize = 13, Foreground = index == selected ? Theme.Text : Theme.Sub };
            if (itemFont != null) label.FontFamily = itemFont(i);
            var item = new Border { Child = label, Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                                    Background = index == selected ? Theme.AccentSoft : Brushes.Transparent };
            // The selected item keeps its accent background. Hovering only tints the other items.
            item.MouseEnter += (_, _) => { if (index != selected) item.Background = Theme.Hover; };
            item.MouseLeave += (_, _) => { if (index != selected) item.Background = Brushes.Transparent; };
            // The popup closes first. Picking the already selected item calls nothing, so picked
            // runs only on a real change.
            item.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; if (index != selected) picked(index); };
            list.Children.Add(item);
        }
        // MinWidth matches the list to the box. The popup border takes 4+4 padding and 1+1 border,
        // 10 in total, so a 220 px box gives a 210 px list.
        box.MouseLeftButtonUp += (_, _) => { list.MinWidth = box.ActualWidth - 10; popup.IsOpen = true; };
        return box;
    }

    /// <summary>Поле сочетания клавиш: щелчок — ждём сочетание, Esc — отмена, Backspace — отключить клавишу.</summary>
    private Grid RowHotkey(string label, Func<string> get, Action<string> set)
    {
        // An empty or null value is displayed as "not set".
        static string Shown(string k) => string.IsNullOrEmpty(k) ? L.T("не задано") : k;
        var text = new TextBlock { Text = Shown(get()), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var box = new Border { Child = text, Width = 200, Height = 34, CornerRadius = new CornerRadius(8), Focusable = true, Cursor = Cursors.Hand,
                               Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1) };
        // Local to this field. It is true from the click until Done, and every handler checks it.
        bool capturing = false;
        // null means cancel and keeps the stored value. An empty string clears the hotkey. Any
        // other text is a new combination.
        void Done(string? value)
        {
            capturing = false;
            box.BorderBrush = Theme.Line;
            // An unchanged value skips saving and re-registration, so pressing the current
            // combination again costs nothing.
            if (value != null && value != get())
            {
                set(value);
                Changed();
                // Пробная регистрация: App.HotkeyErrors скажет, не занято ли сочетание, — и снова отпускаем клавиши.
                _app.SuspendHotkeys(false);
                _app.SuspendHotkeys(true);
                RefreshHotkeyInfo();
            }
            // Always restores the display from the stored value, which also replaces the "press a
            // combination" prompt.
            text.Text = Shown(get());
        }
        box.MouseLeftButtonUp += (_, _) =>
        {
            capturing = true;
            box.BorderBrush = Theme.Accent;
            text.Text = L.T("Нажмите сочетание…");
            Keyboard.Focus(box);
        };
        // Clicking elsewhere or tabbing away while waiting cancels without a change.
        box.LostKeyboardFocus += (_, _) => { if (capturing) Done(null); };
        box.PreviewKeyDown += (_, e) =>
        {
            if (!capturing) return;
            // While capturing, every key is swallowed, including Tab and Enter, so no key leaves
            // the field until Done.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) Done(null);
            else if (key == Key.Back) Done("");
            else if (HotkeyText(key) is { } combo) Done(combo);
        };
        return Row(label, box);
    }

    /// <summary>Сочетание в виде Hotkey (<c>Ctrl+Shift+O</c>, <c>Alt+F10</c>, <c>F12</c>); null — ещё не сочетание.</summary>
    private static string? HotkeyText(Key key)
    {
        // A bare modifier is not a combination yet. Returning null keeps capture waiting for the
        // main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return null;
        var m = Keyboard.Modifiers;
        // A key needs Ctrl, Shift or Alt unless it is F1–F24, and Win alone is not enough. "A"
        // alone gives null and keeps waiting, while "F12" alone passes.
        if ((m & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == 0 && !(key >= Key.F1 && key <= Key.F24)) return null;
        // Modifiers are written in the fixed order Ctrl, Alt, Shift, Win. Top-row digits become
        // "5", not Key.D5's name "D5".
        string text = (m.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (m.HasFlag(ModifierKeys.Alt) ? "Alt+" : "")
                    + (m.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (m.HasFlag(ModifierKeys.Windows) ? "Win+" : "")
                    + (key >= Key.D0 && key <= Key.D9 ? ((int)(key - Key.D0)).ToString() : key.ToString());
        // The final check is Hotkey.TryParse. Text it rejects returns null, so capture continues.
        return Hotkey.TryParse(text, out _, out _) ? text : null;
    }

    /// <summary>Ошибки регистрации горячих клавиш под карточкой «Горячие клавиши».</summary>
    private void RefreshHotkeyInfo()
    {
        // The field is null when the page has no hotkeys card. Activated calls this on every page.
        if (_hkErrors == null) return;
        _hkErrors.Text = _app.HotkeyErrors;
        _hkErrors.Visibility = string.IsNullOrEmpty(_app.HotkeyErrors) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only 100, 500 and 1000 have their own indexes. Any other value, for example 250, maps to
    /// index 1.
    /// </summary>
    private static int IntervalIndex(int ms) => ms switch { 100 => 0, 500 => 2, 1000 => 3, _ => 1 };

    private static void OpenUrl(string url) => Account.Open(url);

    private static void OpenFolder(string path)
    {
        // The folder is created first so opening it does not fail when it is missing. A creation
        // error is only logged, and the open is still attempted.
        try { Directory.CreateDirectory(path); }
        catch (Exception ex) { App.Log(ex); }
        OpenUrl(path);
    }

    /// <summary>Ключ для показа: видны только «ACM-» и последние 4 знака.</summary>
    private static string MaskKey(string key)
    {
        var k = License.Pretty(key);
        // Keeps the first 4 and last 4 characters and every dash, and replaces the rest with '•'.
        // "ABCD-EFGH-IJKL" becomes "ABCD-••••-IJKL".
        return string.Concat(k.Select((c, i) => i < 4 || i >= k.Length - 4 || c == '-' ? c : '•'));
    }

    private static LinearGradientBrush MakeGrad(string from, string to)
    {
        // A diagonal gradient from the top-left to the bottom-right corner. Freeze makes the brush
        // immutable, so it can be shared.
        var g = new LinearGradientBrush(B(from).Color, B(to).Color, new Point(0, 0), new Point(1, 1));
        g.Freeze();
        return g;
    }

    /// <summary>Шаблон тёмной кнопки-плашки (раскрывашка, аватар) со скруглением <paramref name="radius"/>.</summary>
    private static ControlTemplate CreateAboutControlTemplate(double radius)
    {
        // The name "Frame" is the target that AddTrigger's setters refer to.
        var frame = new FrameworkElementFactory(typeof(Border), "Frame");
        frame.SetValue(Border.BackgroundProperty, Theme.Field);
        frame.SetValue(Border.BorderBrushProperty, Theme.Line);
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The button's HorizontalContentAlignment decides the content position. Vertical centering
        // is fixed.
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        frame.AppendChild(content);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
        // Hover changes the fill, and keyboard focus paints the border with the accent colour.
        AddTrigger(template, UIElement.IsMouseOverProperty, Border.BackgroundProperty, Theme.Hover, "Frame");
        AddTrigger(template, UIElement.IsKeyboardFocusedProperty, Border.BorderBrushProperty, Theme.Accent, "Frame");
        return template;
    }

    /// <summary>Шаблон кнопок-плашек: фон и рамка — от самой кнопки, подсветка при наведении.</summary>
    private static ControlTemplate CreatePanelButtonTemplate()
    {
        var frame = new FrameworkElementFactory(typeof(Border), "Frame");
        // Fill and border come from the button through template bindings, so each button supplies
        // its own colours.
        frame.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        frame.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        var grid = new FrameworkElementFactory(typeof(Grid));
        // A translucent overlay with opacity 0 over the fill. The hover trigger raises it to 1,
        // lightening any background colour the same way.
        var glow = new FrameworkElementFactory(typeof(Border), "Glow");
        glow.SetValue(Border.BackgroundProperty, B("#14FFFFFF"));
        glow.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        glow.SetValue(UIElement.OpacityProperty, 0.0);
        grid.AppendChild(glow);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        // The button's Padding becomes the content's margin inside the frame.
        content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        grid.AppendChild(content);
        frame.AppendChild(grid);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = frame };
        AddTrigger(template, UIElement.IsMouseOverProperty, UIElement.OpacityProperty, 1.0, "Glow");
        AddTrigger(template, UIElement.IsKeyboardFocusedProperty, Border.BorderBrushProperty, Theme.Accent, "Frame");
        // whenValue false: a disabled button, for example during BusySet(true), is drawn at half
        // opacity.
        AddTrigger(template, UIElement.IsEnabledProperty, UIElement.OpacityProperty, 0.5, "Frame", false);
        return template;
    }

    /// <summary>
    /// Adds one property trigger to the template. When `when` equals whenValue, `set` takes value
    /// on the named template part.
    /// </summary>
    private static void AddTrigger(ControlTemplate template, DependencyProperty when, DependencyProperty set, object value, string target, bool whenValue = true)
    {
        var trigger = new Trigger { Property = when, Value = whenValue };
        trigger.Setters.Add(new Setter(set, value, target));
        template.Triggers.Add(trigger);
    }
}
