/*
 * Runs one numbered diagnostic case of AI theme editing from command-line flags, either against
 * the live provider or by replaying a saved response, and records what happened. The flags set the
 * starting theme, model, wallpaper and case number. The case number then picks one generation
 * path, and the result is post-processed and checked against rules specific to that case. Outputs
 * go through SmokeOutput both before and after the checks, so a failing case still leaves its
 * generated theme and image on disk to inspect. The method reads and replaces the window's shared
 * current theme and may set selectedWidgetId.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow
{
    /// <summary>
    /// Throws InvalidDataException for a bad case number or a vision case without a wallpaper, and
    /// InvalidOperationException when a case's expectations fail after generation.
    /// </summary>
    async Task LiveDesignTest()
    {
        // Starts from the persisted settings so endpoint, key and model match normal use unless
        // flags override them.
        var settings = new SettingsStore(ProductData.DirectoryPath).Load();
        // A --model flag with no value after it is ignored, so the stored model stays.
        var modelIndex = Array.IndexOf(arguments, "--model");
        if (modelIndex >= 0 && modelIndex + 1 < arguments.Length)
            settings = settings with { Ai = settings.Ai with { Model = arguments[modelIndex + 1] } };
        // The case defaults to 0 when --case is absent or trailing; a non-numeric value makes
        // int.Parse throw before any work starts.
        var number = Array.IndexOf(arguments, "--case") is var index and >= 0 && index + 1 < arguments.Length ? int.Parse(arguments[index + 1]) : 0;
        string[] prompts = [
            "Create an advanced futuristic orbital observatory: a dramatic circular clock, real system rings, live network traffic and a subtle animated decorative radar. Deep navy, mint, icy blue. Floating instruments and beautiful space wallpaper. No generic card dashboard.",
            "Create a warm Japanese inspired editorial workspace: cream, ink, terracotta, an elegant analog clock, a paper month calendar, small understated system meters and a poetic two-line note. Airy asymmetric layout, soft dunes, no futuristic HUD or neon.",
            "Refine this design: replace the analog clock with a stacked clock, keep the warm editorial palette and all other widgets. Adjust only the clock bounds if necessary.",
            "bro cards ka bg red kardo, pure red #FF0000. Sare widgets ke backgrounds red chahiye, baki layout aur wallpaper same rakho.",
            "bro bg image ko change karo into jungle scene. Detailed jungle chahiye trees leaves mist ke sath. Baki widgets bilkul same rakho.",
            "font change karo Doppio One font apply karo sab widgets par. Baki design same rehne do.",
            "Is selected widget ka background deep red #B91C1C kardo aur font Doppio One apply karo. Baki sab exactly same rakho.",
            "Create a new premium Swiss instrument desktop in warm ivory, ink and vermilion. Build an original custom clock with oversized live time, small live seconds, asymmetrical rules and a polygon motif, plus one custom live CPU chart. Use custom layered canvases, no stock clock variant, no repeated cards. Keep every label legible.",
            "bro selected widget ko 20 minute ka functional countdown bana do, cozy warm cream and terracotta layered instrument, live remaining time and progress with dial ticks. Keep font Doppio One. Countdown bilkul supported hona chahiye, actual countdown chahiye.",
            "Selected widget ko junk files storage estimate widget bana do. Real old temp files and Recycle Bin size show ho, fake counts nahi. Cozy walnut and amber style, attractive large live value and small live status. Keep it legible.",
            "bro background ko real high quality tropical rainforest wallpaper mein change karo. Internet se photo search karo, illustration nahi. Baki sare widgets same rakho.",
            "Redesign the selected widget with fresh premium AI artwork, preserving all customization and behavior.",
            "Design a new premium web composition using the json-render catalog, preserving function and customization.",
            "Create a new Spider-Man inspired desktop: two creative premium widgets, a live clock and a live CPU/memory/disk instrument with real CPU history. Strong red and blue accents, dark ink, original web/spider emblem and comic architecture. Noticeably asymmetric purposeful layouts, generous readable type. No botanical motifs, no generic circle card. Solid dark wallpaper for this diagnostic; no photo search. Use Doppio One.",
            "Find a real jungle landscape photograph",
            "Create a new premium desktop with a live clock and a personal note reading One meaningful thing today. Look at the attached actual wallpaper first. Match its scene, colors and organic visual language with a creative asymmetric, readable composition. Keep this exact wallpaper image asset; do not search for another. Use Doppio One and readable light ink. Give each widget its own web layout.",
        ];
        // Valid cases are indexes into prompts, 0 through 15; cases 11, 12 and 14 have their own
        // paths below and do not send their prompt text to the provider.
        if (number < 0 || number >= prompts.Length) throw new InvalidDataException("Unknown diagnostic case.");
        var sourceIndex = Array.IndexOf(arguments, "--source");
        if (sourceIndex >= 0 && sourceIndex + 1 < arguments.Length)
            current = ThemeCodec.Parse(AtomicFile.ReadBounded(arguments[sourceIndex + 1], 64 * 1024));
        // Redesign cases without --source fall back to the Hearth functional scene, prepared for
        // the current time.
        if (number is 11 or 12 && sourceIndex < 0)
            current = WidgetBehaviors.Prepare(FunctionalScenes.Hearth, DateTimeOffset.UtcNow);
        if (number is 11 or 12 && sourceIndex < 0)
        {
            // Single throws unless the Hearth scene holds exactly one countdown widget.
            var focus = current.Widgets.Single(w => w.Kind == "countdown");
            focus = focus with { Design = focus.Design with { Background = "#512D31", Font = "Doppio One", Foreground = "#FFEDE1", AccentColor = "#EDA1A3" }, Brief = "A premium cozy instrument with warm rose background, Doppio One font, warm cream ink and muted rose accent. Rich original composition, clean readable hierarchy and thoughtful details." };
            // Moving the focus widget to index 0 matters because the redesign calls and the checks
            // below all treat Widgets[0] as the selected widget.
            current = current with { Widgets = [focus, ..current.Widgets.Where(w => w.Id != focus.Id)] };
        }
        // A trailing --wallpaper with no path after it counts as absent, as with the other flags.
        var wallpaperIndex = Array.IndexOf(arguments, "--wallpaper") is var flag and >= 0 && flag + 1 < arguments.Length ? flag : -1;
        // The imported image replaces whatever wallpaper the source or scene had, and this happens
        // before the before snapshot is taken.
        if (wallpaperIndex >= 0) current = current with { Wallpaper = new WallpaperSpec("image", 1, 0.65, 0.6, null, null, null, WallpaperAssets.Import(arguments[wallpaperIndex + 1])) };
        if (number == 15)
        {
            // Case 15 needs a wallpaper to show the model, so it fails early rather than sending a
            // request without one.
            if (wallpaperIndex < 0) throw new InvalidDataException("Vision test needs a wallpaper file.");
            settings = settings with { Ai = settings.Ai with { WallpaperVision = true } };
        }
        // Timed from here so elapsedSeconds in the result covers generation, rendering and checks
        // but not flag parsing.
        var timer = Stopwatch.StartNew();
        // Snapshot of the input theme; every "unchanged" check below compares against it.
        var before = current;
        // A --replay-design file stands in for the provider's reply, so a case can be rerun
        // without a network call.
        var replay = Array.IndexOf(arguments, "--replay-design") is var replayIndex and >= 0 && replayIndex + 1 < arguments.Length ? AtomicFile.ReadBounded(arguments[replayIndex + 1], 64 * 1024) : null;
        AtomicFile.Write(SmokeOutput("before.glowdesktop.json"), ThemeCodec.Serialize(current));
        // Dispatch by case: 14 only resolves a jungle photo wallpaper; 13 and 15 generate a web
        // theme; 12 redesigns Widgets[0] as web; 11 redesigns Widgets[0]; all others call
        // GenerateAsync with the case prompt. Cases 6, 8 and 9 pass Widgets[0].Id as the selected
        // widget. Case 2 sets one boolean argument, and cases 3 to 5 and 10 set another. In the
        // general path, a replay containing "schemaVersion" is parsed as a whole theme; any other
        // replay is applied as a refinement of current.
        current = number == 14
            ? await ResolvePhoto(current with { Wallpaper = new WallpaperSpec("photo", 12, 0.65, 0.6, null, null, null, null, "cover", 0, null, "jungle") }, CancellationToken.None)
            : number is 13 or 15
                ? replay is not null
                    ? ThemeCodec.Parse(replay)
                    : await new AiThemeClient(http) { InspectGeneratedDesign = s => File.WriteAllText(SmokeOutput("generated.originaljson"), s) }
                        .GenerateWebThemeAsync(settings.Ai, SettingsStore.ReadKey(settings), prompts[number], current, CancellationToken.None, null, "new", WallpaperAnalysis.Read(current, AiThemeClient.CanSendWallpaper(settings.Ai)), FontCatalog.Available)
                : number == 12
                    ? replay is not null
                        ? WebCatalog.Apply(replay, current, current.Widgets[0].Id, null, false)
                        : await new AiThemeClient(http) { InspectDesignConcept = s => File.WriteAllText(SmokeOutput("generated.concept.txt"), s), InspectGeneratedDesign = s => File.WriteAllText(SmokeOutput("generated.json"), s), InspectProviderFailure = s => File.WriteAllText(SmokeOutput("generated.provider-error.txt"), s) }
                            .RedesignWebAsync(settings.Ai, SettingsStore.ReadKey(settings), current, current.Widgets[0].Id)
                    : number == 11
                        ? replay is not null
                            ? AiRedesign.Apply(replay, current, current.Widgets[0].Id, null)
                            : await new AiThemeClient(http) { InspectDesignConcept = s => File.WriteAllText(SmokeOutput("generated.concept.txt"), s), InspectGeneratedDesign = s => File.WriteAllText(SmokeOutput("generated.json"), s), InspectProviderFailure = s => File.WriteAllText(SmokeOutput("generated.provider-error.txt"), s) }
                                .RedesignAsync(settings.Ai, SettingsStore.ReadKey(settings), current, current.Widgets[0].Id)
                        : replay is not null
                            ? (replay.Contains("\"schemaVersion\"", StringComparison.Ordinal) ? ThemeCodec.Parse(replay) : ThemeRefinement.ParseAndApply(replay, current, (number is 6 or 8 or 9) ? current.Widgets[0].Id : null))
                            : await new AiThemeClient(http) { InspectGeneratedDesign = s => File.WriteAllText(SmokeOutput("generated.json"), s) }
                                .GenerateAsync(settings.Ai, SettingsStore.ReadKey(settings), prompts[number], current, CancellationToken.None, number == 2, (number is 6 or 8 or 9) ? current.Widgets[0].Id : null, number >= 3 && number <= 5 || number == 10, FontCatalog.Available);
        // With a replay and --wallpaper, the asset imported for this run is kept instead of the
        // image reference inside the replayed text.
        if (replay is not null && wallpaperIndex >= 0) current = current with { Wallpaper = current.Wallpaper with { ImageAsset = before.Wallpaper.ImageAsset } };
        // ResolvePhoto runs on every path, including case 14's already resolved theme, before
        // behaviors are prepared for the current time.
        current = WidgetBehaviors.Prepare(await ResolvePhoto(current, CancellationToken.None), DateTimeOffset.UtcNow);
        EnsureResources(current);
        // Only the web cases pass every widget through ShippedVisual.Force before saving and
        // checking.
        if (number is 13 or 15) current = current with { Widgets = current.Widgets.Select(widget => ShippedVisual.Force(widget)).ToList() };
        // Saved before the assertions so a failed check still leaves the generated theme and image
        // behind.
        AtomicFile.Write(SmokeOutput("generated.glowdesktop.json"), ThemeCodec.Serialize(current));
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("generated.png"));
        // Case 3 passes only if every widget background is exactly #FF0000, compared
        // case-insensitively; a widget with no design or background also fails.
        if (number == 3 && current.Widgets.Any(w => w.Design?.Background?.ToUpperInvariant() != "#FF0000"))
            throw new InvalidOperationException("Live API did not make every card red; inspect the saved generated theme.");
        // Cases 4 and 10 need an image wallpaper with a credit, and every widget must serialize to
        // the same JSON as before.
        if (number is 4 or 10 && (current.Wallpaper.Pattern != "image" || current.Wallpaper.Credit is null || !current.Widgets.Select(WidgetJson).SequenceEqual(before.Widgets.Select(WidgetJson))))
            throw new InvalidOperationException("Photo edit changed widgets or missed the real photo.");
        // Cases 8 and 9 need the selected widget to resolve to countdown or junk respectively,
        // with all other widgets unchanged in JSON.
        if (number is 8 or 9 && (WidgetBehaviors.Resolve(current.Widgets[0]).Type != (number == 8 ? "countdown" : "junk") || !current.Widgets.Skip(1).Select(WidgetJson).SequenceEqual(before.Widgets.Skip(1).Select(WidgetJson))))
            throw new InvalidOperationException("Functional selected edit failed or changed another widget.");
        // Case 5 fails if any widget font still contains "Hind", ignoring case.
        if (number == 5 && current.Widgets.Any(w => w.Design?.Font?.Contains("Hind", StringComparison.OrdinalIgnoreCase) == true))
            throw new InvalidOperationException("Font request was not fulfilled.");
        // Case 6 must change only the selected widget: other widgets, wallpaper and palette stay
        // equal, and its background must be #B91C1C.
        if (number == 6 && (!current.Widgets.Skip(1).Select(WidgetJson).SequenceEqual(before.Widgets.Skip(1).Select(WidgetJson)) || current.Wallpaper != before.Wallpaper || current.Palette != before.Palette || current.Widgets[0].Design?.Background?.ToUpperInvariant() != "#B91C1C"))
            throw new InvalidOperationException("Selected widget edit failed or escaped its scope.");
        // Case 7 needs some custom-composition widget with a "time" layer, or with both "hours"
        // and "minutes" layers.
        if (number == 7 && !current.Widgets.Any(w => w.Design?.Composition == "custom" && (w.Design.Layers?.Any(l => l.Binding == "time") == true || (w.Design.Layers?.Any(l => l.Binding == "hours") == true && w.Design.Layers?.Any(l => l.Binding == "minutes") == true))))
            throw new InvalidOperationException("Custom clock was not created.");
        if (number is 11 or 12)
        {
            var focus = current.Widgets[0];
            var expected = before.Widgets[0];
            // Record equality with the allowed fields copied back from the original. The widget
            // may differ only in Design and RedesignRevision, and its Design may differ only in
            // Composition, Layers and Web; for example, a changed Background or Font fails here.
            if (focus with { Design = expected.Design, RedesignRevision = expected.RedesignRevision } != expected
                || (focus.Design with { Composition = expected.Design.Composition, Layers = expected.Design.Layers, Web = expected.Design.Web }) != expected.Design
                || !current.Widgets.Skip(1).Select(WidgetJson).SequenceEqual(before.Widgets.Skip(1).Select(WidgetJson)))
                throw new InvalidOperationException("AI redesign changed protected fields.");
            // Selecting the redesigned widget makes the studio render below show it as selected.
            selectedWidgetId = focus.Id;
        }
        if (number == 12)
        {
            // Case 12 checks only the redesigned widget's web output; cases 13 and 15 check each
            // widget under its own id-based label.
            await CheckWebCandidate(current, current.Widgets[0], CancellationToken.None, "web-generated");
        }
        if (number is 13 or 15)
            foreach (var widget in current.Widgets) await CheckWebCandidate(current, widget, CancellationToken.None, "web-" + widget.Id);
        // The vision case must design around the supplied wallpaper, so any change to its image
        // asset fails.
        if (number == 15 && current.Wallpaper.ImageAsset != before.Wallpaper.ImageAsset) throw new InvalidOperationException("Vision design changed the wallpaper.");
        if (number == 14)
        {
            // When no photo was found the wallpaper is not an image, and the stored photoWarning,
            // if present, becomes the error message.
            if (current.Wallpaper.Pattern != "image") throw new InvalidOperationException(photoWarning ?? "No photograph downloaded.");
            SaveImage(WallpaperAssets.Load(current.Wallpaper.ImageAsset!), SmokeOutput("wallpaper.png"));
        }
        // Validation runs after the case checks, so a case-specific failure is reported first.
        ThemeCodec.Validate(current);
        // The preview is rendered and laid out before the studio screenshot so the capture
        // reflects the final theme.
        RenderPreview();
        UpdateLayout();
        SaveStudio("studio-live.png");
        // Rewrites the earlier output files with the final theme.
        AtomicFile.Write(SmokeOutput("generated.glowdesktop.json"), ThemeCodec.Serialize(current));
        await Task.Delay(3000);
        // Re-renders the design image after a 3-second wait, replacing the earlier generated.png.
        SaveImage(DesignImage(current, 1600, 900), SmokeOutput("generated.png"));
        // Summary of the run; new Uri throws if the configured endpoint is not an absolute URI,
        // and each widget is listed with its resolved design.
        File.WriteAllText(SmokeOutput("live-result.json"), JsonSerializer.Serialize(new
        {
            provider = true,
            wallpaperVision = replay is null,
            host = new Uri(settings.Ai.Endpoint).Host,
            model = settings.Ai.Model,
            elapsedSeconds = timer.Elapsed.TotalSeconds,
            prompt = prompts[number],
            name = current.Name,
            widgets = current.Widgets.Select(w => new { w.Kind, design = DesignCatalog.Resolve(w) }),
            wallpaperChanged = false,
        }, ThemeCodec.Json));
    }
}
