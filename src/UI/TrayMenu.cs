/*
 * Dark WinForms context menu for the tray icon. Theme brushes are turned once into GDI colors, and
 * Create returns a ContextMenuStrip whose DarkRenderer and DarkColors paint the background, hover,
 * borders and separators in those colors. Items from Item carry a bitmap with a font glyph drawn
 * in the item's color, and Header and Separator add the remaining row types that callers place
 * into the strip returned by Create.
 */
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace AcMonitor.UI;

/// <summary>
/// Тёмное контекстное меню значка в трее (WinForms): цвета палитры Theme,
/// слева от пунктов — значки шрифта Segoe MDL2 Assets.
/// </summary>
public static class TrayMenu
{
    /// <summary>
    /// Filled once when the class is first used; the Theme brushes are frozen, so reading their
    /// colors here works from any thread.
    /// </summary>
    private static readonly Drawing.Color Back = C(Theme.Card);
    private static readonly Drawing.Color Border = C(Theme.Line);
    private static readonly Drawing.Color HoverBack = C(Theme.Hover);
    private static readonly Drawing.Color Fore = C(Theme.Text);
    private static readonly Drawing.Color SubFore = C(Theme.Sub);
    /// <summary>
    /// A red that has no Theme counterpart, used only for danger items.
    /// </summary>
    private static readonly Drawing.Color Danger = Drawing.Color.FromArgb(0xFF, 0x6B, 0x6B);

    public static Forms.ContextMenuStrip Create()
    {
        // ImageScalingSize matches the size Glyph draws at, so item images are shown without being
        // rescaled.
        var size = Forms.SystemInformation.SmallIconSize;
        return new Forms.ContextMenuStrip
        {
            Renderer = new DarkRenderer(),
            BackColor = Back,
            ForeColor = Fore,
            Font = new Drawing.Font("Segoe UI", 9.5f),
            ImageScalingSize = size,
            ShowImageMargin = true,
            Padding = new Forms.Padding(0, 4, 0, 4),
        };
    }

    /// <summary>Заголовок меню (название и версия) — не нажимается.</summary>
    public static Forms.ToolStripItem Header(string text) => new Forms.ToolStripLabel(text)
    {
        ForeColor = SubFore,
        Font = new Drawing.Font("Segoe UI", 9f, Drawing.FontStyle.Bold),
        Padding = new Forms.Padding(0, 3, 0, 3),
    };

    /// <summary>
    /// Drawn by DarkRenderer.OnRenderSeparator as a single line.
    /// </summary>
    public static Forms.ToolStripSeparator Separator() => new();

    /// <summary>Пункт меню: shortcut — подпись сочетания справа, danger — красный (выход), glyph — символ Segoe MDL2 Assets.</summary>
    public static Forms.ToolStripMenuItem Item(string text, string shortcut, EventHandler onClick, bool danger, string glyph)
    {
        // The same color goes to the text and the glyph, so a danger item is red throughout.
        var color = danger ? Danger : Fore;
        var item = new Forms.ToolStripMenuItem(text, Glyph(glyph, color), onClick)
        {
            ForeColor = color,
            ShortcutKeyDisplayString = shortcut,
            ShowShortcutKeys = true,
            Padding = new Forms.Padding(0, 3, 0, 3),
        };
        return item;
    }

    /// <summary>Значок-символ шрифта, нарисованный в картинку размера маленькой иконки.</summary>
    private static Drawing.Bitmap Glyph(string glyph, Drawing.Color color)
    {
        // Follows the system small icon size: at 16 × 16 the glyph font is 16 × 0.75 = 12 px.
        var size = Forms.SystemInformation.SmallIconSize;
        var bmp = new Drawing.Bitmap(size.Width, size.Height);
        using var g = Drawing.Graphics.FromImage(bmp);
        g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        // A transparent fill lets the menu's image margin show around the glyph.
        g.Clear(Drawing.Color.Transparent);
        using var font = new Drawing.Font("Segoe MDL2 Assets", size.Height * 0.75f, Drawing.GraphicsUnit.Pixel);
        using var brush = new Drawing.SolidBrush(color);
        using var fmt = new Drawing.StringFormat { Alignment = Drawing.StringAlignment.Center, LineAlignment = Drawing.StringAlignment.Center };
        g.DrawString(glyph, font, brush, new Drawing.RectangleF(0, 0, size.Width, size.Height), fmt);
        return bmp;
    }

    /// <summary>
    /// Copies all four channels, alpha included, so a translucent Theme brush keeps its
    /// transparency.
    /// </summary>
    private static Drawing.Color C(System.Windows.Media.SolidColorBrush b) =>
        Drawing.Color.FromArgb(b.Color.A, b.Color.R, b.Color.G, b.Color.B);

    private sealed class DarkRenderer : Forms.ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges off gives square menu corners matching the flat palette.
        /// </summary>
        public DarkRenderer() : base(new DarkColors()) { RoundedEdges = false; }

        protected override void OnRenderItemText(Forms.ToolStripItemTextRenderEventArgs e)
        {
            // Подпись сочетания клавиш — приглушённым цветом, сам текст — цветом пункта
            if (e.Item is Forms.ToolStripMenuItem mi && e.Text == mi.ShortcutKeyDisplayString && e.Text != mi.Text)
                e.TextColor = SubFore;
            else if (e.Item.Enabled)
                e.TextColor = e.Item.ForeColor;
            // The base class still does the actual text drawing with the chosen color.
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(Forms.ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using var pen = new Drawing.Pen(Border);
            // Replaces the default two-tone separator with one line inset 8 px from each side.
            e.Graphics.DrawLine(pen, 8, y, e.Item.Width - 8, y);
        }
    }

    /// <summary>
    /// Begin, middle and end of each gradient are the same color, so hover, pressed and
    /// image-margin areas fill flat.
    /// </summary>
    private sealed class DarkColors : Forms.ProfessionalColorTable
    {
        public override Drawing.Color ToolStripDropDownBackground => Back;
        public override Drawing.Color ImageMarginGradientBegin => Back;
        public override Drawing.Color ImageMarginGradientMiddle => Back;
        public override Drawing.Color ImageMarginGradientEnd => Back;
        public override Drawing.Color MenuBorder => Border;
        public override Drawing.Color MenuItemBorder => HoverBack;
        public override Drawing.Color MenuItemSelected => HoverBack;
        public override Drawing.Color MenuItemSelectedGradientBegin => HoverBack;
        public override Drawing.Color MenuItemSelectedGradientEnd => HoverBack;
        public override Drawing.Color MenuItemPressedGradientBegin => HoverBack;
        public override Drawing.Color MenuItemPressedGradientEnd => HoverBack;
        public override Drawing.Color SeparatorDark => Border;
        public override Drawing.Color SeparatorLight => Back;
    }
}
