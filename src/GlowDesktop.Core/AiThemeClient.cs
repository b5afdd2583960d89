using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GlowDesktop.Core;

/// <summary>
/// Asks an OpenAI-compatible chat-completions provider for designs; the Core validators decide what
/// is accepted. A rejected reply is asked for again, with the rejection, only when AutoRepair is on.
/// </summary>
public sealed class AiThemeClient(HttpClient http)
{
    const int Repairs = 2;
    static readonly JsonSerializerOptions Compact = new(ThemeCodec.Json) { WriteIndented = false };

    const string Catalog = "WEB CATALOG: design.web = {root, elements:{id:{type, props, children}}}; the root is a Layout; 2–40 elements, depth ≤ 8, ids of letters/digits/-/_; every element has props {} and children [] (empty for leaves); only Layout and Panel have children (≤ 12, a Panel ≥ 1). " +
        "Layout{direction row|column, gap 0–40, padding 0–40, align start|center|end|stretch, justify start|center|end|between, grow 0–8}; Panel{Layout props, material none|paper|linen|glass|wood, tone, edge none|line|double|stitched, inset none|lifted|pressed}; " +
        "Text{binding OR text (≤ 280), size micro|caption|body|heading|hero|display, tone, align, grow, emphasis light|normal|bold|italic, tracking -0.08–0.5, case normal|upper|lower}; Progress{appearance rail|steps|ring, tone, segments 4–48, source progress|cpu|memory|disk|seconds, grow}; " +
        "Chart{source cpu|download|upload (required), appearance line|area|bars, tone, grow}; Metrics{appearance gauges|bars|rows}; Calendar{appearance month|strip}; Clock{appearance analog|digital|split}; Signal{appearance radar|spectrum}; " +
        "Artwork{paths:[1–32 {points:[x,y,… 2–64 points in 0–100], tone, closed, strokeWidth 0–5, fillOpacity 0–1}], motion, duration 2–60}; Motif{kind botanical|topography|celestial|geometry|waves|webbing|spider|skyline|comic|circuitry|omnitrix, tone, seed, density 1–12, motion none|float|spin|pulse|scan, duration}; Rule{tone}; Checklist{} (checklist function only). " +
        "tone: background|surface|foreground|muted|accent|secondary. Bindings: title userText value detail time hours minutes seconds date weekday day month year progress days remainingHours remainingMinutes remainingSeconds cpu memory disk download upload. " +
        "Keep every function live: a clock needs Clock or time (or hours+minutes); a function needs value and detail Texts, plus Progress for countdown/timer/counter/progress/battery; saved text needs userText; calendar needs Calendar; performance needs Metrics or cpu, memory and disk; network needs download and upload Texts and both Charts; radar/spectrum need a Signal.";

    public Action<DesktopComposition>? CompositionPlanned { get; set; }
    public Action<string>? InspectDesignConcept { get; set; }
    public Action<string>? InspectGeneratedDesign { get; set; }
    public Action<string>? InspectProviderFailure { get; set; }
    public Func<IReadOnlyList<VisualDesignReference>, CancellationToken, Task<ReferenceBoard>>? BuildReferenceBoard { get; set; }
    public IReadOnlyCollection<string> RecentReferenceIds { get; set; } = [];
    public DesktopComposition? LastComposition { get; private set; }
    public bool LastGeneratedWasNew { get; private set; }
    public IReadOnlyList<string> LastQualityWarnings { get; private set; } = [];
    public bool LastReferenceImagesSent { get; private set; }
    public IReadOnlyList<VisualDesignReference> LastVisualReferences { get; private set; } = [];

    public static bool CanSendWallpaper(AiSettings ai) => ai.WallpaperVision;

    /// <summary>Keeps the JSON object of a reply, dropping code fences or prose around it.</summary>
    public static string NormalizeWebOutput(string text)
    {
        int start = text.IndexOf('{'), end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : text.Trim();
    }

    /// <summary>
    /// A selected widget is edited in scope. Otherwise a composition plan comes first (new, recompose,
    /// keep, or create_wallpaper for a whole new world), then the theme placed on that plan.
    /// </summary>
    public async Task<ThemeManifest> GenerateWebThemeAsync(AiSettings ai, string key, string prompt, ThemeManifest current, CancellationToken ct,
        string? selectedWidgetId, string mode, WallpaperContext wallpaper, IReadOnlyList<string> fonts, Action<string>? progress = null)
    {
        LastComposition = null; LastGeneratedWasNew = false; LastQualityWarnings = [];
        var images = await Images(ai, prompt, wallpaper, ct);
        var system = Instructions(prompt, wallpaper, fonts, true);
        var theme = "CURRENT THEME: " + JsonSerializer.Serialize(current, Compact) + "\nREQUEST: " + prompt;
        if (selectedWidgetId is not null)
        {
            progress?.Invoke("Editing the selected widget…");
            return await Ask(ai, key, system, $"Return a THEME EDIT {Edit} that changes only widget {selectedWidgetId}.\n" + theme, images,
                reply => { InspectGeneratedDesign?.Invoke(reply); return ThemeRefinement.ParseAndApply(reply, current, selectedWidgetId); }, ct);
        }
        progress?.Invoke("Planning the composition…");
        var imageSent = images.Any(i => i.Url == wallpaper.ImageDataUrl);
        var actions = mode switch
        {
            "new" => "new (a fresh widget set placed on this wallpaper) or create_wallpaper (a new wallpaper is needed; then plan no geometry)",
            "edit" => "recompose (every existing widget id and kind, new bounds) or keep (widgets: []; placement stays)",
            _ => "new, recompose, keep or create_wallpaper, whichever the request needs"
        };
        var plan = await Ask(ai, key, system,
            "STEP 1, COMPOSITION PLAN. Return {action, observation, direction, protectedRegions:[{x,y,width,height}], widgets:[{id, kind, bounds:{x,y,width,height}, role anchor|support, treatment, framing floating|preserve|soft, reason}]}. " +
            $"action: {actions}. Bounds are screen fractions; 1–8 widgets, each at least 0.1 × 0.075, not overlapping, together at most about a third of the screen; exactly one anchor; kinds: {string.Join(", ", ThemeCodec.WidgetKinds)}. " +
            (imageSent ? "Protect the wallpaper's subject with protectedRegions and keep widgets outside them." : "No image is attached: give protectedRegions: []; use the quiet regions of the analysis.") + "\n" + theme, images,
            reply =>
            {
                var parsed = CompositionRules.ParseModelPlan(reply);
                if (mode == "edit" && parsed.Action is "new" or "create_wallpaper") throw new InvalidDataException("This is an edit: plan recompose or keep.");
                return parsed.Action == "create_wallpaper" ? parsed : CompositionRules.Fit(parsed, current, imageSent, wallpaper.Scene);
            }, ct);
        LastComposition = plan;
        CompositionPlanned?.Invoke(plan);
        InspectDesignConcept?.Invoke(JsonSerializer.Serialize(plan, ThemeCodec.Json));
        var created = plan.Action is "new" or "create_wallpaper";
        progress?.Invoke(created ? "Designing the new widgets…" : "Arranging the widgets…");
        var step = plan.Action switch
        {
            "create_wallpaper" => $"Return the whole new theme {Whole}, with a new wallpaper (a pattern, or pattern photo with a searchQuery of up to 160 characters).",
            "new" => $"Return the whole new theme {Whole} with exactly the planned widgets; the wallpaper stays.",
            _ => $"Return a THEME EDIT {Edit}: give every planned widget its new design.web; geometry comes from the plan."
        };
        List<string> warnings = [];
        var result = await Ask(ai, key, system, "STEP 2. APPROVED PLAN: " + JsonSerializer.Serialize(plan, Compact) + "\n" + step + "\n" + theme, images, reply =>
        {
            InspectGeneratedDesign?.Invoke(reply);
            warnings.Clear();
            if (plan.Action == "create_wallpaper") return ThemeCodec.Parse(reply);
            var candidate = reply.Contains("\"schemaVersion\"", StringComparison.Ordinal)
                ? ThemeCodec.Parse(CompositionRules.UsePlannedGeometry(reply, plan, current.Wallpaper))
                : ThemeRefinement.ParseAndApply(reply, current);
            var placed = CompositionRules.Apply(plan, candidate, current, created);
            // New scene text must be legible; an edit keeps the user's colours, so weak ink is a note.
            if (wallpaper.Scene is { } scene)
                try { SceneInk.Validate(placed, scene); }
                catch (InvalidDataException e) when (!created) { warnings.Add(e.Message); }
            return placed;
        }, ct);
        LastGeneratedWasNew = created;
        LastQualityWarnings = warnings;
        return result;
    }

    /// <summary>One request without a plan: a theme edit, or a whole theme when nothing is selected.</summary>
    public async Task<ThemeManifest> GenerateAsync(AiSettings ai, string key, string prompt, ThemeManifest current, CancellationToken ct,
        bool refine, string? selectedWidgetId, bool keepLayout, IReadOnlyList<string> fonts)
    {
        LastGeneratedWasNew = false; LastQualityWarnings = [];
        var scope = selectedWidgetId is not null ? $"Return a THEME EDIT {Edit} that changes only widget {selectedWidgetId}."
            : refine || keepLayout ? $"Return a THEME EDIT {Edit} with only the requested changes."
            : $"Return the whole new theme {Whole}, or a THEME EDIT {Edit} if the request only changes part of the current one.";
        if (keepLayout) scope += " Keep every widget's position, size and function.";
        return await Ask(ai, key, Instructions(prompt, null, fonts, true), scope + "\nCURRENT THEME: " + JsonSerializer.Serialize(current, Compact) + "\nREQUEST: " + prompt, [], reply =>
        {
            InspectGeneratedDesign?.Invoke(reply);
            var whole = selectedWidgetId is null && reply.Contains("\"schemaVersion\"", StringComparison.Ordinal);
            var result = whole ? ThemeCodec.Parse(reply) : ThemeRefinement.ParseAndApply(reply, current, selectedWidgetId);
            LastGeneratedWasNew = whole;
            return result;
        }, ct);
    }

    /// <summary>New layered artwork for one widget; it must pass AiRedesign (and the concept, in studio quality).</summary>
    public Task<ThemeManifest> RedesignAsync(AiSettings ai, string key, ThemeManifest current, string widgetId, CancellationToken ct = default,
        List<string>? history = null, Action<string>? report = null) =>
        Redesign(ai, key, current, widgetId, ct, history, report, null,
            $"Return LAYERED ARTWORK {{description, layers:[4–32 {{type {string.Join("|", VisualLayer.Types)}, x, y, width, height (0–1 of the widget), fill, stroke, strokeWidth, opacity, radius, rotation, text, binding {string.Join("|", VisualLayer.Bindings)}, fontSize, align, bold, startAngle, sweepAngle, points, fill2, gradientAngle, count, material {string.Join("|", VisualLayer.Materials)}, icon {string.Join("|", VisualLayer.Icons)}, closed}}]}}. " +
            "Use only colours already in the widget or tokens (foreground, muted, accent, secondary, background, surface); text and content stay opaque, unrotated, at least 0.12 × 0.04. One content layer (≥ 0.65 × 0.65) holds calendar, performance, network, signal or checklist content.",
            (reply, concept) =>
            {
                var result = AiRedesign.Apply(reply, current, widgetId, history);
                if (concept is not null) AiRedesign.ValidateCraft(result.Widgets.Single(w => w.Id == widgetId), concept);
                return result;
            });

    /// <summary>A new web composition for one widget; it must pass WebCatalog.Apply.</summary>
    public Task<ThemeManifest> RedesignWebAsync(AiSettings ai, string key, ThemeManifest current, string widgetId, CancellationToken ct = default,
        List<string>? history = null, Action<string>? report = null, WallpaperContext? wallpaper = null) =>
        Redesign(ai, key, current, widgetId, ct, history, report, wallpaper, "Return WEB ARTWORK {description, spec:{root, elements}} from the catalog.\n" + Catalog,
            (reply, _) => WebCatalog.Apply(reply, current, widgetId, history));

    /// <summary>Repairs one widget's web layout after the rendered check rejected it; the structure may stay.</summary>
    public Task<ThemeManifest> RepairWebAsync(AiSettings ai, string key, ThemeManifest candidate, string widgetId, string problem, CancellationToken ct) =>
        Ask(ai, key, Role + Catalog,
            $"The rendered widget {widgetId} failed its check: {problem}\nReturn WEB ARTWORK {{description, spec:{{root, elements}}}} that fixes it and keeps every reading.\nWIDGET: " +
            JsonSerializer.Serialize(candidate.Widgets.Single(w => w.Id == widgetId), Compact), [],
            reply => { InspectGeneratedDesign?.Invoke(reply); return WebCatalog.Apply(reply, candidate, widgetId, null, true); }, ct);

    async Task<ThemeManifest> Redesign(AiSettings ai, string key, ThemeManifest current, string widgetId, CancellationToken ct, List<string>? history,
        Action<string>? report, WallpaperContext? wallpaper, string shape, Func<string, DesignConcept?, ThemeManifest> accept)
    {
        var widget = current.Widgets.Single(w => w.Id == widgetId);
        var request = $"{widget.Title} {widget.Kind} {widget.Brief}";
        var images = await Images(ai, request, wallpaper, ct);
        var system = Instructions(request, wallpaper, null, false);
        var brief = $"REDESIGN widget {widgetId}: invent a new inner composition, different from its current one and from {history?.Count ?? 0} earlier layouts. " +
            "Keep its function, saved text, live readings, colours and font.\nWIDGET: " + JsonSerializer.Serialize(widget, Compact) +
            "\nPALETTE: " + JsonSerializer.Serialize(current.Palette, Compact);
        DesignConcept? concept = null;
        if (ai.StudioQuality)
        {
            report?.Invoke("Planning the composition");
            concept = await Ask(ai, key, system, "Return a DESIGN CONCEPT {concept, silhouette, material paper|linen|glass|wood, motif, hero:{x,y,width,height} (the main reading, 0–1 of the widget), hierarchy, difference}.\n" + brief, images, reply =>
            {
                InspectDesignConcept?.Invoke(reply);
                return JsonSerializer.Deserialize<DesignConcept>(reply, ThemeCodec.Json) is { Hero: not null, Material: not null } c ? c : throw new InvalidDataException("Return a concept with a hero box and a material.");
            }, ct);
        }
        report?.Invoke("Crafting the new design");
        return await Ask(ai, key, system, shape + (concept is null ? "" : " Follow the APPROVED CONCEPT: the main reading uses exactly its hero box, and a material layer (opacity ≥ 0.2, area ≥ 0.08) uses its material: " + JsonSerializer.Serialize(concept, Compact)) + "\n" + brief, images,
            reply => { InspectGeneratedDesign?.Invoke(reply); return accept(reply, concept); }, ct);
    }

    const string Role = "You design Glow Desktop themes. Answer with one JSON object only.\n";
    const string Edit = "{description, name?, mode?, font?, palette?{background,surface,foreground,muted,accent,secondary}, wallpaper?{pattern,seed,detail,glow,sky,foliage,mist,imageFit,imageDim,searchQuery}, widgetUpdates?:[{id, title?, x?, y?, width?, height?, text?, kind?, behavior?, design?}], removeWidgetIds?:[], addWidgets?:[]}, naming changed fields only";
    const string Whole = "{schemaVersion:4, name, description, mode dark|light, font, palette{background,surface,foreground,muted,accent,secondary as #RRGGBB}, wallpaper{pattern solid|silk|dunes|jungle|forest|image|photo, seed, …}, widgets:[{id, kind, title, x, y, width, height, text, design{surface, backgroundOpacity, contentOpacity, showTitle, font, foreground, web}, behavior?}]}";

    string Instructions(string request, WallpaperContext? wallpaper, IReadOnlyList<string>? fonts, bool desktop)
    {
        var text = new StringBuilder(Role);
        if (desktop) text.AppendLine(CompositionRules.Taste).AppendLine(Catalog);
        text.AppendLine(DesignReferences.Guidance);
        foreach (var r in DesignReferences.Choose(request, wallpaper?.Subject)) text.AppendLine($"- {r.Name}: {r.Principle} ({string.Join(", ", r.Fonts)})");
        if (LastReferenceImagesSent) text.AppendLine(VisualReferences.Guidance);
        foreach (var r in LastVisualReferences) text.AppendLine($"- Study {r.Title}: {r.Layout}, quiet {r.QuietSide}. {r.Principle}");
        if (wallpaper is not null)
            text.AppendLine("WALLPAPER ANALYSIS: " + JsonSerializer.Serialize(new { wallpaper.Subject, wallpaper.Colors, wallpaper.Zones, quietRegions = wallpaper.Scene?.QuietRegions, horizon = wallpaper.Scene?.StrongestHorizontalTransition }, Compact));
        if (fonts is { Count: > 0 }) text.AppendLine("FONTS: " + string.Join(", ", fonts));
        return text.ToString();
    }

    /// <summary>The wallpaper and the reference board, each only when the settings allow images.</summary>
    async Task<List<(string Label, string Url)>> Images(AiSettings ai, string request, WallpaperContext? wallpaper, CancellationToken ct)
    {
        LastReferenceImagesSent = false;
        LastVisualReferences = ai.VisualInspiration ? VisualReferences.Select(request, wallpaper?.Subject ?? "", wallpaper?.Scene, RecentReferenceIds) : [];
        List<(string, string)> images = [];
        if (!CanSendWallpaper(ai)) return images;
        if (wallpaper?.ImageDataUrl is { } url) images.Add(("Image 1: the user's ACTUAL wallpaper.", url));
        if (LastVisualReferences.Count > 0 && BuildReferenceBoard is { } build
            && await build(LastVisualReferences, ct) is var board && VisualReferences.ValidBoard(board, LastVisualReferences))
        {
            images.Add(("Contact sheet of original design studies (not wallpaper evidence).", board.DataUrl));
            LastReferenceImagesSent = true;
        }
        return images;
    }

    async Task<T> Ask<T>(AiSettings ai, string key, string system, string user, List<(string Label, string Url)> images, Func<string, T> accept, CancellationToken ct)
    {
        var messages = new JsonArray { Message("system", system), Message("user", user, images) };
        var body = new JsonObject { ["model"] = ai.Model, ["messages"] = messages };
        if (ai.JsonMode) body["response_format"] = new JsonObject { ["type"] = "json_object" };
        for (var attempt = 0; ; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ai.Endpoint.TrimEnd('/') + "/chat/completions")
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var response = await http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
            {
                InspectProviderFailure?.Invoke(text);
                throw new HttpRequestException($"The AI provider answered {(int)response.StatusCode}: {text[..Math.Min(300, text.Length)]}", null, response.StatusCode);
            }
            var reply = NormalizeWebOutput(Reply(text));
            try { return accept(reply); }
            catch (Exception e) when (e is InvalidDataException or JsonException or FormatException && ai.AutoRepair && attempt < Repairs)
            {
                messages.Add(Message("assistant", reply));
                messages.Add(Message("user", "The host rejected that reply: " + e.Message + " Return the complete corrected JSON object."));
            }
        }
    }

    /// <summary>The text of choices[0].message.content, or of the fixture's stop action.</summary>
    static string Reply(string body)
    {
        var root = JsonNode.Parse(body);
        var text = root?["choices"]?[0]?["message"]?["content"]
            ?? root?["actions"]?.AsArray().FirstOrDefault(a => (string?)a?["type"] == "stop")?["detail"]?["text"];
        return text?.GetValue<string>() ?? throw new HttpRequestException("The AI provider returned no reply.");
    }

    static JsonObject Message(string role, string text, List<(string Label, string Url)>? images = null)
    {
        if (images is not { Count: > 0 }) return new() { ["role"] = role, ["content"] = text };
        var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = text } };
        foreach (var (label, url) in images)
        {
            parts.Add(new JsonObject { ["type"] = "text", ["text"] = label });
            parts.Add(new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = url } });
        }
        return new() { ["role"] = role, ["content"] = parts };
    }
}
