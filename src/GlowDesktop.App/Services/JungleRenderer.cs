/*
 * Paints a jungle wallpaper into a WPF DrawingContext, working in a fixed 1600x900 design space
 * that is scaled to the requested size. Layers go back to front: a sky gradient and mist glow,
 * four ridges topped with tree banks and either fern stems or radial palms, a canal with ripple
 * lines, two framing trunks with leafy branches, and finally faint light streaks. A single Random
 * seeded from scene.Seed is drawn from in a fixed order, so the layout depends on the exact
 * sequence of rnd calls. DrawLeaf is a local function that shares dc and mist with Draw.
 */
using System;
using System.Windows;
using System.Windows.Media;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

internal static class JungleRenderer
{
    public static void Draw(DrawingContext dc, WallpaperSpec scene, double width, double height)
    {
        // Every coordinate below assumes 1600x900; the scale is non-uniform when the target aspect
        // differs, and the matching Pop at the end must stay paired with this push.
        dc.PushTransform(new ScaleTransform(width / 1600, height / 900));
        // Adding, removing or reordering any rnd call shifts every later random value, which
        // changes the rest of the picture for the same seed.
        var rnd = new Random(scene.Seed);
        var sky = WallpaperRenderer.Color(scene.Sky ?? "#B2C9A4");
        var green = WallpaperRenderer.Color(scene.Foliage ?? "#123F33");
        var mist = WallpaperRenderer.Color(scene.Mist ?? "#D8DCC0");
        // Angle 90 runs the gradient top to bottom, from pure sky down to green blended 35% toward
        // sky.
        dc.DrawRectangle(new LinearGradientBrush(sky, Mix(green, sky, .35), 90), null, new(0, 0, 1600, 900));
        dc.DrawEllipse(new RadialGradientBrush(mist with { A = 95 }, mist with { A = 0 }), null, new(940, 260), 630, 490);

        // Continuous distant mountains give the image depth.
        for (int ridge = 0; ridge < 4; ridge++)
        {
            // far goes 0, 1/3, 2/3, 1, so ridge colour moves from Mix t=.7 (mostly sky) on ridge 0
            // to t=.1 (mostly green) on ridge 3.
            double far = ridge / 3.0;
            var ridgeColor = Mix(green, sky, .7 - far * .6);
            // Baselines are 570, 662, 754 and 846, so each later ridge sits lower and is painted
            // over the previous one.
            int baseline = 570 + ridge * 92;
            var mountains = new StreamGeometry();
            using (var g = mountains.Open())
            {
                // Starting and ending off-canvas at x -50/1650 and y 950 keeps the filled ridge
                // covering both sides and the bottom edge.
                g.BeginFigure(new(-50, 950), true, true);
                g.LineTo(new(-50, baseline - 90), true, false);
                g.BezierTo(new(360, baseline - 120), new(610, baseline + 65), new(800, baseline + 100), true, false);
                g.BezierTo(new(1140, baseline - 100), new(1350, baseline - 50), new(1650, baseline - 140), true, false);
                g.LineTo(new(1650, 950), true, false);
            }
            dc.DrawGeometry(Brush(ridgeColor), null, mountains);
            // Detail 0 gives 16 banks per ridge, Detail 1 gives 34; the cast truncates any
            // fraction.
            int count = (int)(16 + scene.Detail * 18);
            for (int i = 0; i < count; i++)
            {
                // Banks are spaced evenly over 1700 units starting at -60, with a jitter of
                // -25..24 because Next's upper bound is exclusive.
                double x = -60 + i * 1700.0 / count + rnd.Next(-25, 25);
                // Banks within 260 units of x=850 get half the height, which keeps the centre of
                // the view low.
                bool cleared = Math.Abs(x - 850) < 260;
                int baseY = baseline + rnd.Next(-35, 55);
                // For example, ridge 0 outside the clearing gives rise (150..339) * 0.7, roughly
                // 105 to 237.
                double rise = (150 + rnd.Next(190)) * (0.7 + far * 0.7) * (cleared ? .5 : 1);
                double breadth = 3 + far * 9;
                int lean = rnd.Next(-40, 40);
                var crown = new Point(x + lean, baseY - rise);
                var bank = new StreamGeometry();
                using (var g = bank.Open())
                {
                    g.BeginFigure(new(x - breadth, baseY), true, true);
                    g.BezierTo(new(x + 5, baseY - rise * .4), new(crown.X - 3, crown.Y + rise * .2), crown, true, false);
                    g.BezierTo(new(crown.X + 5, crown.Y + rise * .4), new(x + breadth, baseY - rise * .2), new(x + breadth, baseY), true, false);
                }
                dc.DrawGeometry(Brush(Mix(ridgeColor, green, .25)), null, bank);
                // Any Pattern other than exactly "forest" takes the radial branch.
                if (scene.Pattern == "forest")
                {
                    for (int stem = 0; stem < 9; stem++)
                    {
                        // Stem pairs step down from the crown, from 5% to 65% of rise, and widen
                        // from 6% to about 24% of rise.
                        double yy = crown.Y + rise * (.05 + stem * .075);
                        double span = rise * (.06 + stem * .023);
                        DrawLeaf(new(crown.X, yy), new(crown.X - span, yy + span * .7), span * .25, ridgeColor);
                        DrawLeaf(new(crown.X, yy), new(crown.X + span, yy + span * .7), span * .25, ridgeColor);
                    }
                }
                else
                {
                    // A compact radial rather than a long jagged line.
                    for (int spoke = 0; spoke < 5; spoke++)
                    {
                        // Angles run from 1.1π to 1.94π; with y pointing down, their sines are
                        // negative, so the spokes fan upward.
                        double a = Math.PI * (1.1 + spoke * .21);
                        double rx = 28 + far * 55 + rnd.Next(20);
                        var hub = new Point(crown.X + Math.Cos(a) * rx, crown.Y + Math.Sin(a) * rx);
                        dc.DrawLine(new Pen(Brush(ridgeColor), 1.4 + far * 2), new(crown.X, crown.Y + 45), hub);
                        for (int leaf = 0; leaf < 6 + scene.Detail * 6; leaf++)
                        {
                            double xx = hub.X + rnd.Next(-25, 25) * (1 + far), yy = hub.Y + rnd.Next(-15, 20);
                            DrawLeaf(new(xx, yy + 10), new(xx + rnd.Next(-22, 22), yy - 20 - far * 20), 10 + far * 10, Mix(ridgeColor, mist, rnd.NextDouble() * .06));
                        }
                    }
                }
            }
            // Haze alpha drops from 25 to 13 over the four ridges.
            var haze = mist with { A = (byte)(25 - ridge * 4) };
            dc.DrawEllipse(new RadialGradientBrush(haze, haze with { A = 0 }), null, new(850, baseline - 30), 960, 140);
        }

        // Forward waterway, lightly ripple-treated.
        var canal = new StreamGeometry();
        using (var g = canal.Open())
        {
            // The closed figure runs from a point at y 565 down to the bottom edge between x 655
            // and 1120 and back up.
            g.BeginFigure(new(860, 565), true, true);
            g.BezierTo(new(910, 660), new(620, 710), new(655, 900), true, false);
            g.LineTo(new(1120, 900), true, false);
            g.BezierTo(new(710, 730), new(1010, 650), new(860, 565), true, false);
        }
        dc.DrawGeometry(new LinearGradientBrush(mist, Mix(green, sky, .22), 90) { Opacity = .72 }, null, canal);
        for (int wave = 0; wave < 34; wave++)
        {
            // Ripples sit 9 units apart from y 590 to 887, and each one is 4 units wider than the
            // one above it.
            int y = 590 + wave * 9;
            double x = 850 + Math.Sin(wave * .19) * 45;
            dc.DrawLine(new Pen(Brush(mist, .08 + rnd.NextDouble() * .12), 1), new(x - 7 - wave * 2, y), new(x + 18 + wave * 2, y));
        }

        // Continuous trunks from the bottom edge fill the outer framing columns,
        // with canopy leaves and thin clipped-leaf silhouettes overlapping them.
        foreach (var side in new[] { -1, 1 })
        {
            // side -1 is the left trunk, side 1 the right; side also mirrors the curve offsets.
            double baseX = side == -1 ? 98 : 1510;
            var darkGreen = Mix(green, Colors.Black, .48);
            var trunk = new StreamGeometry();
            using (var g = trunk.Open())
            {
                // The trunk reaches past both the bottom and top edges, so it reads as continuous.
                g.BeginFigure(new(baseX - 52, 940), true, true);
                g.BezierTo(new(baseX + side * 50, 550), new(baseX - side * 85, 190), new(baseX - side * 15, -70), true, false);
                g.LineTo(new(baseX + 45, -70), true, false);
                g.BezierTo(new(baseX + 8, 300), new(baseX + side * 95, 650), new(baseX + 62, 940), true, false);
            }
            dc.DrawGeometry(Brush(darkGreen), null, trunk);
            for (int strip = 0; strip < 6; strip++)
            {
                double x = baseX - side * (65 + strip * 41);
                var hatch = new StreamGeometry();
                using (var g = hatch.Open())
                {
                    g.BeginFigure(new(x, -10), false, false);
                    g.BezierTo(new(x + side * 50, 90), new(x - side * 70, 250), new(x + side * 8, 200 + strip * 32), true, false);
                }
                dc.DrawGeometry(null, new Pen(Brush(darkGreen, .68), 1 + strip % 3), hatch);
            }
            for (int branch = 0; branch < 11; branch++)
            {
                // Branches 0–4 sprout near the top at y 38, and branches 5–10 near the bottom at y
                // 885.
                var heart = new Point(baseX - side * 25, branch < 5 ? 38 : 885);
                double angle = (branch < 5 ? -.1 + branch * .3 : -2.8 + (branch - 5) * .28) + (side == 1 ? -Math.PI / 5 : 0);
                int length = 180 + rnd.Next(210);
                int fanSide = side == -1 ? 1 : -1;
                // fanSide combined with Math.Abs(cos) makes every tip extend toward the centre
                // horizontally; the heart-to-tip distance equals length exactly, because
                // |cos|²+sin² = 1.
                var tip = new Point(heart.X + fanSide * Math.Abs(Math.Cos(angle)) * length, heart.Y + Math.Sin(angle) * length);
                dc.DrawLine(new Pen(Brush(darkGreen), 2), heart, tip);
                for (int n = 1; n <= 13; n++)
                {
                    // t runs 1/14..13/14, skipping the ends, and the sine makes blades longest
                    // mid-branch and shortest near heart and tip.
                    double t = n / 14.0;
                    var point = new Point(heart.X + (tip.X - heart.X) * t, heart.Y + (tip.Y - heart.Y) * t);
                    double blade = Math.Sin(t * Math.PI) * (35 + length * .13);
                    // Each leaf points 11% of the branch vector forward, plus blade units along
                    // the branch's unit perpendicular, with leafSide choosing which side.
                    foreach (int leafSide in new[] { -1, 1 })
                        DrawLeaf(point, new(point.X + (tip.X - heart.X) * .11 + leafSide * (tip.Y - heart.Y) / length * blade, point.Y + (tip.Y - heart.Y) * .11 - leafSide * (tip.X - heart.X) / length * blade), blade * .2, Mix(darkGreen, green, branch % 3 * .22), true);
                }
            }
        }

        foreach (var slantX in new[] { 900, 930, 960, 990 })
        {
            var streak = new StreamGeometry();
            using (var g = streak.Open())
            {
                // Integer division turns slantX into steps 0..3, so the bottom edges start at x
                // 530, 595, 660 and 725.
                g.BeginFigure(new(slantX, -40), true, true); g.LineTo(new(530 + (slantX - 900) / 30 * 65, 780), true, false); g.LineTo(new(620 + (slantX - 900) / 30 * 65, 780), true, false);
            }
            // Glow scales the streak opacity linearly, and Glow 0 makes the streaks invisible.
            dc.DrawGeometry(new LinearGradientBrush(mist, Colors.Transparent, 90) { Opacity = .035 * scene.Glow }, null, streak);
        }
        dc.Pop();

        void DrawLeaf(Point from, Point to, double breadth, Color color, bool vein = false)
        {
            double dx = to.X - from.X, dy = to.Y - from.Y;
            // Clamping to 1 avoids dividing by zero when from equals to.
            double len = Math.Max(1, Math.Sqrt(dx*dx + dy*dy));
            // (px, py) is the direction perpendicular to the leaf axis, with length equal to
            // breadth.
            double px = -dy / len * breadth, py = dx / len * breadth;
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(from, true, true);
                g.BezierTo(new(from.X + dx*.25 + px, from.Y + dy*.25 + py), new(from.X + dx*.7 + px, from.Y + dy*.7 + py), to, true, false);
                // The return edge bulges only 70% as far on the opposite side, which makes the
                // leaf asymmetric.
                g.BezierTo(new(from.X + dx*.75 - px*.7, from.Y + dy*.75 - py*.7), new(from.X + dx*.2 - px*.7, from.Y + dy*.2 - py*.7), from, true, false);
            }
            dc.DrawGeometry(Brush(color), null, geometry);
            if (vein) dc.DrawLine(new Pen(Brush(Mix(color, mist, .2), .5), .8), from, to);
        }
    }

    /// <summary>
    /// Linear interpolation per channel: t=0 returns a, t=1 returns b, and fractions truncate; the
    /// result is always opaque because FromRgb ignores both alphas.
    /// </summary>
    internal static Color Mix(Color a, Color b, double t) => Color.FromRgb((byte)(a.R + (b.R - a.R)*t), (byte)(a.G + (b.G - a.G)*t), (byte)(a.B + (b.B - a.B)*t));

    internal static Brush Brush(Color c, double opacity = 1) => new SolidColorBrush(c) { Opacity = opacity };
}
