/*
 * Builds the settings window's "About" page from WPF elements created in code. PageAbout sets the
 * page title, then stacks a hero banner above a two-column grid of cards and appends the result to
 * _page. AboutCard adds each framed card to its column as soon as it is called, so the card order
 * on screen follows the call order. Helpers such as AboutButton, AboutBadge and AboutText keep the
 * styling the same across cards. Button handlers call into _app, Account and the settings object
 * S, and their results update the shown text and controls in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcMonitor.Monitoring;
using AcMonitor.Settings;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Application = System.Windows.Application;
namespace AcMonitor.UI;

public sealed partial class SettingsWindow : Window
{
    private CancellationTokenSource? _login;
    /// <summary>
    /// Application object behind the update actions (message, available update, check, install) and
    /// the manual problem report used on this page.
    /// </summary>
    private readonly App _app;
    private Border? _pageHeader;
    private Border? _contentPanel;
    private Border? _previewPanel;
    private TextBlock? _hkHint;
    private TextBlock? _hkErrors;
    private int _tickHint;
    private TextBlock? _liveChip;
    private TextBlock? _liveStatus;
    private Func<string>? _liveChipText;
    private Func<string>? _liveStatusText;
    private Border? _badge;
    private TextBlock? _badgeText;
    private List<SessionRecord>? _hist;
    private SessionRecord? _histSel;
    private SessionRecord? _histCmp;
    private int _histHidden;
    private bool _histPro;
    private string? _histPreferredPath;

    /// <summary>
    /// Fills the page from scratch each time it runs. Every helper below adds its own children, so
    /// running it twice on the same _page would add a second copy of everything.
    /// </summary>
    private void PageAbout()
    {
        SetPageTitle(L.T("О приложении"), L.T("Обновления, аккаунт и поддержка"));

        var root = new StackPanel { MaxWidth = 1120 };
        root.Children.Add(AboutHero());

        // Three columns: left cards at 1.45 star, a fixed 16px gap, right cards at 1 star. On
        // 1000px of free width that gives about 577px and 407px.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.45, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

        var leftColumn = new StackPanel();
        var rightColumn = new StackPanel();
        grid.Children.Add(leftColumn);
        // The left column stays in column 0 by default. The gap column is left empty.
        Grid.SetColumn(rightColumn, 2);
        grid.Children.Add(rightColumn);
        root.Children.Add(grid);

        // The account card is shown only when Account.Configured is true. Its title changes with
        // Account.SignedIn at the moment the page is built.
        if (Account.Configured)
            AccountBlock(AboutCard(leftColumn,
                L.T(Account.SignedIn ? "Аккаунт AcMonitor" : "Аккаунт"),
                "account", "#FF9A45"));
        AboutLicense(AboutCard(leftColumn, L.T("Лицензия Pro"), "key", "#EDBA66"));

        AboutUpdates(AboutCard(rightColumn, L.T("Обновления"), "refresh", "#73B4FF"));
        AboutSupport(AboutCard(rightColumn, L.T("Поддержка"), "support", "#9FA6FF"));
        AboutDiagnostics(AboutCard(rightColumn, L.T("Файлы и диагностика"), "folder", "#79D6B0"));
        AboutPrivacy(AboutCard(rightColumn, L.T("Конфиденциальность"), "shield", "#79C9DE"));

        _page.Children.Add(root);
    }

    /// <summary>
    /// Top banner. The grid has two columns (an Auto column for the icon, a star column for the
    /// text) and two rows, with the link bar in row 1 spanning both columns.
    /// </summary>
    private Border AboutHero()
    {
        var g = new Grid();
        g.RowDefinitions.Add(new RowDefinition());
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Loads the application icon as a resource from the AcMonitor assembly through a WPF pack
        // URI.
        var icon = new Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(
                new Uri("pack://application:,,,/AcMonitor;component/Assets/AcMonitor.png")),
            Width = 68, Height = 68, Margin = new Thickness(0, 2, 18, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        // HighQuality scaling smooths the bitmap when it is scaled to the fixed 68×68 size.
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        g.Children.Add(icon);

        var body = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        body.Children.Add(new TextBlock
        {
            Text = "AcMonitor",
            Foreground = Brushes.White,
            FontSize = 28,
            FontWeight = FontWeights.Bold
        });
        body.Children.Add(AboutText(
            L.T("FPS, температуры и загрузка ПК поверх игры."),
            new Thickness(0, 4, 0, 9)));

        var planPanel = new WrapPanel();
        planPanel.Children.Add(AboutText(L.T("Подписка: "), new Thickness(0, 3, 5, 0)));
        // The plan badge is green on a translucent green fill for Pro, and uses the theme's muted
        // text and field colours for Free.
        string plan = Edition.IsPro ? "PRO" : "FREE";
        planPanel.Children.Add(AboutBadge(
            plan,
            Edition.IsPro ? B("#55E5A0") : Theme.Sub,
            Edition.IsPro ? B("#173DDC84") : Theme.FieldOn));
        body.Children.Add(planPanel);
        Grid.SetColumn(body, 1);
        g.Children.Add(body);

        // The version badge is added first and docked right. With LastChildFill, the link
        // WrapPanel added after it takes the remaining width. Reversing the order would make the
        // badge fill the space instead.
        var main = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 12, 0, 0) };
        var version = AboutBadge("v" + Edition.Version, Theme.Sub, Theme.FieldOn);
        version.VerticalAlignment = VerticalAlignment.Bottom;
        DockPanel.SetDock(version, Dock.Right);
        main.Children.Add(version);
        var links = new WrapPanel();
        links.Children.Add(AboutButton(L.T("Что нового"), true,
            () => WhatsNew.Show(this, Edition.Version), icon: "about"));
        links.Children.Add(AboutButton(L.T("Сайт"), false, () => Account.OpenSite(""), icon: "web"));
        main.Children.Add(links);
        Grid.SetRow(main, 1);
        Grid.SetColumnSpan(main, 2);
        g.Children.Add(main);

        return new Border
        {
            Background = AboutHeroBackground,
            BorderBrush = B("#56FF7A1A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(22, 16, 14, 12),
            Margin = new Thickness(0, 0, 0, 16),
            Child = g
        };
    }

    /// <summary>
    /// Builds a card with a tinted icon and a title header, attaches its framed Border to parent
    /// right away, and returns the inner StackPanel. Callers then add content below the header.
    /// </summary>
    private StackPanel AboutCard(Panel parent, string title, string icon, string accent)
    {
        var card = new StackPanel();
        var header = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The accent hex is reused at alpha 32 for the icon tile fill and at alpha 50 for its
        // outline, out of 255. For example, "#FF9A45" gives a fill of ARGB(32, 255, 154, 69).
        var color = B(accent).Color;
        header.Children.Add(new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(32, color.R, color.G, color.B)),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, color.R, color.G, color.B)),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0),
            Child = NavIcons.Create(icon, color, 19)
        });
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 15.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Theme.Text,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        header.Children.Add(titleText);
        card.Children.Add(header);

        parent.Children.Add(new Border
        {
            Background = Theme.Card,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 14, 16, 10),
            Margin = new Thickness(0, 0, 0, 14),
            Child = card
        });
        return card;
    }

    /// <summary>
    /// Small pill-shaped label. Its margin is on the right and bottom so badges line up inside a
    /// WrapPanel.
    /// </summary>
    private static Border AboutBadge(string text, Brush foreground, Brush background)
    {
        return new Border
        {
            CornerRadius = new CornerRadius(6),
            Background = background,
            Margin = new Thickness(0, 0, 6, 4),
            Padding = new Thickness(8, 4, 8, 4),
            Child = new TextBlock
            {
                Text = text,
                Foreground = foreground,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold
            }
        };
    }

    /// <summary>
    /// Variant of the badge with a leading glyph from IconFont and its own outline brush. The glyph
    /// and the text share the colour brush.
    /// </summary>
    private static Border AboutAccountTag(string text, string icon, Brush color, Brush fill, Brush border)
    {
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = IconFont, FontSize = 12, Foreground = color,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
        });
        content.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = color, VerticalAlignment = VerticalAlignment.Center
        });
        return new Border
        {
            Background = fill, BorderBrush = border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 4), Child = content
        };
    }

    /// <summary>
    /// Creates a themed button. primary takes priority over danger, so a button passed both flags
    /// gets the primary look.
    /// </summary>
    private Button AboutButton(string label, bool primary, Action action, bool danger = false, string? icon = null)
    {
        // Primary buttons use the dark background colour for text on the primary fill. Danger
        // buttons use a red text colour. All others use the normal text colour.
        var foreground = primary ? Theme.Bg : danger ? B("#FF828A") : Theme.Text;
        var text = new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Without an icon, Content is the TextBlock itself. The update card depends on this when
        // it casts install.Content back to TextBlock.
        UIElement content = text;
        if (icon is not null)
        {
            var panel = new DockPanel();
            var visual = new Border
            {
                Child = NavIcons.Create(icon, primary ? foreground.Color : Theme.Key.Color, 15),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            panel.Children.Add(visual);
            panel.Children.Add(text);
            content = panel;
        }
        var button = new Button
        {
            Content = content,
            Template = PanelButtonTemplate,
            Background = primary ? PrimaryBg : (danger ? B("#23D54D5B") : Theme.FieldOn),
            BorderBrush = primary ? B("#CCFFAA62") : (danger ? B("#60D54D5B") : B("#323B49")),
            Cursor = System.Windows.Input.Cursors.Hand,
            MinHeight = 34,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 6, 10, 6)
        };
        // The handler ignores the sender and event arguments and calls only the supplied action.
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Shared style for secondary paragraphs: muted colour, wrapping, fixed 17px line height.
    /// </summary>
    private static TextBlock AboutText(string text, Thickness margin) => new()
    {
        Text = text, Foreground = Theme.Sub, FontSize = 12.5, LineHeight = 17,
        TextWrapping = TextWrapping.Wrap, Margin = margin
    };

    /// <summary>
    /// Update card: installed version, a status box, install and check buttons, and the
    /// startup-check toggle.
    /// </summary>
    private void AboutUpdates(StackPanel card)
    {
        var version = AboutBadge(L.T("Установлена версия ") + Edition.Version,
            Theme.Text, Theme.FieldOn);
        version.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.Children.Add(version);
        var status = AboutText(_app.UpdateMessage, new Thickness());
        // The status starts in the accent colour only when _app already knows of an available
        // update.
        status.Foreground = _app.AvailableUpdate is not null ? Theme.Key : Theme.Sub;
        card.Children.Add(new Border
        {
            Background = Theme.Field,
            BorderBrush = Theme.Line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 9),
            Child = status
        });
        var actions = new WrapPanel();
        var currentUpdate = _app.AvailableUpdate;
        // When no update is known, currentUpdate?.Latest is null and the label is just the prefix.
        // The button is hidden in that case.
        var install = AboutButton(L.T("Обновить до ") + currentUpdate?.Latest, true, _app.DoUpdate);
        install.Visibility = currentUpdate is not null ? Visibility.Visible : Visibility.Collapsed;
        // check is declared before it is assigned so the lambda can refer to the button it belongs
        // to.
        Button? check = null;
        check = AboutButton(L.T("Проверить обновления"), false, async () =>
        {
            // Both buttons are disabled while a check runs, so a second check or an install cannot
            // start mid-check. The finally block enables them again even if the check throws.
            check!.IsEnabled = install.IsEnabled = false;
            status.Foreground = Theme.Sub;
            status.Text = L.T("Проверяю…");
            try
            {
                var result = await _app.CheckForUpdatesAsync();
                status.Text = result.Message;
                // Red means the check failed, the accent colour means an update exists, and the
                // muted colour means up to date.
                status.Foreground = !result.Ok ? B("#FF6B6B") : result.HasUpdate ? Theme.Key : Theme.Sub;
                install.Visibility = result.HasUpdate ? Visibility.Visible : Visibility.Collapsed;
                if (result.HasUpdate)
                    ((TextBlock)install.Content).Text = L.T("Обновить до ") + result.Latest;
            }
            finally { check!.IsEnabled = install.IsEnabled = true; }
        }, icon: "refresh");
        actions.Children.Add(install);
        actions.Children.Add(check);
        card.Children.Add(actions);
        // The toggle reads and writes S.General.CheckUpdates through the getter and setter
        // delegates.
        card.Children.Add(RowToggle(L.T("Проверять обновления при запуске"),
            () => S.General.CheckUpdates, v => S.General.CheckUpdates = v));
    }

    /// <summary>
    /// Support card: one primary button opens the site's support section, and two buttons open
    /// external chat links through OpenUrl.
    /// </summary>
    private void AboutSupport(StackPanel card)
    {
        var channels = new WrapPanel();
        channels.Children.Add(AboutButton(L.T("Поддержка на сайте"), true,
            () => Account.OpenSite("support"), icon: "web"));
        const string discordUrl = "https://discord.com/users/000000000000000000";
        channels.Children.Add(AboutButton("Discord", false, () => OpenUrl(discordUrl)));
        const string telegramUrl = "https://t.me/ExampleSupportBot";
        channels.Children.Add(AboutButton("Telegram", false, () => OpenUrl(telegramUrl), icon: "send"));
        card.Children.Add(channels);
    }

    /// <summary>
    /// Diagnostics card: folder shortcuts, a manual report button, and a collapsible block of
    /// technical details.
    /// </summary>
    private void AboutDiagnostics(StackPanel card)
    {
        var folders = new WrapPanel();
        folders.Children.Add(AboutButton(L.T("Открыть папку настроек"), false,
            () => OpenFolder(SettingsStore.Folder), icon: "folder"));
        folders.Children.Add(AboutButton(L.T("Открыть папку отчётов"), false,
            () => OpenFolder(SessionTracker.Folder), icon: "folder"));
        folders.Children.Add(AboutButton(L.T("Сообщить о проблеме"), false,
            () => _app.SendReport(CrashReport.Manual()), icon: "support"));
        card.Children.Add(folders);
        card.Children.Add(AboutText(
            L.T("Скопирует сведения о программе и последние ошибки и откроет Discord автора — вставьте их в сообщение (Ctrl+V). Личных данных там нет."),
            new Thickness(0, 4, 0, 4)));

        // The details start collapsed and are shown only through the toggle button below.
        var details = new StackPanel { Margin = new Thickness(0, 7, 0, 0), Visibility = Visibility.Collapsed };
        details.Children.Add(AboutDetailBlock(L.T("Файл настроек"), SettingsStore.FilePath, "\uE8A5"));
        details.Children.Add(AboutDetailBlock(L.T("Отчёты сессий"), SessionTracker.Folder, "\uE8B7"));
        // FrameworkDescription reports the .NET runtime the process is running on.
        details.Children.Add(AboutDetailBlock(L.T("Среда выполнения"),
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription, "\uE7F4"));

        string detailsTitle = L.T("Технические сведения");
        var toggleContent = new DockPanel { Margin = new Thickness(7, 4, 7, 4) };
        var chevron = new TextBlock
        {
            Text = "\uE70D",
            FontFamily = IconFont,
            Foreground = Theme.Key,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0)
        };
        // The chevron is docked right and added first, so the title text fills the rest of the
        // row.
        DockPanel.SetDock(chevron, Dock.Right);
        toggleContent.Children.Add(chevron);
        toggleContent.Children.Add(new TextBlock
        {
            Text = detailsTitle,
            Foreground = Theme.Text,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        var toggle = new Button
        {
            Content = toggleContent,
            Template = AboutControlTemplate,
            Cursor = System.Windows.Input.Cursors.Hand,
            MinHeight = 32,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 6, 0, 3)
        };
        // The button content is a panel, so an explicit automation name gives screen readers a
        // label for it.
        System.Windows.Automation.AutomationProperties.SetName(toggle, detailsTitle);
        toggle.Click += (_, _) =>
        {
            // The handler reads the current visibility instead of keeping a flag, then flips the
            // panel and swaps the chevron between two glyphs.
            bool open = details.Visibility == Visibility.Collapsed;
            details.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = open ? "\uE70E" : "\uE70D";
        };
        card.Children.Add(toggle);
        card.Children.Add(details);
    }

    /// <summary>
    /// Titled detail row. The value goes in a read-only TextBox so the user can select and copy it,
    /// in a monospaced font.
    /// </summary>
    private static Border AboutDetailBlock(string title, string value, string icon)
    {
        var content = new StackPanel();
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
        header.Children.Add(new TextBlock
        {
            Text = icon, FontFamily = IconFont, FontSize = 12, Foreground = Theme.Key,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 7, 0)
        });
        header.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12,
            FontWeight = FontWeights.SemiBold, Foreground = Theme.Text,
            VerticalAlignment = VerticalAlignment.Center
        });
        content.Children.Add(header);
        var valueBox = new TextBox
        {
            Text = value, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            Template = AboutValueTemplate,
            Foreground = Theme.Sub, FontFamily = new FontFamily("Consolas"), FontSize = 11.5
        };
        System.Windows.Automation.AutomationProperties.SetName(valueBox, title);
        content.Children.Add(valueBox);
        return new Border
        {
            Background = Theme.Field, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 0, 0, 5), Child = content
        };
    }

    /// <summary>
    /// Minimal TextBox template with no border or chrome. The surrounding Border in
    /// AboutDetailBlock provides the frame.
    /// </summary>
    private static ControlTemplate CreateAboutValueTemplate()
    {
        // WPF's TextBox puts its text into a template part named PART_ContentHost, so this exact
        // name is what makes the text appear.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" };
        // Making the inner ScrollViewer unfocusable keeps keyboard focus on the TextBox itself
        // rather than on an extra tab stop.
        scroll.SetValue(UIElement.FocusableProperty, false);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = scroll };
    }

    /// <summary>
    /// Privacy card: the statistics opt-in toggle bound to S.General.SendStats, a paragraph
    /// describing what is sent, and a link to the privacy policy.
    /// </summary>
    private void AboutPrivacy(StackPanel card)
    {
        card.Children.Add(RowToggle(L.T("Анонимная статистика"),
            () => S.General.SendStats, v => S.General.SendStats = v));
        card.Children.Add(AboutText(L.T("Раз в сутки: версия программы, модель видеокарты и процессора, язык и версия Windows. Без имени компьютера и аккаунта — помогает понять, на каком железе работает AcMonitor."),
            new Thickness(0, 2, 0, 5)));
        var privacy = AboutButton(L.T("Политика конфиденциальности"), false,
            () => Account.OpenSite("privacy"), icon: "shield");
        // Left alignment keeps the button at its natural width instead of stretching across the
        // card.
        privacy.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        card.Children.Add(privacy);
    }
}
