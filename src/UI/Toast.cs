/*
 * Shows a transparent, topmost popup card in the bottom-right of the work area, built entirely in
 * code. Show builds the window and calls Display, which places it above every toast still in the
 * shared Open list and animates it in. Dismiss can be reached from the close glyph, the action
 * button, a card click or the timer. It fades the window out and only then removes it from Open
 * and closes it. Until that fade ends, a toast keeps its place in the stack.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace AcMonitor.UI;

/// <summary>
/// Sağ-alt bildirim balonu. Başlık + metin + ✕ BUTONU var (tıklayınca
/// geçerli bildirimi gizler) + isteğe bağlı aksiyon butonu; karta tıklamak
/// da aksiyonu çalıştırır. Eşzamanlı bildirimler dikey olarak yukarı doğru
/// istifleniyor (her biri kendi pencere/animasyon/zamanlayıcısıyla) ve
/// kayma + solma giriş/çıkış animasyonları var. Pencere saydam; yalnızca
/// kendi (yuvarlak köşeli + gölgeli) kartı görünür.
/// </summary>
public sealed class Toast : Window
{
    /// <summary>
    /// Holds every toast that is shown and not yet fully faded out; Display reads their resting
    /// tops to stack a new toast above them.
    /// </summary>
    private static readonly List<Toast> Open = new();
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set by the first Dismiss call so that later triggers, such as a timer tick or a second click
    /// during the fade, do not start another fade.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Final resting Top, not the animated one, so stacking is correct even while an earlier toast
    /// is still sliding in.
    /// </summary>
    private double _topTarget;

    public static void Show(string title, string text, int kind, string? action, Action? onAction, int seconds = 10)
    {
        // Any failure while building or showing the toast is swallowed, so nothing appears and the
        // caller is not told.
        try { new Toast(title, text, kind, action, onAction, seconds).Display(); } catch { }
    }

    private Toast(string title, string text, int kind, string? action, Action? onAction, int seconds)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Not activating keeps keyboard focus in whatever window the user is working in.
        ShowActivated = false;
        Topmost = true;
        // Width is fixed at 380 and height follows the wrapped text; Display must force a layout
        // pass before it can read that height.
        SizeToContent = SizeToContent.Height;
        Width = 380;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");

        // Kind 1 uses the theme accent, 2 uses green, and any other value uses blue; the same
        // brush colours the side bar and the action button.
        var accent = kind switch { 1 => Theme.Accent, 2 => Theme.B("#3DDC84"), _ => Theme.B("#4EA3FF") };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // If the logo cannot be loaded it is skipped, and the Auto column collapses so the text
        // takes its place.
        try
        {
            var logo = new System.Windows.Controls.Image
            {
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/AcMonitor.png")),
                Width = 36, Height = 36,
                Margin = new Thickness(0, 2, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(logo, System.Windows.Media.BitmapScalingMode.HighQuality);
            grid.Children.Add(logo);
        }
        catch { }

        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), LineHeight = 18 });

        if (action != null)
        {
            var btn = new Border
            {
                Height = 30, Padding = new Thickness(14, 0, 14, 0), CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 10, 0, 0), Background = accent, Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            btn.Child = new TextBlock { Text = action, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            btn.MouseEnter += (_, _) => btn.Opacity = .88;
            btn.MouseLeave += (_, _) => btn.Opacity = 1;
            btn.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // Marking the event handled keeps the window-level handler below from dismissing and
            // running the action a second time.
            btn.MouseLeftButtonUp += (_, e) => { e.Handled = true; Dismiss(); onAction?.Invoke(); };
            stack.Children.Add(btn);
        }
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // ✕ KAPAT BUTONU
        var close = new Border
        {
            Width = 26, Height = 24, CornerRadius = new CornerRadius(6), Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8, -2, -4, 0)
        };
        close.Child = new TextBlock { Text = "✕", FontSize = 11, Foreground = Theme.Sub, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        close.MouseEnter += (_, _) => close.Background = Theme.Hover;
        close.MouseLeave += (_, _) => close.Background = Brushes.Transparent;
        close.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Closes without running the action, because the handled flag stops the card click
        // handler.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Dismiss(); };
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        // Sol renkli aksan çubuğu
        var rootGrid = new Grid();
        rootGrid.Children.Add(new Border { Width = 4, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2), Background = accent, Margin = new Thickness(0, 14, 0, 14) });
        rootGrid.Children.Add(new Border { Padding = new Thickness(16, 14, 14, 14), Child = grid });

        // The 14-pixel margin inside the transparent window leaves room for the drop shadow, and
        // it is also part of the gap between stacked toasts.
        var card = new Border
        {
            Background = Theme.B("#191D24"), BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Margin = new Thickness(14),
            Child = rootGrid,
            Cursor = onAction != null ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = .65, Color = Colors.Black }
        };
        Content = card;

        // A click anywhere else on the card dismisses it even when there is no action, then runs
        // the action if one was given.
        MouseLeftButtonUp += (_, e) => { if (e.Handled) return; Dismiss(); onAction?.Invoke(); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // A tick while the pointer is over the card does nothing; the timer keeps running and
        // checks again one interval later.
        _timer.Tick += (_, _) => { if (!IsMouseOver) Dismiss(); };
        // Restarting resets the countdown, so the toast stays a full interval after the pointer
        // leaves.
        MouseLeave += (_, _) => { _timer.Stop(); _timer.Start(); };
    }

    private void Display()
    {
        // The window must be shown and laid out before ActualWidth and ActualHeight hold real
        // sizes.
        Show();
        UpdateLayout();
        var wa = SystemParameters.WorkArea;

        // Açık toast'ların en üsttekinin tepesine otur (kart kenar boşlukları
        // aradaki mesafeyi sağlar). Çakışma kalmaz.
        double floorBottom = wa.Bottom;
        // Example: the work area bottom is 1040 and one open toast rests at 900, so the floor is
        // 906 and a toast 150 high settles at 756. Counting both card margins, that leaves a
        // visible gap of 22 between the cards.
        foreach (var t in Open) floorBottom = Math.Min(floorBottom, t._topTarget + 6);

        Left = wa.Right - ActualWidth;
        double topTarget = _topTarget = floorBottom - ActualHeight;
        // The toast starts 30 pixels below its target and fully transparent, then slides up and
        // fades in.
        Top = topTarget + 30;
        Opacity = 0;
        // It is added before animating so that a toast shown right after this one stacks above it.
        Open.Add(this);

        BeginAnimation(TopProperty, new DoubleAnimation(topTarget, TimeSpan.FromMilliseconds(260))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(220)));
        _timer.Start();
    }

    // ✕ butonu ve üzerine tıklama aynı çıkış animasyonunu kullanır.
    private void Dismiss()
    {
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(180));
        // The toast leaves Open only after the fade, so its space stays reserved until it is
        // invisible.
        fade.Completed += (_, _) => { Open.Remove(this); Close(); };
        BeginAnimation(OpacityProperty, fade);
    }
}
