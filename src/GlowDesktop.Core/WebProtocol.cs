/*
 * Sorts an incoming JSON message by its string "type" field. Only ready, rendered and error are
 * accepted; anything else yields null.
 */
namespace GlowDesktop.Core;

using System.Text.Json;

public static class WebProtocol
{
    public static string? MessageKind(string json)
    {
        // Text over 2048 characters is refused before parsing. Nesting deeper than 8, and
        // malformed JSON, end in the catch as null.
        if (json.Length > 2048) return null;
        try
        {
            using var document = JsonDocument.Parse(
                json, new JsonDocumentOptions { MaxDepth = 8 });
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("type", out var kind)
                || kind.ValueKind != JsonValueKind.String)
                return null;
            return kind.GetString() is "ready" or "rendered" or "error"
                ? kind.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
