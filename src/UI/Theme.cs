using System.Windows.Media;

namespace AcMonitor.UI;

/// <summary>Палитра тёмного интерфейса: замороженные кисти, общие для всех окон.</summary>
public static class Theme
{
    /// <summary>Фон окон; им же пишется текст на оранжевой кнопке.</summary>
    public static readonly SolidColorBrush Bg = B("#0F1217");
    /// <summary>Карточки разделов.</summary>
    public static readonly SolidColorBrush Card = B("#171C24");
    /// <summary>Поля ввода, графики, вложенные блоки.</summary>
    public static readonly SolidColorBrush Field = B("#1D222A");
    /// <summary>Обычные кнопки и плашки.</summary>
    public static readonly SolidColorBrush FieldOn = B("#1F242C");
    /// <summary>Рамки и разделители.</summary>
    public static readonly SolidColorBrush Line = B("#323B49");
    /// <summary>Подсветка под курсором.</summary>
    public static readonly SolidColorBrush Hover = B("#272D36");
    public static readonly SolidColorBrush Text = B("#F2F3F5");
    /// <summary>Второстепенный текст и подписи.</summary>
    public static readonly SolidColorBrush Sub = B("#8E96A3");
    /// <summary>Выделенный текст, статусы и значки: светлый оранжевый.</summary>
    public static readonly SolidColorBrush Key = B("#FF9A45");
    public static readonly SolidColorBrush Accent = B("#FF7A1A");
    /// <summary>Полупрозрачный акцент: фон выбранного пункта.</summary>
    public static readonly SolidColorBrush AccentSoft = B("#14FF7A1A");

    /// <summary>Замороженная кисть из "#RRGGBB" или "#AARRGGBB".</summary>
    public static SolidColorBrush B(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }
}
