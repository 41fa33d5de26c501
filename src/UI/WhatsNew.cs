/*
 * Builds and shows a borderless card window that lists the changes of one version, without waiting
 * for it to close. Changelog.For supplies the entry, and L.English picks its En or Ru list. When
 * there is no entry, only an info dialog appears. The window closes on its button, Enter or
 * Escape, and can be dragged by the card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AcMonitor.UI;

/// <summary>Окно «Что нового» со списком изменений указанной версии.</summary>
public static class WhatsNew
{
    public static void Show(Window owner, string version)
    {
        var entry = Changelog.For(version);
        if (entry == null)
        {
            Dialog.Info(owner, L.T("Для этой версии пока нет списка изменений."));
            return;
        }
        var features = L.English ? entry.En : entry.Ru;

        // Without an owner, the window shows in the taskbar, stays on top and centers on the
        // screen; with one, it centers on the owner.
        var win = new Window
        {
            Owner = owner,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = owner == null,
            Topmost = owner == null,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI"),
            Title = L.T("Что нового"),
        };

        // Контент ограничен панелью: шапка и кнопка всегда на месте, прокручивается только список.
        const double panelW = 440, pad = 24;
        // The right margin is 10 smaller than the left. The scroll viewer below reaches into those
        // 10 units with a negative margin. The header, the list and the button each keep a right
        // margin of 10, so text lines up while a scrollbar can sit near the edge.
        var panel = new StackPanel { Width = panelW, Margin = new Thickness(pad, 20, pad - 10, 18) };

        // Шапка
        var header = new Grid { Margin = new Thickness(0, 0, 10, 14) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        try
        {
            var ico = new Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AcMonitor.png")),
                Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0)
            };
            RenderOptions.SetBitmapScalingMode(ico, BitmapScalingMode.HighQuality);
            header.Children.Add(ico);
        }
        catch { /* без иконки — не критично */ }
        var titles = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The prefix string ends with a space that separates it from the version.
        titles.Children.Add(new TextBlock { Text = L.T("Что нового в AcMonitor ") + entry.Version, FontSize = 17, FontWeight = System.Windows.FontWeights.Bold, Foreground = Theme.Text });
        titles.Children.Add(new TextBlock { Text = L.T("Программа обновлена — вот что изменилось"), FontSize = 12, Foreground = Theme.Sub, Margin = new Thickness(0, 2, 0, 0) });
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);
        panel.Children.Add(header);

        // Список изменений
        var list = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
        foreach (var f in features)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // A 6×6 border with corner radius 3 draws a round bullet. Its top margin of 7 centers
            // it on the first 19-unit text line, since (19 − 6) / 2 ≈ 7.
            row.Children.Add(new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = Theme.Accent,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new Thickness(2, 7, 0, 0)
            });
            var text = new TextBlock
            {
                Text = f,
                FontSize = 13,
                Foreground = Theme.Text,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19
            };
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            list.Children.Add(row);
        }
        // Horizontal scrolling is disabled so rows wrap at the viewer width. MaxHeight is the
        // work-area height minus 260, clamped to 200..400: a height of 1040 gives 400, 560 gives
        // 300, and 400 gives 200.
        var scroll = new ScrollViewer
        {
            Content = list,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            // Высота подстраивается под экран, чтобы кнопка всегда оставалась видимой.
            MaxHeight = Math.Max(200, Math.Min(400, SystemParameters.WorkArea.Height - 260)),
            Focusable = false,
            PanningMode = PanningMode.VerticalOnly,
            Margin = new Thickness(0, 0, -10, 0)
        };
        panel.Children.Add(scroll);

        // Кнопка «Отлично!»
        var ok = new Border
        {
            Height = 34, MinWidth = 120, Padding = new Thickness(18, 0, 18, 0),
            CornerRadius = new CornerRadius(9),
            Background = Theme.Accent,
            Cursor = Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 10, 0),
            Child = new TextBlock
            {
                Text = L.T("Отлично!"), FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        ok.MouseEnter += (_, _) => ok.Opacity = 0.88;
        ok.MouseLeave += (_, _) => ok.Opacity = 1.0;
        // Marking the press handled stops the card's handler, which skips handled events, so
        // clicking the button never starts a window drag.
        ok.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The border has no Click event, so the window closes when the left button is released
        // over it.
        ok.MouseLeftButtonUp += (_, e) => { e.Handled = true; win.Close(); };
        panel.Children.Add(ok);

        // Оболочка-карточка.
        var card = new Border
        {
            Background = Theme.B("#191D24"),
            BorderBrush = Theme.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Margin = new Thickness(16),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6, Color = System.Windows.Media.Colors.Black }
        };
        // DragMove throws InvalidOperationException when the left button is no longer down, so any
        // failure here is swallowed.
        card.MouseLeftButtonDown += (_, e) => { if (!e.Handled) { try { win.DragMove(); } catch { } } };
        // The card's 16-unit margin leaves transparent space inside the window for the drop shadow
        // to spread into.
        win.Content = card;
        // Enter and Escape both close the window, the same as the button.
        win.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Escape) win.Close(); };
        // Show returns at once because the window is not modal, so the caller learns nothing about
        // how or when it closes.
        win.Show();
    }
}
