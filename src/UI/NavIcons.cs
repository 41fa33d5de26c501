/*
 * Builds line-drawn icons as WPF elements from a fixed table of path markup strings keyed by name.
 * Create looks up the key and parses its markup into a Geometry the first time it is asked for. It
 * keeps that Geometry in a shared cache, then wraps it in a stroked Path on a 24-by-24 Canvas
 * inside a Viewbox scaled to the requested size. Each call returns a new element tree, so one icon
 * can sit in several parents at once while the parsed geometry is shared.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AcMonitor.UI;

public static class NavIcons
{
    /// <summary>
    /// Keys are case-sensitive names, as the default string comparer is used. Values use WPF path
    /// markup whose coordinates lie within a 0 to 24 box, which matches the Canvas size in Create.
    /// </summary>
    private static readonly Dictionary<string, string> Data = new()
    {
        ["general"] = "M9.81 4.83 L10.45 2.22 L13.55 2.22 L14.19 4.83 L15.52 5.38 L17.82 3.99 L20.01 6.18 L18.62 8.48 L19.17 9.81 L21.78 10.45 L21.78 13.55 L19.17 14.19 L18.62 15.52 L20.01 17.82 L17.82 20.01 L15.52 18.62 L14.19 19.17 L13.55 21.78 L10.45 21.78 L9.81 19.17 L8.48 18.62 L6.18 20.01 L3.99 17.82 L5.38 15.52 L4.83 14.19 L2.22 13.55 L2.22 10.45 L4.83 9.81 L5.38 8.48 L3.99 6.18 L6.18 3.99 L8.48 5.38 Z M8.9 12 a3.1 3.1 0 1 0 6.2 0 a3.1 3.1 0 1 0 -6.2 0",
        ["look"] = "M12 3.2 C12 3.2 5.6 10.2 5.6 14.6 a6.4 6.4 0 0 0 12.8 0 C18.4 10.2 12 3.2 12 3.2 Z M8.9 14.9 a3.2 3.2 0 0 0 2.6 2.6",
        ["presets"] = "M3 7.2 a2 2 0 0 1 2 -2 h4.2 l2.1 2.6 h7.7 a2 2 0 0 1 2 2 v7 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 Z M12 12 v2.6 l1.9 1.1 M8.9 14 a3.1 3.1 0 1 0 6.2 0 a3.1 3.1 0 1 0 -6.2 0",
        ["fps"] = "M5 4 h14 a2 2 0 0 1 2 2 v9 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 V6 a2 2 0 0 1 2 -2 Z M8.5 20.5 h7 M12 17 v3.5 M6.5 11.5 h3 l1.6 -3.4 2.8 6 1.5 -2.6 h2.1",
        ["gpu"] = "M4.5 5.5 h15 a2 2 0 0 1 2 2 v8 a2 2 0 0 1 -2 2 h-15 a2 2 0 0 1 -2 -2 v-8 a2 2 0 0 1 2 -2 Z M17.6 11.5 a3.1 3.1 0 1 0 -6.2 0 a3.1 3.1 0 1 0 6.2 0 M14.5 11.5 h0.01 M5.6 9 v5 M7.8 9 v5 M6.5 17.5 v2.5 M10 17.5 v2.5 M13.5 17.5 v2.5",
        ["cpu"] = "M8 6 h8 a2 2 0 0 1 2 2 v8 a2 2 0 0 1 -2 2 H8 a2 2 0 0 1 -2 -2 V8 a2 2 0 0 1 2 -2 Z M9 3 v3 M12 3 v3 M15 3 v3 M9 18 v3 M12 18 v3 M15 18 v3 M3 9 h3 M3 12 h3 M3 15 h3 M18 9 h3 M18 12 h3 M18 15 h3 M10.4 13.6 L13.6 10.4",
        ["ram"] = "M4 6.5 h16 a2 2 0 0 1 2 2 v6 H2 v-6 a2 2 0 0 1 2 -2 Z M5.5 14.5 v3.5 M9 14.5 v3.5 M12.5 14.5 v3.5 M16 14.5 v3.5 M19.5 14.5 v3.5 M7 9.5 h5.5 v2.2 H7 Z M15 9.5 h2.5",
        ["stats"] = "M10 14.2 V5.5 a2 2 0 0 1 4 0 v8.7 a4.2 4.2 0 1 1 -4 0 Z M12 9.5 v6 M12 17.4 h0.01",
        ["graph"] = "M3 19.5 L8.5 9.5 L12 14.5 L15 10.5 L21 19.5 Z M15.2 4.2 h4.6 v4.6 M19.8 4.2 L14.2 9.8",
        ["history"] = "M9.5 2.8 h5 M12 2.8 v2.2 M19.2 6.2 l1.2 1.2 M12 5 a8 8 0 1 0 0.01 0 M12 9 v4.2 l2.6 1.6",
        ["about"] = "M3.5 12 a8.5 8.5 0 1 0 17 0 a8.5 8.5 0 1 0 -17 0 M12 11 v5.2 M12 7.9 v0.1",
        ["account"] = "M12 4 a4 4 0 1 0 0 8 a4 4 0 1 0 0 -8 M4 20 v-1 a5 5 0 0 1 5 -5 h6 a5 5 0 0 1 5 5 v1",
        ["key"] = "M14.4 4 a5 5 0 0 0 -4.6 7 l-6 6 v3 h3 l1.6 -1.6 v-2 h2 l2.6 -2.6 a5 5 0 1 0 1.4 -9.8 Z M16.4 8 h0.1",
        ["refresh"] = "M20 5 v5 h-5 M4 19 v-5 h5 M20 10 A8 8 0 0 0 6 6 M4 14 a8 8 0 0 0 14 4",
        ["support"] = "M4 13 v-1 a8 8 0 0 1 16 0 v5 a3 3 0 0 1 -3 3 h-3 M4 12 h2 a2 2 0 0 1 2 2 v2 a2 2 0 0 1 -2 2 H5 a1 1 0 0 1 -1 -1 Z M20 12 h-2 a2 2 0 0 0 -2 2 v2 a2 2 0 0 0 2 2 h1",
        ["folder"] = "M3 7 a2 2 0 0 1 2 -2 h4 l2 2 h8 a2 2 0 0 1 2 2 v9 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 Z M4 10 h16",
        ["shield"] = "M12 3 l8 3 v6 c0 4 -3.2 7 -8 9 c-4.8 -2 -8 -5 -8 -9 V6 Z M8.7 12 l2.3 2.3 l4.4 -4.4",
        ["web"] = "M3.5 12 a8.5 8.5 0 1 0 17 0 a8.5 8.5 0 1 0 -17 0 M3.5 12 h17 M12 3.5 c-5 4 -5 13 0 17 c5 -4 5 -13 0 -17 Z",
        ["send"] = "M3 10 l18 -6 l-4 16 l-5 -5 l-3 3 v-5 Z M9 13 l8 -6 M12 15 l5 -8",
        ["register"] = "M4 20 v-1 a5 5 0 0 1 5 -5 h3 M10 4 a4 4 0 1 0 0 8 a4 4 0 1 0 0 -8 M18 13 v8 M14 17 h8",
        ["device"] = "M5 5 h14 a2 2 0 0 1 2 2 v8 a2 2 0 0 1 -2 2 H5 a2 2 0 0 1 -2 -2 V7 a2 2 0 0 1 2 -2 Z M8 21 h8 M12 17 v4",
        ["gift"] = "M4 10 h16 v10 H4 Z M3 7 h18 v3 H3 Z M12 7 v13 M12 7 C9 7 6 6 6 4.5 a2 2 0 0 1 2 -2 c2 0 4 2.5 4 4.5 C15 7 18 6 18 4.5 a2 2 0 0 0 -2 -2 c-2 0 -4 2.5 -4 4.5",
        ["logout"] = "M12 4 H6 a2 2 0 0 0 -2 2 v12 a2 2 0 0 0 2 2 h6 M10 12 h11 M17 8 l4 4 l-4 4",
        ["minimize"] = "M5 12 h14",
        ["maximize"] = "M6 6 h12 v12 H6 Z",
        ["restore"] = "M9 5 h10 v10 h-3 M5 9 h11 v10 H5 Z",
        ["close"] = "M6 6 l12 12 M18 6 L6 18",
    };

    /// <summary>
    /// Filled lazily by Create with one entry per key requested and never cleared, so it holds at
    /// most as many entries as Data.
    /// </summary>
    private static readonly Dictionary<string, Geometry> Cache = new();

    public static UIElement Create(string key, System.Windows.Media.Color color, double size)
    {
        // An unknown key yields null despite the non-nullable return type, so callers need to
        // check the result before adding it to a visual tree.
        if (!Data.TryGetValue(key, out var d))
        {
            return null!;
        }

        // Parsing runs only on the first request for a key, and later calls reuse the same
        // Geometry instance.
        if (!Cache.TryGetValue(key, out var g))
        {
            g = Geometry.Parse(d);
            // Freezing makes the geometry read-only, so one instance can back the Data of many
            // Path elements.
            g.Freeze();
            Cache[key] = g;
        }

        // A new brush is made per call and frozen because nothing changes it after creation.
        var brush = new SolidColorBrush(color);
        brush.Freeze();

        // The stroke thickness is measured in the 24-unit canvas space and scales with the
        // Viewbox. For size 16 the scale is 16/24, about 0.67, so strokes render about 1.2 units
        // wide. The transparent fill leaves enclosed areas unpainted, but they still count for hit
        // testing.
        var path = new Path
        {
            Data = g,
            Stroke = brush,
            StrokeThickness = 1.8,
            Fill = Brushes.Transparent,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = false,
        };

        // The fixed 24-by-24 size gives the Viewbox a known extent to scale. Without it a Canvas
        // reports no size of its own from its children.
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(path);

        // Uniform stretch keeps the square aspect, with width and height both set to size. The
        // centre alignment places the icon in the middle of any larger slot.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Child = canvas,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
