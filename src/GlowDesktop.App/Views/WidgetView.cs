/*
 * Draws one desktop widget as a WPF element in a fixed design space of spec.Width × 1600 by
 * spec.Height × 900 units, scaled uniformly and centred in the element's actual size. Each render
 * replays a frozen DrawingGroup that DrawStatic builds on demand from the surface, title,
 * kind-specific body and layers, then draws the moving spectrum, radar or orbital-clock parts on
 * top. Telemetry PropertyChanged and Frame events, attached only while the element is loaded and
 * visible, either discard that cached drawing or just request a repaint. Brushes and formatted
 * text are memoised so repeated frames reuse them, and colours and fonts come from the resolved
 * WidgetDesign with the theme palette as fallback.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using GlowDesktop.Core;
using GlowDesktop.App.Services;

namespace GlowDesktop.App.Views;

/// <summary>Resolution-independent widget rendering surface.</summary>
public sealed class WidgetView : FrameworkElement
{
    private readonly WidgetSpec spec;
    private readonly ThemeManifest theme;
    private readonly TelemetryService telemetry;
    /// <summary>
    /// Resolved once in the constructor; every colour, variant and motion decision below reads from
    /// it.
    /// </summary>
    private readonly WidgetDesign design;
    /// <summary>
    /// Fixed at construction, so Subscribe and Unsubscribe always attach and detach the Frame
    /// handler in matching pairs.
    /// </summary>
    private readonly bool animate;
    /// <summary>
    /// Loaded and IsVisibleChanged can both call Subscribe, so this flag keeps handlers from being
    /// attached twice or removed when absent.
    /// </summary>
    private bool subscribed;

    /// <summary>
    /// An explicit AccentColor wins; otherwise the keyword "secondary" or "foreground" picks that
    /// palette entry, and any other value, null included, falls back to the theme accent.
    /// </summary>
    private string Accent => design.AccentColor ?? (design.Accent == "secondary" ? theme.Palette.Secondary : design.Accent == "foreground" ? theme.Palette.Foreground : theme.Palette.Accent);

    private string Fg => design.Foreground ?? theme.Palette.Foreground;
    private string Muted => design.Muted ?? theme.Palette.Muted;

    /// <summary>
    /// Design padding applies whenever the surface is anything but "none" (a null Surface also
    /// counts) or an explicit background is set; a bare widget gets a fixed 4 units.
    /// </summary>
    private double Padding => design.Surface is not "none" || design.Background is not null ? design.Padding : 4;

    /// <summary>
    /// OnRender and DrawStatic both shift content down by this height, so hiding the title gives
    /// its 25 units back to the body.
    /// </summary>
    private double TitleHeight => design.ShowTitle ? 25 : 0;

    /// <summary>
    /// With motion "none" the phase stays at 0, freezing spectrum, radar and breathing effects at
    /// their starting pose.
    /// </summary>
    private double Phase => design.Motion == "none" ? 0 : telemetry.Phase;

    // Brushes and formatted text are reused across renders.
    private readonly Dictionary<string, System.Windows.Media.Brush> brushes = new();
    /// <summary>
    /// Keyed by every input that affects layout; see Text for the key and the size bound.
    /// </summary>
    private readonly Dictionary<string, FormattedText> texts = new();
    /// <summary>
    /// Null means OnRender must rebuild it; Changed and Frame clear it when the static content has
    /// to change.
    /// </summary>
    private DrawingGroup? staticDrawing;

    public WidgetView(WidgetSpec spec, ThemeManifest theme, TelemetryService telemetry)
    {
        this.spec = spec;
        this.theme = theme;
        this.telemetry = telemetry;
        // Resolution happens once, so design changes need a new view.
        design = DesignCatalog.Resolve(spec);
        animate = design.Motion != "none";
        // Keeps layers and drawing that overshoot the design area from painting outside the
        // element.
        ClipToBounds = true;
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
        // Hiding the widget detaches it from telemetry even while it stays loaded; showing it
        // again reattaches only if it is loaded.
        IsVisibleChanged += (_, _) => { if (IsVisible && IsLoaded) Subscribe(); else Unsubscribe(); };
        // Screen readers hear title, kind and variant joined by commas, e.g. "Time, clock,
        // analog".
        AutomationProperties.SetName(this, $"{spec.Title}, {spec.Kind}, {design.Variant}");
    }

    private void Subscribe()
    {
        // Guarded so repeated Loaded and visibility events stay idempotent.
        if (subscribed) return;
        subscribed = true;
        telemetry.PropertyChanged += Changed;
        // Widgets without motion never get per-frame repaints; they redraw only on property
        // changes.
        if (animate) telemetry.Frame += Frame;
        // Widgets whose behaviour type is "junk" ask telemetry to observe junk only while
        // attached; Unsubscribe sends the matching false.
        if (WidgetBehaviors.Resolve(spec).Type == "junk") telemetry.ObserveJunk(true);
        // Requests a render as soon as the widget is attached.
        InvalidateVisual();
    }

    private void Unsubscribe()
    {
        // Mirrors Subscribe so each handler is removed exactly once.
        if (!subscribed) return;
        subscribed = false;
        telemetry.PropertyChanged -= Changed;
        if (animate) telemetry.Frame -= Frame;
        if (WidgetBehaviors.Resolve(spec).Type == "junk") telemetry.ObserveJunk(false);
    }

    /// <summary>
    /// Decides whether a telemetry change needs the cached static drawing rebuilt or only a
    /// repaint.
    /// </summary>
    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (spec.Kind)
        {
            // These kinds draw telemetry or time inside the static drawing, so they fall through
            // to clearing the cache.
            case "clock": case "performance": case "calendar": case "network":
            case "utility": case "countdown": case "junk":
                break;
            default:
                // For other kinds, if no layer has a binding other than "none" (or there are no
                // layers), the static content cannot depend on telemetry, so only a repaint is
                // requested and the cache is kept.
                if (design.Layers?.Any(l => l.Binding != "none") is not true) { InvalidateVisual(); return; }
                break;
        }
        // Forces DrawStatic to run again on the next OnRender.
        staticDrawing = null;
        InvalidateVisual();
    }

    private void Frame(object? sender, EventArgs e)
    {
        // Content layers live in the static drawing, so rebuild it every frame.
        if (design.Layers?.Any(l => l.Type == "content") is true) staticDrawing = null;
        // Every frame repaints at least the animated parts drawn directly in OnRender.
        InvalidateVisual();
    }

    // Geometry-space brushes and pens, cached by (color, opacity).
    private System.Windows.Media.Brush B(string color, double opacity = 1.0)
    {
        // Opacity is appended with three decimals in the invariant culture so the key does not
        // vary by locale; opacity .35 appends "0.350", and opacities equal to three decimals share
        // one brush.
        var key = color + opacity.ToString("0.000", CultureInfo.InvariantCulture);
        if (!brushes.TryGetValue(key, out var brush))
        {
            // Only cache misses reach WallpaperRenderer; later calls return the same brush
            // instance.
            brush = WallpaperRenderer.Brush(color, opacity);
            brushes[key] = brush;
        }
        return brush;
    }

    /// <summary>
    /// The pen is created on each call around the cached brush.
    /// </summary>
    private Pen P(string color, double thickness = 1, double opacity = 1) => new(B(color, opacity), thickness);

    // Formatted text cached by content + style, so a frame reuses the previous layout.
    private void Text(DrawingContext dc, string value, double size, string color, double x, double y, double width,
        bool center = false, bool bold = false, string? font = null, double maxHeight = double.PositiveInfinity)
    {
        // A degenerate area has nothing to draw.
        if (width < 1 || maxHeight < 1) return;
        // The key below uses the scaled size, so scale changes produce separate entries.
        size *= design.Scale;     // widget-local scale: the text inside the frame grows too
        // Any change of text, such as a clock's digits, creates a new entry; identical calls in
        // later frames reuse the laid-out text.
        var key = $"{value}|{size}|{color}|{width}|{center}|{bold}|{font}|{maxHeight}";
        if (!texts.TryGetValue(key, out var text))
        {
            // The font is chosen as the explicit argument first, then the design font, then the
            // theme font, each resolved through FontCatalog.
            text = new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontCatalog.Resolve(font ?? design.Font ?? theme.Font), FontStyles.Normal,
                    bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                size, B(color), 1)
            {
                // FormattedText needs a positive width; the guard above already rejects widths
                // under 1.
                MaxTextWidth = Math.Max(1, width),
                TextAlignment = center ? System.Windows.TextAlignment.Center : System.Windows.TextAlignment.Left,
                Trimming = TextTrimming.CharacterEllipsis
            };
            // The height never drops below one line of 1.35 × size, so a tight box still shows a
            // trimmed line: size 10 with maxHeight 8 gives 13.5.
            if (double.IsFinite(maxHeight)) text.MaxTextHeight = Math.Max(size * 1.35, maxHeight);
            // Once more than 256 entries exist the whole cache is dropped before adding, so it
            // never grows past 257.
            if (texts.Count > 256) texts.Clear();       // bound the cache if a caller sends endless variety
            texts[key] = text;
        }
        dc.DrawText(text, new Point(x, y));
    }

    private void Line(DrawingContext dc, double x1, double y1, double x2, double y2, string color, double thickness = 1, double opacity = 1)
        => dc.DrawLine(P(color, thickness, opacity), new Point(x1, y1), new Point(x2, y2));

    /// <summary>
    /// Angles are in degrees measured from the positive X axis and grow clockwise on screen because
    /// Y points down; -90 is twelve o'clock.
    /// </summary>
    private void Arc(DrawingContext dc, Point center, double radius, double start, double sweep, string color, double thickness, double opacity = 1)
    {
        Point At(double a) => new(center.X + Math.Cos(a * Math.PI / 180) * radius, center.Y + Math.Sin(a * Math.PI / 180) * radius);
        if (radius <= 0) return;
        // ArcTo draws nothing when start and end coincide, so a full circle is capped at 359.9°
        // and a zero sweep becomes 0.01°.
        sweep = Math.Clamp(sweep, 0.01, 359.9);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(At(start), false, false);
            // The large-arc flag must follow the sweep, or sweeps over 180° would take the shorter
            // arc between the same points.
            context.ArcTo(At(start + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true, false);
        }
        // Round caps make short progress arcs appear as dots rather than vanishing.
        dc.DrawGeometry(null, new Pen(B(color, opacity), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Before layout the sizes are zero and the scale below would be zero or undefined.
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // A cell smaller than 200 × 120 units is scaled up uniformly to keep its proportions.
        double fullW = spec.Width * 1600, fullH = spec.Height * 900;
        // Small cells grow uniformly: width and height .1 give 160 × 90, ratios 1.25 and 1.333, so
        // autoScale 1.333 yields 213.3 × 120.
        double autoScale = Math.Max(1, Math.Max(200 / fullW, 120 / fullH));
        fullW *= autoScale; fullH *= autoScale;
        // The smaller ratio fits the whole design area inside the element, letterboxing the other
        // axis.
        double baseScale = Math.Min(ActualWidth / fullW, ActualHeight / fullH);
        // Centres the scaled design area in whatever space is left over.
        dc.PushTransform(new TranslateTransform((ActualWidth - fullW * baseScale) / 2, (ActualHeight - fullH * baseScale) / 2));
        dc.PushTransform(new ScaleTransform(baseScale, baseScale));
        // Breathing applies with motion "breathe", or to any animated widget except spectrum,
        // radar and the orbital variant, which move on their own.
        bool breathe = design.Motion == "breathe" || (animate && spec.Kind != "spectrum" && spec.Kind != "radar" && design.Variant != "orbital");
        // Opacity oscillates between .84 and 1.0 with the phase.
        if (breathe) dc.PushOpacity(0.92 + 0.08 * Math.Sin(Phase * 0.8));

        // Geometry, borders and idle layer content are painted once into a frozen
        // DrawingGroup and replayed; only the animated parts are drawn every frame.
        if (staticDrawing is null)
        {
            staticDrawing = new DrawingGroup();
            using (var staticDc = staticDrawing.Open()) DrawStatic(staticDc, fullW, fullH);
            // Freezing lets WPF replay the recorded drawing without tracking changes.
            staticDrawing.Freeze();
        }
        dc.DrawDrawing(staticDrawing);

        double p = Padding;
        // The content area excludes padding on both sides and the title row, matching DrawStatic's
        // body area.
        double w = fullW - p * 2, h = fullH - p * 2 - TitleHeight;
        dc.PushTransform(new TranslateTransform(p, p + TitleHeight));
        if (design.Composition != "custom")
        {
            if (spec.Kind == "spectrum") Spectrum(dc, w, h);
            else if (spec.Kind == "radar") RadarMotion(dc, w, h);
            else if (spec.Kind == "clock" && design.Variant == "orbital") Arc(dc, new Point(w / 2, h / 2 - 4), Math.Min(w * .43, h * .43) + 8, Phase * 9 - 90, 66, theme.Palette.Secondary, 1.5, .65);
        }
        // Pops in reverse order of pushing: content offset, optional opacity, scale, then
        // centring; the counts must match.
        dc.Pop();

        if (breathe) dc.Pop();
        dc.Pop();
        dc.Pop();
    }

    // Everything that does not animate, in geometry space: the surface (background, border),
    // the title, the built-in body and the layers.
    private void DrawStatic(DrawingContext dc, double fullW, double fullH)
    {
        // Painted first so every other element sits on top; its own translucency is pushed and
        // popped inside Surface.
        Surface(dc, fullW, fullH);
        // Content opacity covers title, body and layers and is popped at the end of either path.
        dc.PushOpacity(design.ContentOpacity);
        // In this path the layers do all the drawing; DrawContent is passed so a layer can place
        // the built-in body inside its own rectangle.
        if (design.Composition == "custom" || spec.Kind == "custom")
        {
            if (design.ShowTitle)
            {
                Text(dc, spec.Title.ToUpperInvariant(), 10, Muted, Padding, Padding, fullW - Padding * 2);
                dc.PushTransform(new TranslateTransform(Padding, Padding + TitleHeight));
                // Layers get the padded area below the title, with the origin moved to its corner.
                LayerRenderer.Draw(dc, design.Layers, fullW - Padding * 2, fullH - Padding * 2 - TitleHeight, theme, design, telemetry, spec, DrawContent);
                dc.Pop();
            }
            else
            {
                // Without a title the layers get the full, unpadded widget area.
                LayerRenderer.Draw(dc, design.Layers, fullW, fullH, theme, design, telemetry, spec, DrawContent);
            }
            dc.Pop();
            return;
        }
        double p = Padding, w = fullW - p * 2, h = fullH - p * 2;
        dc.PushTransform(new TranslateTransform(p, p));
        // A calendar titled with exactly four digits shows the current year instead, so a
        // year-number title stays current.
        string title = spec.Kind == "calendar" && spec.Title.Length == 4 && spec.Title.All(char.IsDigit) ? DateTime.Now.Year.ToString() : spec.Title;
        if (design.ShowTitle) Text(dc, title.ToUpperInvariant(), 10, Muted, 0, 0, w, font: "Segoe UI", maxHeight: 16);
        // Body kinds draw from the origin below the title, in the remaining height.
        dc.PushTransform(new TranslateTransform(0, TitleHeight)); h -= TitleHeight;
        // Kinds not listed draw no body here; spectrum is drawn only in OnRender, and radar draws
        // its static rings here with the sweep added in OnRender.
        switch (spec.Kind)
        {
            case "clock": Clock(dc, w, h); break;
            case "performance": Performance(dc, w, h); break;
            case "calendar": Calendar(dc, w, h); break;
            case "note": Note(dc, w, h); break;
            case "network": Network(dc, w, h); break;
            case "radar": Radar(dc, w, h); break;
            case "utility": case "countdown": case "junk": Utility(dc, w, h); break;
        }
        dc.Pop();
        // These two pops undo the padding and title offsets, so overlay layers below use the full
        // widget area.
        dc.Pop();
        // Overlay layers are painted over the built-in body but still under the content opacity.
        if (design.Composition == "overlay") LayerRenderer.Draw(dc, design.Layers, fullW, fullH, theme, design, telemetry, spec, DrawContent);
        dc.Pop();
    }

    /// <summary>
    /// Called back by LayerRenderer with a target rectangle; unlike DrawStatic it also draws
    /// spectrum and radar motion, which is why Frame clears the static drawing when a content layer
    /// exists.
    /// </summary>
    internal void DrawContent(DrawingContext dc, Rect rect)
    {
        dc.PushTransform(new TranslateTransform(rect.X, rect.Y));
        double w = rect.Width, h = rect.Height;
        switch (spec.Kind)
        {
            case "clock": Clock(dc, w, h); break;
            case "performance": Performance(dc, w, h); break;
            case "calendar": Calendar(dc, w, h); break;
            case "note": Note(dc, w, h); break;
            case "network": Network(dc, w, h); break;
            case "spectrum": Spectrum(dc, w, h); break;
            case "radar": Radar(dc, w, h); RadarMotion(dc, w, h); break;
            case "junk": case "utility": case "countdown": Utility(dc, w, h); break;
            // Custom widgets show a reading only when their behaviour has a type other than
            // "none".
            case "custom": if (WidgetBehaviors.Resolve(spec).Type != "none") Utility(dc, w, h); break;
        }
        dc.Pop();
    }

    private void Utility(DrawingContext dc, double w, double h)
    {
        var behavior = WidgetBehaviors.Resolve(spec);
        var reading = WidgetData.Read(spec, telemetry);
        // Checklists list items with checkboxes and show the reading's value as a completion
        // summary.
        if (behavior.Type == "checklist")
        {
            var items = behavior.Items ?? [];
            // Rows are at most 33 units and leave one row spare for the summary: h 200 with 5
            // items gives 200 / 6 = 33.3, capped to 33.
            double rowH = Math.Min(33, h / Math.Max(2, items.Count + 1));
            for (int i = 0; i < items.Count; i++)
            {
                double y = i * rowH;
                dc.DrawRoundedRectangle(items[i].Done ? B(Accent, .8) : null, P(Accent, 1, .7), new Rect(0, y + 4, 12, 12), 4, 4);
                Text(dc, items[i].Text, Math.Min(15, rowH * .6), items[i].Done ? Muted : Fg, 23, y, w - 23, maxHeight: rowH);
                // Done items get a strike-through line across their text.
                if (items[i].Done) Line(dc, 23, y + 12, w, y + 12, Muted, .7, .5);
            }
            Text(dc, $"{reading.Value} COMPLETE", 10, Accent, 0, Math.Max(0, h - 20), w);
            return;
        }
        bool gauge = design.Variant is "dial" or "gauge";
        // The dial needs more than 100 units of height; "junk" and "uptime" readings never use it
        // and fall to the plain layout.
        if (gauge && behavior.Type is not "junk" and not "uptime" && h > 100)
        {
            double r = Math.Min(h * .35, w * .27); Point c = new(w / 2, h * .43);
            // Forty-eight ticks every 7.5°, starting at twelve o'clock, 9 units outside the ring;
            // every fourth is 6 units long, the rest 3.
            for (int i = 0; i < 48; i++) { double a = (i * 7.5 - 90) * Math.PI / 180, radial = r + 9; Line(dc, c.X + Math.Cos(a) * radial, c.Y + Math.Sin(a) * radial, c.X + Math.Cos(a) * (radial + (i % 4 == 0 ? 6 : 3)), c.Y + Math.Sin(a) * (radial + (i % 4 == 0 ? 6 : 3)), Accent, 1, .35); }
            Arc(dc, c, r, -90, 359.9, Muted, 3, .15);
            // Skipped at zero because Arc would still turn a zero sweep into a round-capped dot; a
            // progress of .5 sweeps 179.95°.
            if (reading.Progress > 0) Arc(dc, c, r, -90, reading.Progress * 359.9, Accent, 3);
            // Longer values get smaller text: width 300 with "42%" uses max(5, 3) = 5, so 300 / 5
            // × 1.25 = 75, capped at 38.
            Text(dc, reading.Value, Math.Min(38, w / Math.Max(5, reading.Value.Length) * 1.25), Fg, 0, c.Y - 25, w, true);
        }
        else
        {
            if (design.Variant is "tiles" or "ledger")
            {
                dc.DrawRoundedRectangle(B(Accent, .08), P(Accent, .7, .3), new Rect(0, h * .12, w, h * .53), 14, 14);
                Line(dc, w * .06, h * .69, w * .94, h * .69, Accent, 1, .35);
            }
            // The value is centred unless the variant is "poster", sized by height, length and a
            // 62-unit cap.
            Text(dc, reading.Value, Math.Min(h * .32, Math.Min(62, w / Math.Max(5, reading.Value.Length) * 1.4)), Fg, 0, h * .18, w, design.Variant != "poster", true);
            // The bar's width is proportional to progress; "junk" and "uptime" readings never show
            // one.
            if (behavior.Type is not "junk" and not "uptime" && reading.Progress > 0)
                dc.DrawRoundedRectangle(B(Accent), null, new Rect(0, h * .68, w * reading.Progress, 3), 2, 2);
        }
        // Detail text is clamped to 9–12 units and confined to the bottom 18% of the body.
        Text(dc, reading.Detail, Math.Clamp(h * .065, 9, 12), Muted, 0, h * .82, w, design.Variant != "poster", maxHeight: h * .18);
    }


    // Translucency belongs to the surface only, so title and content never fade.
    private void Surface(DrawingContext dc, double w, double h)
    {
        // BackgroundOpacity, when set, overrides the general opacity for the surface only.
        dc.PushOpacity(design.BackgroundOpacity ?? design.Opacity);
        // The finally keeps pushes and pops balanced even if painting throws.
        try { SurfacePaint(dc, w, h); }
        finally { dc.Pop(); }
    }

    private void SurfacePaint(DrawingContext dc, double w, double h)
    {
        // The half-unit inset keeps a one-unit stroke inside the clipped bounds.
        var rect = new Rect(.5, .5, w - 1, h - 1);
        // An explicit background or a "solid" surface uses one rounded fill; the default accent
        // border is drawn at .3 opacity, an explicit border colour at full.
        if (design.Background is not null || design.Surface == "solid")
        {
            dc.DrawRoundedRectangle(B(design.Background ?? theme.Palette.Surface), design.BorderWidth > 0 ? P(design.BorderColor ?? Accent, design.BorderWidth, design.BorderColor is null ? .3 : 1) : null, rect, design.Radius, design.Radius);
            return;
        }
        switch (design.Surface)
        {
            case "glass":
                // Glass blends the surface colour into the background colour along a 65° gradient.
                var glass = new LinearGradientBrush(WallpaperRenderer.Color(theme.Palette.Surface), WallpaperRenderer.Color(theme.Palette.Background), 65) { Opacity = 1 };
                dc.DrawRoundedRectangle(glass, P(design.BorderColor ?? Accent, design.BorderWidth, .35), rect, design.Radius, design.Radius);
                // A faint highlight along the top edge, inset 22 units from each corner.
                Line(dc, 22, 1, w - 22, 1, Fg, 1, .2);
                break;
            case "paper":
                dc.DrawRoundedRectangle(B(theme.Palette.Surface), P(design.BorderColor ?? Muted, design.BorderWidth, .25), rect, design.Radius, design.Radius);
                break;
            case "outline":
                dc.DrawRoundedRectangle(null, P(design.BorderColor ?? Accent, design.BorderWidth, .65), rect, design.Radius, design.Radius);
                break;
            case "hud":
                // HUD draws a half-opaque plain rectangle, then 18-unit corner brackets.
                dc.DrawRectangle(B(theme.Palette.Surface, .5), null, rect);
                foreach (var left in new[] { 1d, w - 1 })
                    foreach (var top in new[] { 1d, h - 1 })
                    {
                        // Coordinates below 2 mark the left or top edge, so each bracket arm
                        // points inward from its corner.
                        Line(dc, left, top, left + (left < 2 ? 18 : -18), top, Accent, 1.5, .8);
                        Line(dc, left, top, left, top + (top < 2 ? 18 : -18), Accent, 1.5, .8);
                    }
                break;
        }
    }

    private void Clock(DrawingContext dc, double w, double h)
    {
        // Local time is read while the static drawing is recorded, so the face changes only when
        // Changed clears the cache.
        var now = DateTime.Now;
        if (design.Variant is "orbital" or "analog")
        {
            double r = Math.Min(w * .43, h * .43); Point c = new(w / 2, h / 2 - 4);
            // Angles are degrees clockwise from twelve o'clock, hence sine for X and negative
            // cosine for Y.
            void Hand(double angle, double length, string color, double thickness)
            {
                double t = angle * Math.PI / 180;
                Line(dc, c.X, c.Y, c.X + Math.Sin(t) * length, c.Y - Math.Cos(t) * length, color, thickness);
            }
            dc.DrawEllipse(B(theme.Palette.Background, .18), P(Accent, 1, .22), c, r, r);
            // Sixty ticks 6° apart; every fifth is longer (11 units against 4), brighter and
            // thicker.
            for (int i = 0; i < 60; i++)
            {
                double a = i * Math.PI / 30, inner = r - (i % 5 == 0 ? 11 : 4);
                Line(dc, c.X + Math.Sin(a) * inner, c.Y - Math.Cos(a) * inner, c.X + Math.Sin(a) * r, c.Y - Math.Cos(a) * r, i % 5 == 0 ? Fg : Muted, i % 5 == 0 ? 1.4 : .7, i % 5 == 0 ? .7 : .35);
            }
            if (design.Variant == "analog")
            {
                Text(dc, "12", 12, Muted, c.X - 20, c.Y - r + 18, 40, true);
                // The hour hand moves 30° per hour plus .5° per minute: 3:30 gives 90 + 15 = 105°.
                Hand(now.Hour * 30 + now.Minute * .5, r * .49, Fg, 4);
                Hand(now.Minute * 6 + now.Second * .1, r * .72, Fg, 2.5);
                Hand(now.Second * 6, r * .79, Accent, 1);
                dc.DrawEllipse(B(Accent), null, c, 4, 4);
                Text(dc, now.ToString("ddd / dd").ToUpperInvariant(), 10, Muted, c.X - r * .7, c.Y + r * .37, r * 1.4, true, font: "Segoe UI");
            }
            else
            {
                // The arc grows 6° per minute from the top; at minute 0 Arc turns the zero sweep
                // into a dot.
                Arc(dc, c, r - 14, -90, now.Minute * 6, Accent, 2.5);
                Text(dc, telemetry.Clock, r * .43, Fg, c.X - r * .83, c.Y - r * .31, r * 1.66, true);
                Text(dc, now.ToString("ddd, dd MMM").ToUpperInvariant(), 10, Accent, c.X - r * .8, c.Y + r * .25, r * 1.6, true, font: "Segoe UI");
            }
        }
        else if (design.Variant == "stacked")
        {
            double size = Math.Min(w * .62, h * .34);
            // Hours and minutes are stacked with an accent rule between them at 43% of the height.
            Text(dc, now.ToString("HH"), size, Fg, 0, 0, w); Line(dc, 0, h * .43, w * .8, h * .43, Accent, 1, .6); Text(dc, now.ToString("mm"), size, Accent, 0, h * .44, w);
            Text(dc, now.ToString("ddd · dd MMM").ToUpperInvariant(), 11, Muted, 0, h - 20, w, font: "Segoe UI");
        }
        else if (design.Variant == "split")
        {
            double size = Math.Min(w * .29, h * .62);
            // Hours and minutes sit in two columns either side of a thin vertical divider.
            Text(dc, now.ToString("HH"), size, Fg, 0, h * .05, w * .45, true); Text(dc, now.ToString("mm"), size, Accent, w * .53, h * .05, w * .46, true); Line(dc, w * .49, h * .16, w * .49, h * .72, Accent, 1, .35);
            Text(dc, telemetry.Date.ToUpperInvariant(), 12, Muted, 0, h - 26, w, true, font: "Segoe UI");
        }
        else
        {
            // The default face sizes the time to about a third of the width or 68% of the height.
            double size = Math.Min(w / 3.03, h * .68);
            Text(dc, telemetry.Clock, size, Fg, -3, 0, w);
            // An accent underline tick anchors the time to the widget's left physical edge.
            Line(dc, 2, h - 30, 38, h - 30, Accent, 2);
            Text(dc, telemetry.Date.ToUpperInvariant(), 12, Muted, 52, h - 38, w - 52, font: "Segoe UI");
        }
    }

    private void Performance(DrawingContext dc, double w, double h)
    {
        var names = new[] { "CPU", "MEMORY", "DRIVE" };
        var values = new[] { telemetry.Cpu, telemetry.Memory, telemetry.Disk };
        // A value counts as available only when its label carries a percent sign (CPU must end
        // with one); otherwise a dash is shown and no ring is drawn.
        var have = new[] { telemetry.CpuLabel.EndsWith('%'), telemetry.MemoryLabel.Contains('%'), telemetry.DiskLabel.Contains('%') };
        if (design.Variant == "rings")
        {
            double r = Math.Min(w / 7.5, h * .28); double y = Math.Min(h * .4, r + 16);
            for (int i = 0; i < 3; i++)
            {
                Point c = new(w * (i + .5) / 3, y);
                dc.DrawEllipse(null, P(Muted, 4, .15), c, r, r);
                // 3.599° per percent, so 100% gives a 359.9° ring; memory uses the secondary
                // colour.
                if (have[i]) Arc(dc, c, r, -90, values[i] * 3.599, i == 1 ? theme.Palette.Secondary : Accent, 4);
                Text(dc, have[i] ? $"{values[i]:0}" : "—", r * .65, Fg, c.X - r, c.Y - r * .42, r * 2, true);
                Text(dc, names[i], 9, Muted, c.X - r * 1.3, y + r + 12, r * 2.6, true, font: "Segoe UI");
            }
            // The memory detail row appears only when more than 160 units of height remain.
            if (h > 160) { Line(dc, 0, h - 60, w, h - 60, Muted, 1, .15); Text(dc, "MEMORY IN USE", 9, Muted, 0, h - 44, w, font: "Segoe UI"); Text(dc, telemetry.MemoryLabel, 13, Fg, 0, h - 27, w); }
        }
        else if (design.Variant == "waveform")
        {
            Text(dc, have[0] ? telemetry.CpuLabel : "—", Math.Min(52, h * .27), Fg, 0, 0, w * .46);
            Text(dc, "CPU / LIVE", 9, Accent, w * .51, 8, w * .49, font: "Segoe UI");
            string mem = have[1] ? $"{telemetry.Memory:0}%" : "—", disk = have[2] ? $"{telemetry.Disk:0}%" : "—";
            Text(dc, $"RAM {mem}   DRIVE {disk}", 10, Muted, w * .51, 28, w * .49, font: "Segoe UI");
            // CPU history is charted against a fixed maximum of 100.
            Chart(dc, telemetry.CpuHistory, new Rect(0, h * .43, w, h * .42), 100, Accent, true);
            Text(dc, "CPU HISTORY · LAST 60 SECONDS", 9, Muted, 0, h - 12, w, font: "Segoe UI");
        }
        else
        {
            // Three metric rows, each at most 70 units tall.
            double row = Math.Min(70, h / 3);
            for (int i = 0; i < 3; i++)
            {
                double y = i * row;
                Text(dc, design.Variant == "terminal" ? $"0{i + 1} / {names[i]}" : names[i], 10, Muted, 0, y, w * .62, font: design.Variant == "terminal" ? "Consolas" : "Segoe UI");
                Text(dc, have[i] ? $"{values[i]:0}%" : "—", 18, Fg, w * .72, y - 5, w * .28);
                if (design.Variant == "terminal")
                {
                    // Twenty-four blocks across the width; block i lights when i < value × .24, so
                    // 50% lights blocks 0–11.
                    for (int block = 0; block < 24; block++) dc.DrawRectangle(B((block < values[i] * .24 && have[i]) ? Accent : Muted, (block < values[i] * .24 && have[i]) ? .8 : .13), null, new Rect(block * w / 24, y + 26, w / 24 - 3, 8));
                }
                else
                {
                    dc.DrawRoundedRectangle(B(Muted, .16), null, new Rect(0, y + 28, w, 3), 2, 2);
                    dc.DrawRoundedRectangle(B(i == 1 ? theme.Palette.Secondary : Accent), null, new Rect(0, y + 28, w * values[i] / 100, 3), 2, 2);
                }
            }
        }
    }


    private void Chart(DrawingContext dc, IReadOnlyList<double> values, Rect rect, double max, string color, bool grid)
    {
        // Three faint grid lines at the top, middle and bottom of the chart.
        if (grid) for (int i = 0; i < 3; i++) Line(dc, rect.Left, rect.Top + rect.Height * i / 2, rect.Right, rect.Top + rect.Height * i / 2, Muted, .8, .15);
        // A line needs at least two points; until then a placeholder message is shown.
        if (values.Count < 2) { Text(dc, "Collecting live samples…", 10, Muted, rect.X, rect.Y + rect.Height * .4, rect.Width); return; }
        var line = new StreamGeometry(); var area = new StreamGeometry(); var points = new List<Point>();
        // The newest sample sits at the right edge with width / 59 between samples, so 60 samples
        // span the width; Y is value / max clamped to 0–1, with max at least 1.
        for (int i = 0; i < values.Count; i++) points.Add(new Point(rect.Right - (values.Count - 1 - i) * rect.Width / 59, rect.Bottom - Math.Clamp(values[i] / Math.Max(1, max), 0, 1) * rect.Height));
        using (var context = line.Open()) { context.BeginFigure(points[0], false, false); context.PolyLineTo(points.Skip(1).ToArray(), true, false); }
        // The area runs from the bottom under the first point, through every point, to the
        // bottom-right corner, and is closed for filling.
        using (var context = area.Open()) { context.BeginFigure(new Point(points[0].X, rect.Bottom), true, true); context.PolyLineTo(points, true, false); context.LineTo(new Point(rect.Right, rect.Bottom), true, false); }
        // Faint fill first, then the line stroke over it.
        dc.DrawGeometry(B(color, .07), null, area);
        dc.DrawGeometry(null, P(color, 1.8, .9), line);
    }

    private void Calendar(DrawingContext dc, double w, double h)
    {
        var now = DateTime.Now;
        if (design.Variant == "month")
        {
            Text(dc, now.ToString("MMMM yyyy"), Math.Min(23, h * .12), Fg, 0, 0, w);
            // Seven rows share the height below the header: one for weekday letters and up to six
            // for weeks.
            double top = Math.Min(50, h * .22), cell = w / 7, row = (h - top) / 7;
            string[] days = ["M", "T", "W", "T", "F", "S", "S"];
            for (int i = 0; i < 7; i++) Text(dc, days[i], 10, Muted, i * cell, top, cell, true, font: "Segoe UI");
            // Converts .NET's Sunday-first DayOfWeek to a Monday-first column: Sunday (0) becomes
            // 6 and Monday (1) becomes 0.
            int first = ((int)new DateTime(now.Year, now.Month, 1).DayOfWeek + 6) % 7;
            for (int day = 1; day <= DateTime.DaysInMonth(now.Year, now.Month); day++)
            {
                int index = first + day - 1;
                // Day index splits into column (index mod 7) and week row (index / 7), offset past
                // the weekday row.
                double x = index % 7 * cell, y = top + row * (1 + index / 7);
                if (day == now.Day) dc.DrawEllipse(B(Accent), null, new Point(x + cell / 2, y + row * .45), Math.Min(cell, row) * .43, Math.Min(cell, row) * .43);
                // Today's number uses the background colour so it reads on the accent disc.
                Text(dc, day.ToString(), Math.Clamp(row * .43, 9, 15), day == now.Day ? theme.Palette.Background : Fg, x, y + row * .12, cell, true, font: "Segoe UI");
            }
        }
        else if (design.Variant == "strip")
        {
            // Steps back to this week's Monday using the same Monday-first conversion.
            var start = now.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            double cell = w / 7;
            for (int i = 0; i < 7; i++)
            {
                var day = start.AddDays(i); bool today = day.Date == now.Date; double x = i * cell;
                // Today gets a translucent pill at most 72 units tall.
                if (today) dc.DrawRoundedRectangle(B(Accent, .15), null, new Rect(x + 2, 0, cell - 4, Math.Min(72, h - 1)), 9, 9);
                Text(dc, day.ToString("ddd").ToUpperInvariant(), 9, today ? Accent : Muted, x, 8, cell, true, font: "Segoe UI");
                Text(dc, day.ToString("dd"), Math.Min(26, h * .31), today ? Fg : Muted, x, 30, cell, true);
            }
        }
        else
        {
            Text(dc, now.ToString("dd"), Math.Min(w * .48, h * .57), Fg, 0, -4, w);
            Text(dc, now.ToString("dddd").ToUpperInvariant(), 12, Accent, 0, h * .61, w, font: "Segoe UI");
            Text(dc, now.ToString("MMMM yyyy"), 13, Muted, 0, h * .79, w);
        }
    }

    private void Note(DrawingContext dc, double w, double h)
    {
        // The quote variant indents text 38 units to clear its large quote mark.
        double indent = design.Variant == "quote" ? 38 : 0;
        if (design.Variant == "quote") Text(dc, "“", 62, Accent, 0, -12, 45, font: "Georgia");
        if (design.Variant == "sticky") dc.DrawRoundedRectangle(B(theme.Palette.Surface, .8), null, new Rect(0, 0, w, h), 3, 3);
        if (design.Variant == "editorial") Line(dc, 0, 5, 40, 5, Accent, 2);
        // The note text is trimmed to the height minus 24 units.
        Text(dc, spec.Text, Math.Min(design.Variant == "editorial" ? 30 : 25, h * .24), Fg, indent, design.Variant == "editorial" ? 21 : 8, w - indent, maxHeight: h - 24);
    }

    private void Spectrum(DrawingContext dc, double w, double h)
    {
        double t = Phase;
        if (design.Variant == "equalizer")
        {
            for (int i = 0; i < 42; i++)
            {
                // Each bar's level stays between .15 and 1.0, driven by two sine waves drifting at
                // different rates with the phase.
                double value = .15 + .85 * Math.Abs(Math.Sin(i * .41 + t) * Math.Cos(i * .13 - t * .7));
                double barHeight = h * .86 * value;
                // Bars are centred vertically and fill half of their slot; every fourth uses the
                // secondary colour.
                dc.DrawRoundedRectangle(B(i % 4 == 0 ? theme.Palette.Secondary : Accent, .75), null, new Rect(i * w / 42, h / 2 - barHeight / 2, w / 42 * .5, barHeight), 2, 2);
            }
            return;
        }
        // Ribbon draws 14 wave lines, other variants 4.
        int lines = design.Variant == "ribbon" ? 14 : 4;
        for (int line = 0; line < lines; line++)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                for (int i = 0; i <= 100; i++)
                {
                    // The sine envelope pins both ends of every line to the vertical centre.
                    double x = (double)i / 100, envelope = Math.Sin(x * Math.PI);
                    double y = h * .5 + Math.Sin(x * Math.PI * 4 - t + line * .17) * h * .34 * envelope + Math.Cos(x * 9 + t * .5) * line * 1.2;
                    var point = new Point(x * w, y);
                    if (i == 0) context.BeginFigure(point, false, false); else context.LineTo(point, true, false);
                }
            }
            dc.DrawGeometry(null, P(line % 3 == 0 ? theme.Palette.Secondary : Accent, design.Variant == "ribbon" ? .8 : 1.5, .25 + .5 * (lines - line) / lines), geometry);
        }
    }

    private void Network(DrawingContext dc, double w, double h)
    {
        Text(dc, "↓ RECEIVE", 9, Accent, 0, 0, w * .48, font: "Segoe UI");
        Text(dc, "↑ SEND", 9, theme.Palette.Secondary, w * .53, 0, w * .47, font: "Segoe UI");
        Text(dc, telemetry.DownloadLabel, Math.Min(23, w / 14), Fg, 0, 19, w * .5);
        Text(dc, telemetry.UploadLabel, Math.Min(23, w / 14), Fg, w * .53, 19, w * .47);
        // Both charts share one scale: the larger peak of the two histories plus 15% headroom, but
        // never below 1024; a peak of 2000 gives 2300.
        double max = Math.Max(1024, Math.Max(telemetry.DownloadHistory.DefaultIfEmpty(0).Max(), telemetry.UploadHistory.DefaultIfEmpty(0).Max()) * 1.15);
        // Charts appear only with more than 80 units of height.
        if (h > 80)
        {
            var rect = new Rect(0, 57, w, h - 72);
            Chart(dc, telemetry.DownloadHistory, rect, max, Accent, true);
            // Upload is overlaid on the same rectangle without a second grid.
            if (telemetry.UploadHistory.Count > 1) Chart(dc, telemetry.UploadHistory, rect, max, theme.Palette.Secondary, false);
        }
        if (design.Variant == "uplink")
        {
            // The status dot uses the accent while a network is available and the muted colour
            // otherwise.
            dc.DrawEllipse(B(telemetry.NetworkAvailable ? Accent : Muted), null, new Point(w - 4, h - 6), 3, 3);
            Text(dc, telemetry.NetworkAvailable ? "ADAPTER TRAFFIC / LIVE" : "NO ACTIVE ADAPTER", 8, Muted, 0, h - 13, w - 12, font: "Segoe UI");
        }
    }

    private void Radar(DrawingContext dc, double w, double h)
    {
        Point c = new(w / 2, h / 2); double r = Math.Min(w, h) * .43;
        // Four concentric rings; only the outermost is drawn stronger.
        for (int i = 1; i <= 4; i++) dc.DrawEllipse(null, P(Accent, .8, i == 4 ? .45 : .16), c, r * i / 4, r * i / 4);
        Line(dc, c.X - r, c.Y, c.X + r, c.Y, Accent, .7, .2); Line(dc, c.X, c.Y - r, c.X, c.Y + r, Accent, .7, .2);
        for (int i = 0; i < 5; i++)
        {
            // Blip angles step 2.39 radians from the theme's wallpaper seed, so positions stay
            // fixed for a given theme; distances run from .2 to .74 of the radius.
            double angle = i * 2.39 + theme.Wallpaper.Seed, distance = r * (.2 + i * .135);
            dc.DrawEllipse(B(i % 2 == 0 ? Accent : theme.Palette.Secondary, .75), null, new Point(c.X + Math.Cos(angle) * distance, c.Y + Math.Sin(angle) * distance), 2.5, 2.5);
        }
        dc.DrawEllipse(B(Fg), null, c, 2, 2);
        Text(dc, "DECORATIVE", 8, Muted, 0, h - 14, w, true, font: "Segoe UI");
    }

    private void RadarMotion(DrawingContext dc, double w, double h)
    {
        // t is in radians, advancing at .45 × phase.
        Point c = new(w / 2, h / 2); double r = Math.Min(w, h) * .43, t = Phase * .45;
        if (design.Variant == "sweep")
        {
            var geometry = new StreamGeometry();
            // The sweep wedge trails the beam by .6 radians, filled faintly, with the beam line
            // drawn over it.
            using (var context = geometry.Open()) { context.BeginFigure(c, true, true); context.LineTo(new Point(c.X + Math.Cos(t - .6) * r, c.Y + Math.Sin(t - .6) * r), true, false); context.ArcTo(new Point(c.X + Math.Cos(t) * r, c.Y + Math.Sin(t) * r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false); }
            dc.DrawGeometry(B(Accent, .1), null, geometry); Line(dc, c.X, c.Y, c.X + Math.Cos(t) * r, c.Y + Math.Sin(t) * r, Accent, 1.5, .8);
        }
        else { Arc(dc, c, r * .72, Phase * 18, 120, Accent, 2); Arc(dc, c, r, 180 - Phase * 10, 80, theme.Palette.Secondary, 1.5); }
    }
}
