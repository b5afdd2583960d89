/*
 * Immutable records pair an artwork description with a spec of string-keyed nodes.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GlowDesktop.Core;

/// <summary>
/// Props keep raw JsonElement values, so no typed parsing happens here.
/// </summary>
public sealed record WebNode( string Type, Dictionary<string, JsonElement> Props, List<string> Children );

public sealed record WebSpec( string Root, Dictionary<string, WebNode> Elements );

public sealed record WebArtwork( string Description, WebSpec Spec );
