/*
 * Dark modal dialogs built in code on each call: Confirm and Info both go through Show, which
 * builds a borderless transparent window holding a rounded card with a caption, the message and
 * one or two buttons, then blocks in ShowDialog. Each button and the Enter and Escape keys close
 * the window by setting DialogResult, and Show returns true only when that result is true. Without
 * an owner the window centres on the screen and stays on top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace AcMonitor.UI;

/// <summary>
/// Модальные окна в тёмной теме вместо системного MessageBox: вопрос с двумя
/// кнопками и сообщение с одной. Владельца может не быть (установщик, запуск).
/// </summary>
public static class Dialog
{
    /// <summary>Вопрос: true — нажата кнопка yes (или Enter). destructive — красная кнопка для удаления и замены.</summary>
    public static bool Confirm(Window? owner, string text, string yes, string no, bool destructive = false) =>
        Show(owner, text, yes, no, destructive);

    /// <summary>
    /// Show gets null for the second button, so only one button is drawn and Escape also gives
    /// true, which is ignored here.
    /// </summary>
    public static void Info(Window? owner, string text) => Show(owner, text, "OK", null, false);

    private static bool Show(Window? owner, string text, string yes, string? no, bool destructive)
    {
        // With no owner the dialog would be easy to lose behind other windows, so it is shown in
        // the taskbar and kept on top.
        var win = new Window
        {
            Title = "AcMonitor",
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            ShowInTaskbar = owner is null,
            Topmost = owner is null,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        if (owner is not null) win.Owner = owner;

        var panel = new StackPanel { Width = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = "AcMonitor", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Theme.Sub,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = text, FontSize = 13.5, Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap, LineHeight = 19
        });

        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        var ok = UpdateWindow.MakeButton(yes, primary: true);
        if (destructive) { ok.Background = Theme.B("#E5484D"); ok.Foreground = Brushes.White; }
        // Setting DialogResult on a window shown with ShowDialog closes it and becomes the return
        // value.
        ok.Click += (_, _) => win.DialogResult = true;
        buttons.Children.Add(ok);
        if (no is not null)
        {
            var cancel = UpdateWindow.MakeButton(no, primary: false);
            cancel.Click += (_, _) => win.DialogResult = false;
            buttons.Children.Add(cancel);
        }
        // Every button, the first included, gets the same minimum width and an 8 px gap on its
        // left.
        foreach (var b in buttons.Children.OfType<Button>()) { b.MinWidth = 96; b.Margin = new Thickness(8, 0, 0, 0); }
        panel.Children.Add(buttons);

        var card = new Border
        {
            Background = Theme.Card, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(22, 18, 22, 18), Margin = new Thickness(16),
            Child = panel,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black }
        };
        // DragMove throws when the left button is no longer down; the empty catch keeps a quick
        // click from ending the dialog with an exception.
        card.MouseLeftButtonDown += (_, e) => { if (!e.Handled) { try { win.DragMove(); } catch { } } };
        win.Content = card;

        // Enter — основная кнопка, Esc — отказ (у сообщения обе просто закрывают)
        win.PreviewKeyDown += (_, e) =>
        {
            // Escape returns true for a one-button message and false for a question.
            if (e.Key == Key.Enter) { e.Handled = true; win.DialogResult = true; }
            else if (e.Key == Key.Escape) { e.Handled = true; win.DialogResult = no is null; }
        };

        // ShowDialog gives a nullable bool; a window closed without a DialogResult counts as
        // false.
        return win.ShowDialog() == true;
    }
}
