/*
 * Defines immutable records that describe a desktop design: a design concept, style reference
 * briefs, placed widgets and the overall composition. DesignReferences holds a fixed catalog of
 * twelve style briefs and ranks them by how many of their keywords appear in a request and
 * optional subject. It returns a small, partly random selection, and Guidance is the instruction
 * text that accompanies those briefs. DesktopComposition gathers protected regions and widget
 * placements together with a coverage budget that has a default value.
 */
namespace GlowDesktop.Core;

/// <summary>
/// Pairs the written description of a design direction with one ArtBox named Hero; every positional
/// field is required because none has a default.
/// </summary>
public sealed record DesignConcept(
    string Concept,
    string Silhouette,
    string Material,
    string Motif,
    ArtBox Hero,
    string Hierarchy,
    string Difference);

/// <summary>
/// Choose matches Keywords against text as case-insensitive substrings, so each keyword should be a
/// single lowercase-neutral fragment; Fonts only suggests family names. Because the arrays compare
/// by reference, two briefs with equal contents are not equal records.
/// </summary>
public sealed record DesignReference(
    string Name,
    string[] Keywords,
    string Principle,
    string[] Fonts);

/// <summary>
/// The catalog is built once in a static initializer, and later code reads it only through All and
/// Choose.
/// </summary>
public static class DesignReferences
{
    /// <summary>Optional starting points for an AI designer; never a list of allowed templates.</summary>
    public static IReadOnlyList<DesignReference> All { get; } =
    [
        new("Editorial contrast", ["fashion","portrait","elegant","luxury"],
            "Contrast a refined serif anchor with compact sans-serif readings; use an asymmetric baseline and generous margins, like a magazine cover whose subject remains untouched.",
            ["Cormorant Garamond","DM Sans"]),
        new("Field instrument", ["military","duty","soldier","tactical","industrial"],
            "Use condensed stencillike hierarchy, small coordinate-style labels and restrained calibrated markings. Group telemetry like a purposeful field instrument; do not invent readings or blanket the scene with HUD frames.",
            ["Barlow Condensed","Space Mono"]),
        new("Quiet storybook", ["cozy","forest","nature","warm","cottage"],
            "Warm humanist typography, soft organic rhythm and one delicate botanical contour drawn from the scene. Alternate an expressive date with understated live text; avoid a stock leaf card.",
            ["Fraunces","Quicksand","Caveat"]),
        new("Orbital observatory", ["space","cosmos","galaxy","sci-fi","future"],
            "Technical type, an offset instrument axis and a small orbital arc as punctuation. Organize live data along that axis instead of repeated circles; preserve the sky and focal planet.",
            ["Orbitron","Rajdhani"]),
        new("Graphic novel", ["comic","spider","superhero","anime","manga"],
            "Vary scale boldly, use a cropped angular accent or original silhouette that echoes the action. Contrast condensed display numerals and a clean supporting row; no repeated generic tech panel.",
            ["Bebas Neue","Righteous","Outfit"]),
        new("Alpine editorial", ["mountain","landscape","dune","desert","snow"],
            "Follow a landscape contour with a calm typographic group; separate a narrow date column from a horizontal live instrument. Derive proportions from actual open sky and ground, not a fixed center layout.",
            ["Josefin Sans","Manrope"]),
        new("Analog atelier", ["vintage","retro","workshop","paper","craft"],
            "A restrained print-inspired composition: serif numerals, fine ticks, offset labels and an original small maker's detail. Use textured atmosphere only where readable; retain genuine live bindings.",
            ["Playfair Display","Space Mono"]),
        new("Contemporary gallery", ["minimal","clean","modern","architecture"],
            "Make negative space and unequal type scale the structure. One confident typographic anchor and compact aligned readings; choose row, column or split axis from the image instead of habitual centered stacking.",
            ["Sora","DM Sans","Space Grotesk"]),
        new("Nocturnal rhythm", ["night","city","neon","cyber","gaming"],
            "Use narrow luminous typography, a stepped asymmetric rhythm and a selective electric accent. One small line/shape animation may echo city movement; avoid large glow fields and repetitive neon cards.",
            ["Rajdhani","Oswald","Space Grotesk"]),
        new("Classical inscription", ["fantasy","castle","royal","myth","gothic"],
            "Inscription-like display type, fine ornamental ends and a quiet supporting reading. Respect architectural symmetry only when the actual image supports it; keep ornament subordinate to time and telemetry.",
            ["Cinzel","Cormorant Garamond"]),
        new("Soft geometric", ["pastel","playful","cute","colorful","abstract"],
            "Rounded friendly type and an unexpected balance of small geometric accents, staggered numbers and compact supporting text. Avoid a repeated rounded rectangle around every function.",
            ["Quicksand","Outfit","Righteous"]),
        new("Handwritten journal", ["journal","personal","romantic","handwritten","floral"],
            "Use a brief handwritten accent with readable sans-serif data; arrange them like a carefully balanced margin note. Never set all small metrics in script; keep requested user text verbatim.",
            ["Caveat","Great Vibes","Manrope"])
    ];

    /// <summary>
    /// Scores each brief by how many of its keywords occur in the request joined to the subject by
    /// a space; a null subject adds nothing. Matching is by substring, so "spider" also counts
    /// inside "spiderman". Ties, including all-zero scores, are broken by a random key that is
    /// drawn once per brief, so repeated calls can return different orders. The count is clamped to
    /// the range 1 to 4, so 0 returns one brief and 10 returns four. For example, "cozy forest
    /// cabin" scores 2 for Quiet storybook and 0 for the others, which gives Quiet storybook first
    /// and then two random briefs.
    /// </summary>
    public static DesignReference[] Choose(string request, string? subject = null, int count = 3) =>
        All.OrderByDescending(r => r.Keywords.Count(k => (request + " " + subject).Contains(k, StringComparison.OrdinalIgnoreCase)))
            .ThenBy(_ => Random.Shared.Next())
            .Take(Math.Clamp(count, 1, 4)).ToArray();

    /// <summary>
    /// This is prompt text meant to sit beside the briefs that Choose returns. It frames the briefs
    /// as optional principles and separates edit, recompose and redesign scope, which keeps user
    /// customizations, from new scope, which starts fresh.
    /// </summary>
    public const string Guidance = "CREATIVE REFERENCE BRIEFS are optional principles, never templates or a fixed list of allowed designs. Inspect the wallpaper first and choose, blend or reject these directions. Explain a concrete layout concept in the scene direction: type contrast, grouping rhythm, original scene-related detail and why it fits this image. Matching only colors or moving the same old widgets is insufficient. Invent a fresh INNER composition as well as placement. Choose typography deliberately from the supplied font families, with one expressive anchor font and one legible support family when useful. Font suggestions are not mandatory. Do not add ornamental elements just for novelty or change requested functions. Keep explicit user customizations in edit/recompose/redesign scope; NEW scope starts from the current request and wallpaper. Arbitrary rotation of a preset is not a new design. Use semantic bindings so the result stays live.";
}

/// <summary>
/// Only Bounds is geometric; Kind identifies the widget type, and Role, Treatment, Framing and
/// Reason are free-text design rationale.
/// </summary>
public sealed record CompositionWidget(
    string Id,
    string Kind,
    ArtBox Bounds,
    string Role,
    string Treatment,
    string Framing,
    string Reason);

/// <summary>
/// ProtectedRegions and Widgets are mutable lists, so record equality compares the list references
/// and not their contents. CoverageBudget takes the value 0.32 when it is omitted.
/// </summary>
public sealed record DesktopComposition(
    string Action,
    string Observation,
    string Direction,
    List<ArtBox> ProtectedRegions,
    List<CompositionWidget> Widgets,
    double CoverageBudget = 0.32);
