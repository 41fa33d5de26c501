/*
 * Builds the "presets" page: cards of built-in presets and line presets, the user's own presets,
 * game profiles, and settings export, import and reset. Applying a preset goes through
 * Presets.ApplyNamed on the current settings S. Saving stores a JSON deep copy of each metric
 * section, so later edits do not leak into the preset. Every change then calls PresetsChanged,
 * which runs Changed and rebuilds this page at the same scroll offset.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using AcMonitor.Settings;

namespace AcMonitor.UI;

public sealed partial class SettingsWindow
{
    // ---------------- Пресеты ----------------
    private void PagePresets()
    {
        SetPageTitle(L.T("Пресеты"), L.T("Готовые наборы показателей и ваши собственные"));

        var ready = Card(L.T("Готовые пресеты"));
        // The hotkey that switches presets in game. An empty value is shown as "(not set)" in the
        // note.
        string key = S.General.KeyPreset();
        ready.Children.Add(Note(L.T("Пресет меняет только состав показателей и режим оверлея — положение, масштаб, шрифт и цвета остаются вашими. ") +
            L.T("В игре пресеты переключаются клавишами ") + (string.IsNullOrEmpty(key) ? L.T("(не заданы)") : key) + "."));
        // The internal name is used for applying and for the "applied" mark. The localized Display
        // name is only shown.
        foreach (var p in Presets.Builtin)
            ready.Children.Add(PresetRow(p.Name, Presets.Display(p.Name), L.T(p.Description)));

        var line = Card(L.T("Состав строки"));
        line.Children.Add(Note(L.T("Готовые наборы для строки: от одного FPS до полной детализации. Показатели можно потом донастроить в разделах слева.")));
        foreach (var p in Presets.Lines)
            line.Children.Add(PresetRow(p.Name, L.T(p.Name.Substring(Presets.LinePrefix.Length)), L.T(p.Description)));

        UserPresetsCard();
        GameProfilesCard();

        var file = Card(L.T("Настройки"));
        var actions = new WrapPanel { Margin = new Thickness(-8, 4, 0, 6) };
        actions.Children.Add(ActionButton(L.T("Экспорт"), false, ExportSettings));
        actions.Children.Add(ActionButton(L.T("Импорт"), false, ImportSettings));
        actions.Children.Add(ActionButton(L.T("Сброс"), false, ResetSettings, danger: true));
        file.Children.Add(actions);
    }

    private void UserPresetsCard()
    {
        var card = Card(L.T("Мои пресеты"));
        // Without Pro only a lock note is shown. The count of saved presets tells the user they
        // are still kept in the settings.
        if (!Edition.IsPro)
        {
            int saved = S.UserPresets.Count;
            LockNote(card, L.T("Свои пресеты доступны в Pro: сохраняйте любые наборы показателей и переключайте их клавишей в игре.") +
                (saved > 0 ? L.T(" Ваши сохранённые пресеты (") + saved + L.T(") никуда не делись — они снова заработают с Pro.") : ""));
            return;
        }

        var addRow = new Grid { Margin = new Thickness(0, 4, 0, 6) };
        addRow.ColumnDefinitions.Add(new ColumnDefinition());
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = new TextBox { Height = 34, Padding = new Thickness(10, 0, 10, 0), FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center,
            Background = Theme.Field, Foreground = Theme.Text, BorderBrush = Theme.Line, CaretBrush = Theme.Text,
            BorderThickness = new Thickness(1), MaxLength = 40, ToolTip = L.T("Название"), Margin = new Thickness(0, 0, 8, 0) };
        // Sets the automation name for screen readers, since the visible label is a separate
        // TextBlock.
        System.Windows.Automation.AutomationProperties.SetName(name, L.T("Название"));
        addRow.Children.Add(name);
        var save = ActionButton(L.T("Сохранить текущие"), true, () => SaveUserPreset(name.Text));
        Grid.SetColumn(save, 1);
        addRow.Children.Add(save);
        // Enter saves the same way as the button and is marked handled, so nothing else reacts to
        // it.
        name.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; SaveUserPreset(name.Text); } };
        card.Children.Add(new TextBlock { Text = L.T("Название"), FontSize = 12, Foreground = Theme.Sub, Margin = new Thickness(0, 4, 0, 0) });
        card.Children.Add(addRow);

        if (S.UserPresets.Count == 0)
        {
            card.Children.Add(Note(L.T("Пока нет своих пресетов. Настройте показатели в разделах слева, введите название и нажмите «Сохранить текущие».")));
            return;
        }
        // The loop runs over an array copy of the list. The delete handlers remove items from
        // S.UserPresets itself.
        foreach (var u in S.UserPresets.ToArray())
        {
            var preset = u;
            string sub = L.T("Свой набор показателей") + (preset.Mode == OverlayMode.Line ? L.T("  ·  строка") : "");
            card.Children.Add(PresetRow(preset.Name, preset.Name, sub, ActionButton(L.T("Удалить"), false, () =>
            {
                if (!Dialog.Confirm(this, L.T("Удалить пресет «") + preset.Name + "»?", L.T("Удалить"), L.T("Отмена"), true)) return;
                // Removal is by reference to this preset object. The page is then rebuilt without
                // it.
                S.UserPresets.Remove(preset);
                PresetsChanged();
            }, danger: true)));
        }
    }

    /// <summary>Строка пресета: название, описание с отметкой «применён» и кнопка «Применить».</summary>
    private Grid PresetRow(string name, string title, string description, UIElement? extra = null)
    {
        var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Theme.Text, TextWrapping = TextWrapping.Wrap });
        var sub = new TextBlock { FontSize = 12, Foreground = Theme.Sub, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        sub.Inlines.Add(new Run(description));
        // The mark compares LastPreset with the internal name, not the shown title.
        if (S.General.LastPreset == name) sub.Inlines.Add(new Run(L.T("  ✓ применён")) { Foreground = Theme.Key });
        text.Children.Add(sub);
        row.Children.Add(text);
        var apply = ActionButton(L.T("Применить"), false, () =>
        {
            // The page is saved and rebuilt only when ApplyNamed reports success.
            if (Presets.ApplyNamed(S, name)) PresetsChanged();
        });
        Grid.SetColumn(apply, 1);
        row.Children.Add(apply);
        if (extra != null)
        {
            Grid.SetColumn(extra, 2);
            row.Children.Add(extra);
        }
        return row;
    }

    private void SaveUserPreset(string text)
    {
        // Null is treated as empty. Surrounding spaces are trimmed, so "  Mine " is saved as
        // "Mine".
        string name = (text ?? "").Trim();
        if (name.Length == 0) { Dialog.Info(this, L.T("Введите название пресета.")); return; }
        // A name may not match a built-in or line preset's internal or display name, ignoring
        // case, so applying by name stays unambiguous.
        if (Presets.Builtin.Concat(Presets.Lines).Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                                                               || string.Equals(Presets.Display(p.Name), name, StringComparison.OrdinalIgnoreCase)))
        { Dialog.Info(this, L.T("Так называется готовый пресет — выберите другое название.")); return; }
        // Lookup ignores case, so "mine" finds "Mine". On overwrite the preset keeps the existing
        // spelling.
        var existing = S.UserPresets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null && !Dialog.Confirm(this, L.T("Пресет «") + existing.Name + L.T("» уже есть. Перезаписать его текущими показателями?"),
                L.T("Перезаписать"), L.T("Отмена"), true)) return;

        // Stores the current overlay mode and copies of all six metric sections.
        var preset = new UserPreset
        {
            Name = existing?.Name ?? name, Mode = S.General.Mode,
            Fps = Dup(S.Fps), Gpu = Dup(S.Gpu), Cpu = Dup(S.Cpu), Ram = Dup(S.Ram), Stats = Dup(S.Stats), Graph = Dup(S.Graph),
        };
        // Replacing at the same index keeps the preset's place in the list.
        if (existing != null) S.UserPresets[S.UserPresets.IndexOf(existing)] = preset;
        else S.UserPresets.Add(preset);
        // The new preset is marked as applied, because it equals the current settings.
        S.General.LastPreset = preset.Name;
        PresetsChanged();
    }

    /// <summary>Копия раздела настроек для своего пресета: дальнейшие правки показателей его не меняют.</summary>
    private static T Dup<T>(T section) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(section))!;

    /// <summary>Сохранить и перерисовать страницу, не сбрасывая прокрутку.</summary>
    private void PresetsChanged()
    {
        Changed();
        // The offset is read before ShowPage rebuilds _page and restored after it, so the rebuild
        // does not jump to the top.
        var keep = _scroll.VerticalOffset;
        ShowPage("presets");
        _scroll.ScrollToVerticalOffset(keep);
    }
}
