/*
 * Runs the "generate preview" flow. A prompt is either applied locally as a precise edit, or sent
 * to the AI client, which returns a theme manifest. That manifest then goes through photo
 * resolution, an optional wallpaper-matching pass, widget preparation, font loading and
 * verification or repair before it replaces `current`. The `generation` token source doubles as
 * the busy flag and the cancellation source. It is created before any awaited work and disposed
 * and cleared in the `finally` block, which also restores the buttons. Only the end of a
 * successful run changes `current`, the draft and `lastGenerationCreated`.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using GlowDesktop.App.Services;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// When keepWallpaper is true, the wallpaper present at the start is forced back onto the
    /// result, both right after the first AI pass and again after repair.
    /// </summary>
    private async Task GenerateAsync(object sender, RoutedEventArgs e, bool keepWallpaper)
    {
        // A non-null source means a run is already in flight, so repeated clicks are ignored
        // rather than starting a second request.
        if (generation is not null) return;

        var prompt = PromptBox.Text.Trim();
        // This check sits before the try block, so an empty prompt returns without creating a
        // token or touching the button state.
        if (prompt.Length == 0)
        {
            Status("Describe the desktop you'd like to create.", error: false);
            PromptBox.Focus();
            return;
        }
        // Keep the current wallpaper across "another option" attempts.
        WallpaperSpec? retainedWallpaper = keepWallpaper ? current.Wallpaper : null;
        try
        {
            ThemeManifest request;
            // Precise edits skip the key and model check and the AI entirely. They still create a
            // token, so Cancel works during font download and the finally block resets the UI.
            if (PreciseEdits.TryApply(prompt, current, selectedWidgetId, out request))
            {
                // The owned font remains active until a successful preview becomes
                // current, so a rejected request cannot strand the interface in a fallback face.
                generation = new CancellationTokenSource();
                RefreshActions();
                CancelButton.Visibility = Visibility.Visible;
                await FontCatalog.EnsureAvailableAsync(request, generation.Token, message => Status(message, false));
                // RememberPreview runs before `current` is overwritten, so whatever it records is
                // the theme that was showing before this edit.
                RememberPreview();
                current = WebMigration.Ensure(request);
                RenderPreview();
                SaveDraft();
                PromptBox.Clear();
                AddMessage("GLOWDESKTOP", request.Description, true);
                Status(request.Description, error: false);
                return;
            }
            // Diagnostic settings, when present, take precedence over the stored ones.
            var stored = diagnosticSettings ?? settings.Load();
            var key = SettingsStore.ReadKey(stored);
            // Returning here still passes through the finally block. With `generation` still null,
            // it only resets the button text and refreshes the actions.
            if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(stored.Ai.Model))
            {
                Settings_Click(sender, e);
                Status("Add a model and key, then generate your preview.", error: false);
                return;
            }

            generation = new CancellationTokenSource();
            RefreshActions();
            GenerateButton.Content = "Designing your desktop…";
            CancelButton.Visibility = Visibility.Visible;
            AddMessage("YOU", prompt, false);
            // A malformed endpoint makes `new Uri` throw UriFormatException. That derives from
            // FormatException, so the outer handler reports it.
            Status($"Designing with {new Uri(stored.Ai.Endpoint).Host}…", error: false);

            // The counters give each inspection callback its own file, for example
            // composition-step-1.json, then composition-step-2.json.
            int compositionStep = 0, artworkStep = 0;
            lastGenerationCreated = false;
            var client = new AiThemeClient(http)
            {
                CompositionPlanned = value => Dispatcher.Invoke(() =>
                {
                    // "none" and "create_wallpaper" get their own messages; any other action is
                    // treated as the wallpaper having been chosen.
                    Status(value.Action == "none"
                        ? "The visual world is already right; improving the tasteful design details…"
                        : value.Action == "create_wallpaper"
                            ? "Shaping a new dreamlike backdrop around the design…"
                            : "The wallpaper has been chosen; arranging the widget symphony…", error: false);
                }),
                InspectDesignConcept = arguments.Contains("--composition-test")
                    ? text => File.WriteAllText(
                        Path.Combine(AppPaths.State, $"composition-step-{++compositionStep}.json"),
                        text)
                    : null,
                InspectGeneratedDesign = arguments.Contains("--customization-test") ||
                        arguments.Contains("--composition-test")
                    ? text => File.WriteAllText(
                        Path.Combine(AppPaths.State, $"customization-pass-{++artworkStep}.json"),
                        text)
                    : null
            };
            ConfigureReferences(client);
            var wallpaper = WallpaperAnalysis.Read(current, AiThemeClient.CanSendWallpaper(stored.Ai));
            ThemeManifest created;
            // The mode is "edit" when Refine is checked, otherwise "auto" when Auto is checked,
            // and "new" otherwise.
            created = await client.GenerateWebThemeAsync(stored.Ai, key, prompt, current,
                generation.Token, selectedWidgetId,
                RefineMode.IsChecked == true ? "edit" : AutoMode.IsChecked == true ? "auto" : "new",
                wallpaper, FontCatalog.ForRequest(prompt, current),
                message => Dispatcher.Invoke(() => Status(message, error: false)));
            // The warnings are snapshotted after the first pass, before the client is called again
            // for refinement.
            var qualityWarnings = client.LastQualityWarnings.ToArray();
            if (retainedWallpaper is not null)
            {
                created = created with { Wallpaper = retainedWallpaper };
            }
            if (arguments.Contains("--composition-test"))
            {
                AtomicFile.Write(SmokeOutput("reference-delivery.json"),
                    JsonSerializer.Serialize(new
                    {
                        imageSent = client.LastReferenceImagesSent,
                        references = client.LastVisualReferences.Select(r => r.Id)
                    }, ThemeCodec.Json));
            }

            generation.Token.ThrowIfCancellationRequested();
            // The pattern is read before ResolvePhoto because the refinement condition compares it
            // with the pattern afterwards: "photo" before and "image" after.
            var photoRequested = created.Wallpaper.Pattern == "photo";
            bool createdNew = client.LastGeneratedWasNew;
            created = await ResolvePhoto(created, generation.Token, false);
            // Once the photo is in place, a second pass refines the widgets around it
            // while the wallpaper itself stays unchanged.
            if (photoRequested && createdNew && created.Wallpaper.Pattern == "image" &&
                photoWarning is null)
            {
                Status("Matching new widgets to the selected wallpaper…", error: false);
                var analysis = WallpaperAnalysis.Read(created, AiThemeClient.CanSendWallpaper(stored.Ai));
                try
                {
                    // The refinement is an "edit" with no selected widget, built on the theme that
                    // already has its wallpaper resolved.
                    var refined = await client.GenerateWebThemeAsync(stored.Ai, key, "Refine this newly created theme to match the actual wallpaper analysis/attachment. Recompose this desktop around the ACTUAL wallpaper. Plan positions and sizes first, preserve every widget function, title, saved text and explicit user color/font requests. Arrange widgets in quiet space, then redesign their inner layouts. Keep wallpaper unchanged. Original request: " + prompt,
                        created, generation.Token, null, "edit", analysis, FontCatalog.ForRequest(prompt, created),
                        message => Dispatcher.Invoke(() => Status(message, error: false)));
                    // The refined design is only taken when the pass chose to recompose.
                    if (client.LastComposition is { Action: "recompose" })
                        created = refined;
                }
                catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or
                    JsonException or NotSupportedException or OperationCanceledException)
                {
                    generation.Token.ThrowIfCancellationRequested();
                    created = created with
                    {
                        Description = "Wallpaper loaded. The optional matching pass could not finish; the initial widget designs were kept for review."
                    };
                }
            }
            // Behaviors are prepared against the current UTC time, then every widget is
            // normalized.
            created = WidgetBehaviors.Prepare(created, DateTimeOffset.UtcNow);
            created = created with { Widgets = created.Widgets.Select(WidgetFactory.Normalize).ToList() };
            // The joined text is capped at 500 characters. For example, a 480-character
            // description plus a space and a 40-character warning gives 521 characters, and
            // Math.Min cuts that to 500. When the total is shorter, the length passed is exactly
            // the joined length, so Substring stays in range.
            if (photoWarning is not null)
                created = created with
                {
                    Description = (created.Description + " " + photoWarning).Substring(0,
                        Math.Min(500, created.Description.Length + photoWarning.Length + 1))
                };

            await FontCatalog.EnsureAvailableAsync(created, generation.Token, message => Status(message, false));
            EnsureResources(created);
            ThemeCodec.Serialize(created);
            // VerifyOrRepairWeb receives the still-unchanged `current` next to the candidate,
            // using the same key and token.
            created = await VerifyOrRepairWeb(created, current, stored.Ai, key, generation.Token);
            // Preserve provenance even when the new design passed through edit mode.
            created = created with { Origin = createdNew ? null : current.Origin };
            if (retainedWallpaper is not null)
            {
                created = created with { Wallpaper = retainedWallpaper };
            }
            // This is the last cancellation check. Everything after it commits the new theme, so a
            // cancel after this point no longer undoes the run.
            generation.Token.ThrowIfCancellationRequested();
            RememberPreview();
            current = created;
            // The flag was cleared at the start of the run and becomes true only here, on success.
            lastGenerationCreated = createdNew;
            RenderPreview();
            SaveDraft();
            UiMotion.Reveal(PreviewCanvas);
            PromptBox.Clear();
            AddMessage("GLOWDESKTOP", created.Description, true);
            foreach (var note in qualityWarnings)
                AddMessage("PREVIEW NOTE", note, true);
            if (arguments.Contains("--composition-test"))
            {
                AtomicFile.Write(SmokeOutput("quality-notes.json"),
                    JsonSerializer.Serialize(qualityWarnings, ThemeCodec.Json));
            }

            // Disclose any live-data limitation before the preview is considered ready.
            if (Regex.IsMatch(prompt, @"\bgpu\b", RegexOptions.IgnoreCase))
                AddMessage("DATA SOURCES",
                    "CPU, memory and disk readings are live. GPU monitoring is not connected yet; this preview does not include live GPU readings.", true);
            Status("Your design is ready to preview. Apply when it feels right.", error: false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught here before the general handler, and `current` is left
            // unchanged because no assignment happened.
            Status("Request canceled or timed out. Your current theme is unchanged.", error: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or
            JsonException or NotSupportedException or InvalidOperationException or
            System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception or FormatException)
        {
            ReportDesignFailure(ex, "COULDN'T GENERATE");
        }
        finally
        {
            // This runs after every exit inside the try, including the early returns at 53 and 61.
            // Clearing `generation` re-enables new runs.
            generation?.Dispose();
            generation = null;
            GenerateButton.Content = "✧  Generate preview";
            CancelButton.Visibility = Visibility.Collapsed;
            RefreshActions();
        }
    }
}
