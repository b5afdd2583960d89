/*
 * Paints rounded material panels and named line icons into a WPF DrawingContext. Material clips to
 * a rounded rectangle, fills it, lays a faint texture chosen by the layer's material string over
 * it, then strokes an inset highlight border. Icon draws a stroked path designed on a 100×100
 * grid, scaled and centred into the target rectangle. Both methods pop every clip, opacity and
 * transform they push before returning, so the caller's context stack is left as it was.
 */
using GlowDesktop.Core;
using System.Windows;
using System.Windows.Media;
namespace GlowDesktop.App.Services;

/// <summary>Vector material and icon painter.</summary>
public static class CraftRenderer
{
    public static void Material(DrawingContext dc, Rect r, VisualLayer layer, Brush fill, Brush ink, Brush light)
    {
        // The corner radius is capped at half the shorter side. For example, a 40×20 rect with a
        // layer radius of 16 gets a radius of 10.
        double radius = Math.Min(layer.Radius, Math.Min(r.Width, r.Height) / 2);
        // The clip is pushed first so texture strokes that run past the rounded corners are
        // trimmed. It is popped last, on the final Pop call.
        dc.PushClip(new RectangleGeometry(r, radius, radius));
        dc.DrawRoundedRectangle(fill, null, r, radius, radius);
        // "glass" draws its reflection at 16% opacity. Every other material draws its texture at
        // 6%.
        dc.PushOpacity(layer.Material == "glass" ? 0.16 : 0.06);
        switch (layer.Material)
        {
            case "paper" or "linen":
                for (int row = 0; row < 28; row++)
                for (int col = 0; col < 30; col++)
                {
                    // This builds a 28×30 grid of short dashes, with odd rows shifted right by 0.4
                    // of a column to stagger them. For example, with width 300, row 1 col 0 gives
                    // x = r.X + 0.65 × 10 = r.X + 6.5.
                    double x = r.X + (col + 0.25 + (row % 2) * 0.4) * r.Width / 30;
                    double y = r.Y + (row + 0.4) * r.Height / 28;
                    // Each dash is 2 units long with a slight downward slope, and its end is
                    // clamped to the right edge.
                    dc.DrawLine(new Pen(ink, 0.7), new Point(x, y), new Point(Math.Min(r.Right, x + 2), y + 0.3));
                }
                // Linen adds 35 vertical threads at the interior divisions i = 1..35, so no thread
                // sits on the left or right edge.
                if (layer.Material == "linen")
                    for (int i = 1; i < 36; i++) { double x = r.X + i * r.Width / 36; dc.DrawLine(new Pen(light, 0.6), new Point(x, r.Y), new Point(x, r.Bottom)); }
                break;
            case "wood":
                for (int i = 0; i < 24; i++)
                {
                    // Twenty-four grain curves are spaced evenly down the panel. Each is a cubic
                    // Bézier from the left edge to the right edge, and every third one is drawn
                    // thicker.
                    double y = r.Y + (i + 0.5) * r.Height / 24;
                    var geom = new StreamGeometry();
                    using (var g = geom.Open())
                    {
                        // The figure is unfilled and open, so only its stroke appears.
                        g.BeginFigure(new Point(r.Left, y), false, false);
                        g.BezierTo(new Point(r.X + r.Width * 0.25, y - 4), new Point(r.X + r.Width * 0.65, y + 5), new Point(r.Right, y), true, false);
                    }
                    dc.DrawGeometry(null, new Pen(ink, i % 3 == 0 ? 1.1 : 0.5), geom);
                }
                break;
            // This branch covers "glass" and any unrecognised material: a white-to-transparent
            // gradient at 75° over the top 60% of the panel.
            default:
                var reflection = new LinearGradientBrush(Colors.White, Colors.Transparent, 75);
                dc.DrawRectangle(reflection, null, new Rect(r.X, r.Y, r.Width, r.Height * 0.6));
                break;
        }
        // Pops the texture opacity so the border below gets its own opacity.
        dc.Pop();
        dc.PushOpacity(0.18);
        // The 0.6 inset keeps the 0.8-wide pen inside the clip. Math.Max stops the size going
        // negative for rects under 1.2 units wide or high.
        dc.DrawRoundedRectangle(null, new Pen(light, 0.8), new Rect(r.X + 0.6, r.Y + 0.6, Math.Max(0, r.Width - 1.2), Math.Max(0, r.Height - 1.2)), radius, radius);
        // Pops the 0.18 opacity, then the clip pushed at the start.
        dc.Pop(); dc.Pop();
    }

    public static void Icon(DrawingContext dc, Rect rect, string name, Brush fill, Pen pen)
    {
        // The scale maps the 100-unit design box onto the shorter side, and the translation
        // centres what is left. For example, a 200×100 rect gives scale 1 and an x offset of 50.
        double scale = Math.Min(rect.Width, rect.Height) / 100;
        dc.PushTransform(new TranslateTransform(rect.X + (rect.Width - 100 * scale) / 2, rect.Y + (rect.Height - 100 * scale) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        // Thickness is divided by the scale so the stroke keeps roughly the pen's on-screen width,
        // then clamped to 2–7 design units. For example, pen 2 at scale 0.5 gives 4. Math.Max(.1)
        // avoids dividing by zero for an empty rect.
        var strokePen = new Pen(pen.Brush, Math.Clamp(pen.Thickness / Math.Max(.1, scale), 2, 7)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        // Any name not listed falls through to the last path.
        var geometry = Geometry.Parse(name switch
        {
            "leaf" => "M 18,82 C 5,36 39,16 85,12 C 90,62 61,91 18,82 Z M 18,82 L 69,30 M 39,61 L 35,40 M 49,51 L 70,55",
            "book" => "M 50,26 C 35,14 17,15 8,20 L 8,79 C 24,74 37,77 50,86 C 65,76 80,74 92,79 L 92,20 C 75,15 63,16 50,26 Z M 50,26 L 50,86 M 19,34 L 38,38 M 19,47 L 38,51 M 62,38 L 82,34 M 62,51 L 82,47",
            "cup" => "M 16,35 L 72,35 L 69,70 Q 66,85 44,85 Q 22,85 19,70 Z M 72,40 C 99,33 99,66 71,65 M 10,91 L 81,91 M 30,25 C 21,12 39,14 30,3 M 49,25 C 40,12 58,14 49,3",
            "sun" => "M 50,23 A 27,27 0 1 1 49.9,23 M 50,3 L 50,12 M 50,88 L 50,97 M 3,50 L 12,50 M 88,50 L 97,50 M 17,17 L 23,23 M 77,77 L 83,83 M 17,83 L 23,77 M 77,23 L 83,17",
            "moon" => "M 69,8 C 13,0 1,68 43,89 C 67,101 89,84 96,62 C 41,81 28,28 69,8 Z",
            "spark" => "M 50,5 Q 52,46 93,50 Q 52,53 50,95 Q 47,53 7,50 Q 47,47 50,5 Z",
            "hourglass" => "M 20,10 L 80,10 M 20,90 L 80,90 M 26,10 C 20,39 43,42 50,50 C 43,58 20,61 26,90 M 74,10 C 80,39 57,42 50,50 C 57,58 80,61 74,90 M 33,77 L 50,63 L 67,77 Z",
            "check" => "M 15,51 L 39,76 L 86,24",
            _ => "M 14,20 L 86,20 L 86,80 L 14,80 Z M 14,40 L 86,40 M 14,60 L 86,60 M 68,30 L 76,30 M 68,50 L 76,50 M 68,70 L 76,70"
        });
        // The geometry is drawn stroke-only, with a null fill.
        dc.DrawGeometry(null, strokePen, geometry);
        // Pops the scale, then the translation.
        dc.Pop(); dc.Pop();
    }
}
