/*
 * Immutable record holding a rectangle's position and size as doubles.
 */
namespace GlowDesktop.Core;

public sealed record ArtBox(double X, double Y, double Width, double Height);
