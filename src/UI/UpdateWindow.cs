/*
 * Shows a borderless progress dialog for an update and links the user to the update code. That
 * code drives it through Downloading, Installing, Failed and Finish, and reads Cancellation to
 * learn when the user wants to stop. The _busy and _installing flags decide what a close request
 * does. During the download it becomes a cancellation, during installation it is refused, and
 * after Failed or Finish the window really closes. MakeButton builds the rounded button look and
 * is also reachable from other classes in the assembly.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AcMonitor.UI;

/// <summary>
/// A small borderless progress window shown while an update is being downloaded and installed.
/// Progress is reported back to it on the UI thread.
/// </summary>
internal sealed class UpdateWindow : Window
{
    /// <summary>
    /// Owned by this window and disposed in OnClosed, so callers should read Cancellation before
    /// the window closes; reading Token from a disposed source throws.
    /// </summary>
    private readonly CancellationTokenSource _cancel = new();
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    private readonly Button _action;
    private readonly Button _releases;
    /// <summary>
    /// Stays true until Failed or Finish, and while it is true OnClosing refuses to close;
    /// _installing marks the stage where even cancellation is no longer offered.
    /// </summary>
    private bool _busy = true;
    private bool _installing;

    public CancellationToken Cancellation => _cancel.Token;

    public UpdateWindow(string version)
    {
        Title = L.T("Обновление AcMonitor");
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var panel = new StackPanel { Width = 400, Margin = new Thickness(24) };

        // Brand header.
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Background = Brushes.Transparent };
        // DragMove throws unless the left button is down, hence the state check; the header is the
        // drag handle because the window has no title bar.
        header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); };
        // If the packed image cannot be loaded, the error is logged and the header shows only the
        // title text.
        try
        {
            header.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/AcMonitor.png")),
                Width = 28,
                Height = 28,
                Margin = new Thickness(0, 0, 10, 0)
            });
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
        header.Children.Add(new TextBlock
        {
            Text = Title,
            Foreground = Theme.Text,
            FontSize = 20,
            FontWeight = System.Windows.FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Text = $"v{Edition.Version}  →  v{version}",
            Foreground = Theme.Accent,
            FontSize = 15,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 16, 0, 6)
        });

        _status = new TextBlock
        {
            Foreground = Theme.Sub,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_status);

        _progress = new ProgressBar
        {
            Height = 6,
            Maximum = 100,
            Margin = new Thickness(0, 14, 0, 18)
        };
        // Replace the default ProgressBar template with plain rounded borders in our own colors.
        var track = new FrameworkElementFactory(typeof(Border), "PART_Track");
        track.SetValue(Border.BackgroundProperty, Theme.Field);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // ProgressBar sizes the part named PART_Indicator against PART_Track by Value/Maximum, so
        // both names must stay; with Maximum 100, a value of 40 fills 40% of the track.
        var indicator = new FrameworkElementFactory(typeof(Border), "PART_Indicator");
        indicator.SetValue(Border.BackgroundProperty, Theme.Accent);
        indicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
        track.AppendChild(indicator);
        _progress.Template = new ControlTemplate(typeof(ProgressBar)) { VisualTree = track };
        panel.Children.Add(_progress);

        var buttons = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        // Hidden until Failed, when it offers the releases page as a manual fallback.
        _releases = MakeButton(L.T("Открыть GitHub"), primary: true);
        _releases.Visibility = System.Windows.Visibility.Collapsed;
        _releases.Click += (_, _) =>
        {
            // UseShellExecute lets the shell open the address with its default handler; a failure
            // is only logged.
            try { Process.Start(new ProcessStartInfo(UpdateChecker.ReleasesPage) { UseShellExecute = true }); }
            catch (Exception ex) { App.Log(ex); }
        };
        buttons.Children.Add(_releases);

        _action = MakeButton(L.T("Отмена"), primary: false);
        // Goes through Close, so OnClosing decides whether this cancels the download or really
        // closes the window.
        _action.Click += (_, _) => Close();
        buttons.Children.Add(_action);

        panel.Children.Add(buttons);

        Content = new Border
        {
            Background = Theme.Card,
            BorderBrush = Theme.AccentSoft,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Child = panel
        };

        PreviewKeyDown += (_, e) =>
        {
            // Escape takes the same Close path as the button, so it cannot dismiss the window
            // during installation either.
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); }
        };

        Downloading(0);
    }

    public void Downloading(int percent)
    {
        // Reports are dropped after a failure, once installing has started, or once cancellation
        // was requested, so a late progress call cannot overwrite the failure, install or
        // cancelling text.
        if (!_busy || _installing || _cancel.IsCancellationRequested) return;
        _progress.Value = percent;
        _status.Text = L.T("Скачивание установщика") + $" · {percent}%";
    }

    public void Installing()
    {
        _installing = true;
        _action.IsEnabled = false;
        _status.Text = L.T("Устанавливаю обновление…");
    }

    public void Failed(string message)
    {
        // Clearing _busy is what lets the relabelled button and Escape actually close the window
        // from now on.
        _busy = false;
        _installing = false;
        _status.Text = message;
        _status.Foreground = Theme.B("#FF6B6B");
        _progress.Visibility = System.Windows.Visibility.Collapsed;
        _releases.Visibility = System.Windows.Visibility.Visible;
        _action.Content = L.T("Закрыть окно");
        _action.IsEnabled = true;
        _action.Margin = new Thickness(8, 16, 0, 0);
        _releases.Margin = new Thickness(0, 16, 0, 0);
    }

    public void Finish()
    {
        // _busy must be cleared before Close, otherwise OnClosing would cancel this close and,
        // mid-download, request cancellation instead.
        _busy = false;
        _installing = false;
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (_busy)
        {
            // A close while busy is always refused, and the window stays open until Failed or
            // Finish clears _busy.
            e.Cancel = true;
            if (!_installing)
            {
                // Signals Cancellation and disables the button so repeated clicks do nothing more;
                // Downloading stops changing the text from here on.
                _cancel.Cancel();
                _action.IsEnabled = false;
                _status.Text = L.T("Отменяю загрузку…");
            }
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _cancel.Dispose();
        base.OnClosed(e);
    }

    internal static Button MakeButton(string text, bool primary)
    {
        var b = new Button
        {
            Content = text,
            Foreground = primary ? Theme.Bg : Theme.Text,
            Background = primary ? Theme.Accent : Theme.Field,
            BorderBrush = Theme.Line,
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        var template = new ControlTemplate(typeof(Button));
        var frame = new FrameworkElementFactory(typeof(Border), "Frame");
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        frame.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // These bindings carry the button's own Background, BorderBrush and Padding into the
        // frame, so the values set above, or set later on the button, show up.
        frame.SetBinding(Border.BorderBrushProperty, new System.Windows.Data.Binding("BorderBrush") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        frame.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        frame.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        frame.AppendChild(content);
        template.VisualTree = frame;
        // Both trigger setters target the border by its name Frame: hovering swaps its background,
        // and disabling dims it to half opacity.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, primary ? Theme.B("#FF8C3A") : Theme.Hover, "Frame"));
        template.Triggers.Add(hover);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "Frame"));
        template.Triggers.Add(disabled);
        b.Template = template;
        return b;
    }
}
