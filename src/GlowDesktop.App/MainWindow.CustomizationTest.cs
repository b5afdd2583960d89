/*
 * Runs an end-to-end customization check on the main window and throws on the first unmet
 * expectation. It loads settings, an optional starting theme and wallpaper image, and selects a
 * widget. It then applies one named step in one of three ways: replaying a saved AI response,
 * running a redesign, or filling the prompt box and invoking generation. It writes before and
 * after theme snapshots and checks that the change stayed inside the selected widget and met that
 * step's specific demands. Timer and counter controls are exercised live, every widget is
 * rendered, and a JSON summary is written.
 */
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Application = System.Windows.Application;
using GlowDesktop.App;
using System.Windows.Controls;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    async Task CustomizationTest()
    {
        // Without --step the run creates a new desktop, and "suite" hands off to the catalog suite
        // while skipping everything below.
        string step = Argument("--step") ?? "new";
        if (step == "suite")
        {
            await SoftwareCatalogSuite();
            return;
        }
        // Settings are kept in the diagnosticSettings field because the summary at the end reads
        // the AI endpoint and model from it.
        diagnosticSettings = new SettingsStore(ProductData.DirectoryPath).Load();
        string? source = Argument("--source"), image = Argument("--image");
        // The source theme is read with a 65536 bound, and an image switches the wallpaper to the
        // "image" pattern while the with-expression keeps its other fields.
        if (source is not null) current = ThemeCodec.Parse(AtomicFile.ReadBounded(source, 65536));
        if (image is not null) current = current with { Wallpaper = current.Wallpaper with
            { Pattern = "image", ImageAsset = WallpaperAssets.Import(image) } };
        // Fonts are made available before the baseline snapshot is taken, so they are not counted
        // as a change.
        await FontCatalog.EnsureAvailableAsync(current);
        var before = current;
        // The target is the first clock widget, or else the first widget, so an empty widget list
        // fails here.
        var selected = before.Widgets.FirstOrDefault(w => w.Kind is "clock") ?? before.Widgets[0];
        // The "new" step runs with nothing selected, while every other step targets the chosen
        // widget's id.
        SelectWidget(step == "new" ? null : selected.Id);
        // The prompts are keyed by step, so a step absent here (other than "redesign") throws on
        // lookup when no --response is given.
        var prompts = new Dictionary<string, string>
        {
            ["new"] = "Create a NEW Spider-Man inspired desktop: exactly two premium asymmetric widgets, a live clock and live CPU/memory/disk with CPU history. Red and blue comic styling, dark solid wallpaper, a recognizable spider/web emblem and city architecture. Use Doppio One. Spacious readable layouts, no overlapping text. No image search.",
            ["style"] = "Is selected clock ka background #B91C1C, text #FFF2DB, accent #FFB4B4 aur font Doppio One karo. Title Friendly neighborhood time rakho. Function, layout, size, position aur baqi widgets same rakho.",
            ["clear"] = "is widget ka bg transparent kardo, texts aur baqi readings visible rehne chahiye", ["visible"] = "texts transperent nahi karnay unko wapas visible karo. Background transparent hi rehne do.",
            ["animate"] = "Is selected clock mein recognizable real Omnitrix wrist device add karo jo animate bhe karay: mechanical rotating dial, hourglass emblem. Live time, title, font, text color, transparent bg, size aur position same rakho. Art aur readings separate readable regions mein hon.",
            ["replace"] = "is mein real omnitrix banao time hata do and omnitrix animate bhe karay. Only the animated decorative wrist device, no time/date. Keep background transparent, existing colors/font, size/position and other widgets unchanged.",
            ["timer"] = "Selected widget ko 20 minute functional timer bana do with Start/Pause/Reset controls. Keep the animated Omnitrix artwork and current fonts/colors/transparent background, size and position. Display real remaining time and progress clearly, never overlap them with artwork.",
            ["counter"] = "Selected widget ko counter bana do: value 7, goal 20, unit missions. Keep current fonts, colors, transparent background and animated device. Clear live value, status and progress; other widgets unchanged."
        };
        AtomicFile.Write(SmokeOutput("before.glowdesktop.json"), ThemeCodec.Serialize(before));
        // A saved response is normalized, applied to the baseline for the selected id, and then
        // passed through WebMigration.Ensure, without any live request.
        string? response = Argument("--response");
        if (response is not null)
            current = WebMigration.Ensure(ThemeRefinement.ParseAndApply(
                AiThemeClient.NormalizeWebOutput(File.ReadAllText(response)), before, selected.Id));
        else if (step == "redesign") await RedesignSelectedAsync(new AiThemeClient(http)
        { InspectGeneratedDesign = WriteAiDiagnostic }, diagnosticSettings.Ai, SettingsStore.ReadKey(diagnosticSettings), true);
        else { PromptBox.Text = prompts[step]; if (step == "new") CreateMode.IsChecked = true;
                // Generation is triggered as though the button were clicked, using the prompt and
                // mode set just above.
                await GenerateAsync(this, new RoutedEventArgs(), false); }
        AtomicFile.Write(SmokeOutput("generated.glowdesktop.json"), ThemeCodec.Serialize(current));
        // Record equality with the baseline means nothing was applied, and the status text is
        // included to explain why.
        if (current == before) throw new InvalidOperationException(
            $"UI request failed: {StatusText.Text}");
        // If the selected id no longer exists, the first widget stands in for the checks and the
        // summary.
        var changed = current.Widgets.SingleOrDefault(w => w.Id == selected.Id) ?? current.Widgets[0];
        // The "new" step replaces the whole desktop, so isolation, geometry and function checks
        // apply only to edit steps.
        if (step != "new")
        {
            // The other widgets are compared by their serialized form, and palette and wallpaper
            // must match exactly.
            if (ToTestJson(before.Widgets.Where(w => w.Id != selected.Id)) !=
                ToTestJson(current.Widgets.Where(w => w.Id != selected.Id))
                || before.Palette != current.Palette || before.Wallpaper != current.Wallpaper)
                throw new Exception("Selected customization escaped into another widget or desktop.");
            if (changed.X != selected.X || changed.Y != selected.Y
                || changed.Width != selected.Width
                || changed.Height != selected.Height) throw new Exception("Unexpected geometry change.");
            // Only replace, timer and counter may change the widget's kind or behavior, because
            // their prompts ask for a new function.
            if (step is not ("replace" or "timer" or "counter") && (changed.Kind != selected.Kind
                || ToTestJson(changed.Behavior) != ToTestJson(selected.Behavior)))
                throw new Exception("Customization changed the function.");
            if (step == "style" && (changed.Design?.Background != "#B91C1C"
                || changed.Design?.Foreground != "#FFF2DB" || changed.Design?.Font != "Doppio One"
                || changed.Title != "Friendly neighborhood time")) throw new Exception("Style request not fulfilled.");
            // The pattern binds before &&, so the listed steps all require a fully transparent
            // background and fully opaque content.
            if (step is "clear" or "visible" or "animate" or "replace" or "timer" or "counter" && (changed.Design?.BackgroundOpacity != 0
                || changed.Design?.ContentOpacity != 1)) throw new Exception("Transparency affected the readings.");
            // A redesign may change only the design's Web, Composition and Layers plus the
            // revision, and every other widget and design field must equal the original.
            if (step == "redesign" && (changed with { Design = selected.Design,
                    RedesignRevision = selected.RedesignRevision } != selected
                || changed.Design with { Web = selected.Design.Web,
                    Composition = selected.Design.Composition,
                    Layers = selected.Design.Layers } != selected.Design))
                throw new Exception("Redesign changed customization.");
            // The redesign must also produce a different layout fingerprint, not the same
            // composition again.
            if (step == "redesign" && WebCatalog.LayoutFingerprint(changed.Design.Web)
                == WebCatalog.LayoutFingerprint(selected.Design.Web))
                throw new Exception("Repeated composition.");
            if (step is "animate" or "replace" or "timer" or "counter")
            {
                if (changed.Design?.Font != selected.Design?.Font
                    || changed.Design?.Foreground != selected.Design?.Foreground
                    || changed.Design?.AccentColor != selected.Design?.AccentColor)
                    throw new Exception("Artwork request changed explicit style.");
                // At least one Motif element with kind "omnitrix" must exist for the device to
                // count as present.
                if (changed.Design.Web.Elements.Values.All(n => n.Type is not "Motif"
                    || WebCatalog.String(n, "kind", "") is not "omnitrix"))
                    throw new Exception("Recognizable device missing.");
                await CheckAnimatedArtwork(changed, current);
            }
            if (step == "replace")
            {
                // Removing the time requires a custom kind, behavior type "none", and no Clock
                // element or time/hours/minutes binding.
                var behaviour = WidgetBehaviors.Resolve(changed);
                if (changed.Kind != "custom" || behaviour.Type != "none"
                    || changed.Design.Web.Elements.Values.Any(n => n.Type == "Clock"
                        || WebCatalog.String(n, "binding", "") is "time" or "hours" or "minutes"))
                    throw new Exception("Explicit removal of time was ignored.");
            }
            if (step == "timer" && WidgetBehaviors.Resolve(changed).Type != "timer")
                throw new Exception("Timer conversion ignored.");
            if (step == "counter")
            {
                var counter = WidgetBehaviors.Resolve(changed);
                if (counter.Type != "counter" || counter.Value != 7 || counter.Goal != 20)
                    throw new Exception("Counter data ignored.");
            }
            if (step == "timer")
            {
                // Control actions modify current, so the generated theme is saved and restored,
                // and the rendering and summary then reflect the generated result.
                var origin = current;
                ActOnWidget(changed.Id, "toggle");
                if (!WidgetBehaviors.Resolve(current.Widgets.Single(w => w.Id == changed.Id)).Running)
                    throw new Exception("Timer start failed.");
                // The widget is a 20-minute timer, so 1200 seconds is full. After about 1.2 s of
                // running, the paused remainder must be below 1200, and a reset must restore
                // exactly 1200.
                await Task.Delay(1200);
                ActOnWidget(changed.Id, "toggle");
                var paused = WidgetBehaviors.Resolve(current.Widgets.Single(w => w.Id == changed.Id));
                if (paused.Running || paused.RemainingSeconds >= 1200) throw new Exception("Timer pause lost elapsed time.");
                ActOnWidget(changed.Id, "reset");
                if (WidgetBehaviors.Resolve(current.Widgets.Single(w => w.Id == changed.Id)).RemainingSeconds != 1200)
                    throw new Exception("Timer reset failed.");
                current = origin;
            }
            if (step == "counter")
            {
                var origin = current;
                ActOnWidget(changed.Id, "increment");
                // The counter was requested at value 7, so one increment must give 8.
                if (WidgetBehaviors.Resolve(current.Widgets.Single(w => w.Id == changed.Id)).Value != 8)
                    throw new Exception("Counter increment failed.");
                current = origin;
            }
        }
        // Each widget of the final theme is rendered as a web candidate labelled "render-" plus
        // its id.
        foreach (WidgetSpec spec in current.Widgets)
            await CheckWebCandidate(current, spec, CancellationToken.None, "render-" + spec.Id);
        // The summary records only the endpoint's host, and constructing the Uri throws if the
        // configured endpoint is not a valid absolute URI.
        File.WriteAllText(SmokeOutput("customization-result.json"), System.Text.Json.JsonSerializer.Serialize(new
            { success = true, step, widgetId = changed.Id, service = new Uri(diagnosticSettings!.Ai.Endpoint).Host,
              model = diagnosticSettings.Ai.Model, status = StatusText.Text, fallback = false }, ThemeCodec.Json));
    }
}
