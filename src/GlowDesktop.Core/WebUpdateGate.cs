/*
 * Trims the data messages sent to one web widget down to what its nodes display, and drops
 * repeats. The constructor scans the nodes once. It collects the allowed keys for readings,
 * fractions and series, and sets the calendar, items and progress flags. An Instrument or
 * LegacyCanvas node turns filtering off. Prepare compares each filtered payload with the one
 * before it. The first payload goes out whole, an unchanged one returns null, and a changed one
 * goes out as an "update" holding only the kept fields and the revision.
 */
namespace GlowDesktop.Core;

using System.Text.Json.Nodes;

public sealed class WebUpdateGate
{
    private readonly HashSet<string> readings = [];
    private readonly HashSet<string> fractions = [];
    private readonly HashSet<string> series = [];
    /// <summary>
    /// all is set by a bridge node and lets every key and section through.
    /// </summary>
    private bool calendar, items, progress, all;
    private string? previous;

    public bool HasSent => previous is not null;
    public bool HasAnimation { get; }
    public bool HasTransition { get; }

    public WebUpdateGate(WidgetSpec widget)
    {
        foreach (var node in widget.Design?.Web?.Elements.Values
                 ?? Enumerable.Empty<WebNode>())
        {
            var binding = WebCatalog.String(node, "binding");
            var source = WebCatalog.String(node, "source");
            switch (node.Type)
            {
                case "Text": if (binding.Length > 0) readings.Add(binding); break;
                case "Chart": series.Add(source); break;
                // A Progress node without a source reads the "progress" fraction.
                case "Progress": fractions.Add(source.Length > 0 ? source : "progress"); progress = true; break;
                case "Metrics":
                    readings.UnionWith(["cpu", "memory", "disk"]);
                    fractions.UnionWith(["cpu", "memory", "disk"]);
                    break;
                case "Clock":
                    readings.UnionWith(["time", "hours", "minutes", "date"]);
                    if (WebCatalog.String(node, "appearance") == "analog") readings.Add("seconds");
                    break;
                case "Calendar": calendar = true; readings.UnionWith(["month", "weekday"]); break;
                case "Checklist": items = true; break;
                case "Instrument" or "LegacyCanvas": all = true; break;
            }
        }
        // A missing Design makes Motion null, which differs from "none", but without elements Any
        // still gives false.
        HasAnimation = widget.Design?.Motion != "none" && (all || widget.Design?.Web?.Elements.Values.Any(n =>
            n.Type is "Signal" or "Motif" && WebCatalog.String(n, "motion") != "none"
            || n.Type == "Artwork" && WebCatalog.String(n, "motion") is "float" or "spin" or "pulse" or "scan") == true);
        HasTransition = widget.Design?.Motion != "none" && widget.Design?.Web?.Elements.Values.Any(n =>
            n.Type == "Progress" && WebCatalog.String(n, "appearance") is "" or "rail") == true;
    }

    public string? Prepare(JsonObject message)
    {
        var cleaned = new JsonObject();
        foreach (var (name, allowed) in new[] {
            ("readings", readings), ("fractions", fractions), ("series", series) })
        {
            // Only these three groups are filtered key by key; a group with no surviving keys is
            // left out.
            if (message[name] is not JsonObject values) continue;
            var kept = new JsonObject();
            foreach (var item in values)
                if (all || allowed.Contains(item.Key)) kept[item.Key] = item.Value?.DeepClone();
            if (kept.Count > 0) cleaned[name] = kept;
        }
        // "motion" is always copied when present; the other sections only when a matching node was
        // seen.
        foreach (var (name, needed) in new[] {
            ("calendar", calendar), ("items", items), ("progress", progress), ("motion", true) })
            if ((all || needed) && message.ContainsKey(name)) cleaned[name] = message[name]?.DeepClone();
        var json = cleaned.ToJsonString();
        // The revision is added only after this comparison, so a new revision with otherwise equal
        // data returns null.
        if (previous == json) return null;
        var first = previous is null;
        previous = json;
        // The first send is the original message, unfiltered, with its own type and revision.
        if (first) return message.ToJsonString();
        cleaned["type"] = "update";
        cleaned["revision"] = message["revision"]?.DeepClone();
        return cleaned.ToJsonString();
    }
}
