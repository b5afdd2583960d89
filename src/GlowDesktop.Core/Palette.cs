/*
 * Holds six theme colour strings; StudioScenes passes them as hex codes.
 */
namespace GlowDesktop.Core;

public sealed record Palette(string Background, string Surface, string Foreground,
    string Muted, string Accent, string Secondary);
