/*
 * Immutable records describe a desktop widget's position, size, text and look. Every WidgetDesign
 * parameter has a default, so a partially specified design still builds a complete value.
 * WidgetSpec holds layout and content, and WidgetDesign holds visual settings plus TextStyle
 * entries keyed by string.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GlowDesktop.Core;

public sealed record WidgetDesign(
    string Variant = "auto",
    string Surface = "none",
    string Accent = "primary",
    string Motion = "none",
    double Opacity = 0.8,
    double Scale = 1.0,
    string? Background = null,
    string? Foreground = null,
    string? Muted = null,
    string? AccentColor = null,
    string? BorderColor = null,
    string? Font = null,
    double Radius = 18,
    double BorderWidth = 1,
    double Padding = 20,
    bool ShowTitle = true,
    string Composition = "preset",
    List<VisualLayer>? Layers = null,
    WebSpec? Web = null,
    double? BackgroundOpacity = null,
    double ContentOpacity = 1.0,
    Dictionary<string, TextStyle>? TextStyles = null);

/// <summary>
/// Each field is nullable, so a style can set only some of them.
/// </summary>
public sealed record TextStyle(
    string? Font = null,
    string? Color = null,
    double? Size = null,
    bool? Bold = null);

/// <summary>
/// Only identity, kind, title and geometry are required.
/// </summary>
public sealed record WidgetSpec(string Id, string Kind, string Title, double X, double Y, double Width, double Height, string Text = "", WidgetDesign? Design = null, WidgetBehavior? Behavior = null, string Brief = "", int RedesignRevision = 0);
