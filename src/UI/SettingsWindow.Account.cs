using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace AcMonitor.UI;

/// <summary>Карточка аккаунта на странице «О программе»: перестройка, выход, подарок, занятость входа и промокод.</summary>
public sealed partial class SettingsWindow
{
    /// <summary>Ключ страницы «О программе».</summary>
    private const string About = "about";

    /// <summary>
    /// Controls disabled by BusySet(true). They are captured once per busy period and cleared when
    /// it ends.
    /// </summary>
    private UIElement[]? _busyParts;
    /// <summary>
    /// This is the busy text shown under the title, next to the subtitle it replaced. The old
    /// subtitle comes back only if the busy text is still showing.
    /// </summary>
    private string? _busyText;
    private string? _busySubBefore;

    /// <summary>Перестраивает «О программе» под текущее состояние аккаунта, не сбрасывая прокрутку.
    /// Если открыта другая страница, «О программе» и так перечитает всё при следующем входе.</summary>
    private void BuildAboutBody()
    {
        // Other pages skip the rebuild, because About reads the account state afresh when it is
        // opened.
        if (_current != About) return;
        // Вход не состоялся: на странице те же кнопки входа, а сообщение об ошибке под ними должно остаться.
        // (Аватар с именем «Профиль на сайте» есть на странице только у вошедшего.)
        if (!Account.SignedIn && FindLogical<Button>(_page, b => AutomationProperties.GetName(b) == L.T("Профиль на сайте")) == null) return;
        // The offset is saved before ShowPage rebuilds the page and restored after, so the reader
        // stays in place.
        var keep = _scroll.VerticalOffset;
        ShowPage(About);
        _scroll.ScrollToVerticalOffset(keep);
    }

    /// <summary>Отмечает пункт страницы в меню; если нажатая кнопка исчезла при перестройке, фокус переходит на этот пункт.</summary>
    private void SelectVisual(string key)
    {
        if (_current != key) return;
        var item = _navItems.FirstOrDefault(i => (string)i.Tag == key);
        if (item == null) return;
        item.IsChecked = true;
        // Focus is moved only when it is no longer inside the window, so a control that still has
        // it keeps it.
        if (!IsKeyboardFocusWithin) item.Focus();
    }

    /// <summary>Закрыть окно (его Closed прерывает ожидание входа): программа остаётся в трее.</summary>
    private void SoftClose() => Close();

    private void SignOut()
    {
        if (!Dialog.Confirm(this, L.T("Выйти из аккаунта AcMonitor на этом ПК?\n\nМесто освободится для другого ПК. Войти снова можно в любой момент."),
                L.T("Выйти"), L.T("Отмена"), true)) return;
        Account.SignOut();
        // Pro мог держаться на пропуске аккаунта: приложение перечитает тариф и перерисует страницу.
        _app.AccountChanged(quiet: true);
    }

    private void OpenGiftPurchase() => new AccountActions { window = this }.GiftPro();

    /// <summary>Начало долгого действия: текст под заголовком страницы, страница недоступна до BusySet(false);
    /// видимая кнопка «Отмена» остаётся доступной — она прерывает ожидание.</summary>
    private void BusyStart(string text)
    {
        // Controls are disabled first. The subtitle to restore is read before the busy text
        // replaces it.
        BusySet(true);
        _busySubBefore = _pageSub.Text;
        _busyText = _pageSub.Text = text;
    }

    private void BusySet(bool busy)
    {
        // A repeated BusySet(true) reuses the captured set, so controls added since then stay
        // enabled.
        if (busy && _busyParts == null) _busyParts = BusyParts(_page).ToArray();
        foreach (var part in _busyParts ?? Array.Empty<UIElement>()) part.IsEnabled = !busy;
        Cursor = busy ? Cursors.AppStarting : null;
        if (busy) return;
        _busyParts = null;
        // If something else replaced the subtitle while busy, that newer text is kept.
        if (_busyText != null && _pageSub.Text == _busyText) _pageSub.Text = _busySubBefore;
        _busyText = _busySubBefore = null;
    }

    private static IEnumerable<UIElement> BusyParts(DependencyObject root)
    {
        static bool Cancel(Button b) => b.Visibility == Visibility.Visible && b.Content is TextBlock { Text: var t } && t == L.T("Отмена");
        // A branch holding a visible Cancel button is opened up so that only its other parts get
        // disabled. Cancel itself is never returned, and every other branch is disabled as a
        // whole.
        foreach (var part in LogicalTreeHelper.GetChildren(root).OfType<UIElement>())
            if (FindLogical<Button>(part, Cancel) != null) foreach (var inner in BusyParts(part)) yield return inner;
            else if (part is not Button b || !Cancel(b)) yield return part;
    }

    /// <summary>Показывает ответ на промокод: ошибкой (true) или обычным сообщением (false).</summary>
    private void ShowAccountPromoFeedback(bool error)
    {
        if (PromoParts() is not { } parts) return;
        parts.feedback.Foreground = error ? B("#FF6B6B") : Theme.Sub;
        parts.feedback.Visibility = Visibility.Visible;
    }

    /// <summary>Поле промокода с «Применить» или, вместо них, кнопка ввода кода в Telegram-боте. «Убрать» видна всегда и возвращает поле.</summary>
    private void ShowAccountPromoInput(bool show)
    {
        if (PromoParts() is not { } parts) return;
        // The first two children of the row are toggled together, and the bot button takes the
        // opposite state.
        parts.actions.Children[0].Visibility = parts.actions.Children[1].Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        parts.bot.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Части блока промокода (AccountPromo): строка ввода, сообщение и кнопка бота.
    /// Блок находится по полю ввода с именем «Промокод».</summary>
    private (Grid actions, TextBlock feedback, Button bot)? PromoParts()
    {
        var input = FindLogical<TextBox>(_page, t => AutomationProperties.GetName(t) == L.T("Промокод"));
        // This relies on the block's layout: the input sits in a Grid inside a StackPanel, the
        // message is two children after that Grid and the bot button three after. Any other layout
        // returns null or fails the casts.
        if (input?.Parent is not Grid actions || actions.Parent is not StackPanel panel) return null;
        int i = panel.Children.IndexOf(actions);
        return (actions, (TextBlock)panel.Children[i + 2], (Button)panel.Children[i + 3]);
    }

    private static T? FindLogical<T>(DependencyObject root, Func<T, bool> match) where T : DependencyObject
    {
        // Depth-first over the logical tree. The first match in document order wins, and null is
        // returned when there is none.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T t && match(t)) return t;
            if (FindLogical(child, match) is { } found) return found;
        }
        return null;
    }
}
