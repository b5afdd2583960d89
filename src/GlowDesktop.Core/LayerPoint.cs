/*
 * Immutable record of a two-coordinate point with value equality.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GlowDesktop.Core;

public sealed record LayerPoint(double X, double Y);
