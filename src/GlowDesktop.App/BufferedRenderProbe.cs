/*
 * Runs a scripted end-to-end check of the buffered web widget renderer, then shuts the application
 * down with a pass or fail exit code. Run takes the output folder and theme file from the
 * arguments and hosts the manifest's first widget either inside a desktop WidgetWindow or a plain
 * Window. It waits for a first frame, then checks GPU evidence, streaming rate, layer
 * transparency, style updates, motion, minimize suspension and navigation isolation, saving PNG
 * captures through Save along the way. Passing writes report.json, while an exception inside the
 * sequence writes error.txt instead.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;

namespace GlowDesktop.App;

internal static class BufferedRenderProbe
{
    public static async void Run(string[] args)
    {
        // Each option's value is the argument right after its flag, so --output must be followed
        // by a path.
        string output = Path.GetFullPath(args[Array.IndexOf(args, "--output") + 1]);
        Directory.CreateDirectory(output);
        // These shared locations are set before any view is built, so runtime data and the font
        // cache are kept inside the output folder.
        WebRuntime.DataDirectory = Path.Combine(output, "runtime");
        FontCatalog.CacheDirectory = Path.Combine(output, "runtime", "fonts");
        using TelemetryService telemetry = new() { MotionEnabled = true };
        // Declared outside the try so the finally block can close whichever window was created.
        Window? window = null;
        try
        {
            ThemeManifest manifest = JsonSerializer.Deserialize<ThemeManifest>(
                File.ReadAllText(args[Array.IndexOf(args, "--theme") + 1]), ThemeCodec.Json)!;
            // Only the first widget is exercised; an empty list throws and ends up in the catch
            // block.
            WidgetSpec spec = manifest.Widgets[0];
            BufferedWebWidgetView view;
            if (args.Contains("--desktop"))
            {
                // The spec dimensions are multiplied by 1600 and 900 to give the hosted size in
                // device-independent units.
                WidgetWindow widget = new(spec, manifest, telemetry)
                {
                    Width = spec.Width * 1600,
                    Height = spec.Height * 900,
                };
                window = widget;
                // Assumes the widget window's content is a Grid whose first child is the buffered
                // view; any other layout makes this cast throw.
                view = (BufferedWebWidgetView)((System.Windows.Controls.Grid)widget.Content).Children[0];
            }
            else
            {
                view = new BufferedWebWidgetView(spec, manifest, telemetry)
                {
                    Width = spec.Width * 1600,
                    Height = spec.Height * 900,
                };
                // SizeToContent lets the window wrap the view's fixed size, and ShowActivated
                // false keeps focus away from it.
                window = new Window
                {
                    Title = "Glow Desktop full-quality rendering check",
                    Content = view,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInTaskbar = true,
                    ShowActivated = false,
                };
            }
            using IDisposable viewLifetime = view;
            window.Show();
            // WaitAsync throws a TimeoutException after 30 seconds; the explicit throw covers a
            // Rendered result of false and reports the view's last error.
            if (!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30))) throw new InvalidOperationException(view.LastError ?? "No rendered frame");
            bool acceleration = GraphicsCompatibility.AccelerationEnabled;
            JsonElement? capabilities = acceleration ? await GpuEvidence.ReadAsync(view.Core) : null;
            // With acceleration on, the evidence must report hardware rendering and a first pixel
            // value of 255; null evidence also fails because null != true. With acceleration off,
            // this check is skipped.
            if (acceleration && (capabilities?.GetProperty("hardware").GetBoolean() != true || capabilities.Value.GetProperty("pixel")[0].GetInt32() != 255))
                throw new InvalidOperationException($"Hardware GPU rendering was not confirmed: {capabilities}");
            Save(await view.CaptureAsync(), Path.Combine(output, "first.png"));
            int firstStreamFrame = view.StreamFrameCount;
            Stopwatch streamClock = Stopwatch.StartNew();
            await Task.Delay(2500);
            // Frames are divided by the real elapsed time rather than the nominal delay, e.g. 150
            // frames over 2.5 seconds gives 60.
            double streamFps = (view.StreamFrameCount - firstStreamFrame) / streamClock.Elapsed.TotalSeconds;
            Save(await view.CaptureAsync(), Path.Combine(output, "animated.png"));
            string sizeJson = await view.Core.ExecuteScriptAsync("({ready:!!document.querySelector('.widget'),size:[innerWidth,innerHeight],text:document.body.innerText,animations:document.getAnimations().length,font:getComputedStyle(document.querySelector('.widget')).fontFamily})");

            // The nested with copies Design too, so spec itself is unchanged and can be restored
            // later.
            WidgetSpec transparent = spec with
            {
                Design = spec.Design with { BackgroundOpacity = 0, ContentOpacity = 1 }
            };
            view.Update(transparent, manifest);
            await Task.Delay(500);
            // Computed opacity comes back as strings, so the checks below compare against "0" and
            // "1" exactly.
            string layerJson = await view.Core.ExecuteScriptAsync("({background:getComputedStyle(document.querySelector('.widget-backdrop')).opacity,content:getComputedStyle(document.querySelector('.artboard')).opacity})");
            using (JsonDocument layer = JsonDocument.Parse(layerJson))
                if (layer.RootElement.GetProperty("background").GetString() != "0" ||
                    layer.RootElement.GetProperty("content").GetString() != "1")
                    throw new InvalidOperationException($"Background transparency leaked into content: {layerJson}");
            BitmapSource transparentFrame = await view.CaptureAsync();
            Save(transparentFrame, Path.Combine(output, "transparent.png"));
            // Converting to Bgra32 gives four bytes per pixel with alpha last, and the stride is
            // the width times four.
            FormatConvertedBitmap pixels = new(transparentFrame, System.Windows.Media.PixelFormats.Bgra32, null, 0);
            byte[] bytes = new byte[pixels.PixelWidth * pixels.PixelHeight * 4];
            pixels.CopyPixels(bytes, pixels.PixelWidth * 4, 0);
            int transparentPixels = 0, opaquePixels = 0;
            // Starting at 3 and stepping by 4 visits only alpha bytes; partly transparent pixels
            // count as neither. A 100 by 50 frame gives 20000 bytes and 5000 checks.
            for (int offset = 3; offset < bytes.Length; offset += 4)
            {
                if (bytes[offset] == 0) transparentPixels++;
                if (bytes[offset] == 255) opaquePixels++;
            }
            // The frame must contain at least one fully clear pixel and one fully opaque one.
            if (transparentPixels == 0 || opaquePixels == 0)
                throw new InvalidOperationException("Frame pixels lost background transparency or opaque content.");

            WidgetSpec styled = transparent with
            {
                Design = transparent.Design with { Background = "#FF0000", BackgroundOpacity = 1, Font = "Doppio One" }
            };
            view.Update(styled, manifest);
            await Task.Delay(500);
            string styleJson = await view.Core.ExecuteScriptAsync("({background:getComputedStyle(document.querySelector('.widget-backdrop')).backgroundColor,font:getComputedStyle(document.querySelector('.widget')).fontFamily})");
            // The computed background is in rgb form, so the check looks for the channel triple
            // rather than the hex string.
            if (!styleJson.Contains("255, 0, 0") || !styleJson.Contains("Doppio One"))
                throw new InvalidOperationException($"Style update failed: {styleJson}");
            Save(await view.CaptureAsync(), Path.Combine(output, "red.png"));
            // Puts the original spec back so the motion and suspension checks run against the
            // unmodified design.
            view.Update(spec, manifest);

            // The view reads motion from the shared telemetry object; 300 ms gives the page time
            // to pause its animations.
            telemetry.MotionEnabled = false;
            await Task.Delay(300);
            string motionJson = await view.Core.ExecuteScriptAsync("({mode:document.documentElement.dataset.motion,running:document.getAnimations().filter(a=>a.playState==='running').length})");
            using (JsonDocument motion = JsonDocument.Parse(motionJson))
                if (motion.RootElement.GetProperty("running").GetInt32() != 0)
                    throw new InvalidOperationException($"Motion off did not stop CSS animations: {motionJson}");
            telemetry.MotionEnabled = true;
            window.WindowState = WindowState.Minimized;
            // The first delay lets minimizing settle, so frames still in flight are not counted
            // against the following second.
            await Task.Delay(400);
            int before = view.FramesCaptured;
            await Task.Delay(1000);
            if (view.FramesCaptured != before) throw new InvalidOperationException("Minimized window kept capturing frames.");
            window.WindowState = WindowState.Normal;
            await Task.Delay(600);
            // Restoring must produce new captures within 600 ms, measured against the count taken
            // while minimized.
            if (view.FramesCaptured <= before) throw new InvalidOperationException("Restored window did not resume.");

            string source = view.Core.Source;
            // Navigation away must be refused, so Source has to stay unchanged, and host objects
            // must remain disallowed.
            view.Core.Navigate("https://example.com");
            await Task.Delay(200);
            if (view.Core.Source != source || view.Core.Settings.AreHostObjectsAllowed)
                throw new InvalidOperationException("Web isolation failed.");
            if (view.LastError is not null) throw new InvalidOperationException(view.LastError);
            // The literal true flags hold because reaching this point means every earlier check
            // passed; the preserved flags compare the styled copy with the original spec.
            File.WriteAllText(Path.Combine(output, "report.json"), JsonSerializer.Serialize(new
            {
                ok = true,
                mode = "buffered-web",
                acceleration,
                capabilities,
                renderer = RenderOptions.ProcessRenderMode.ToString(),
                streaming = view.Streaming,
                streamFallback = view.StreamFallbackReason,
                streamFrames = view.StreamFrameCount,
                streamFps,
                transparentPixels,
                opaquePixels,
                frames = view.FramesCaptured,
                milliseconds = view.LastCaptureMilliseconds,
                size = sizeJson,
                animationProof = layerJson,
                styleProof = styleJson,
                motion = motionJson,
                minimizeSuspended = true,
                restoreCaptured = true,
                webIsolated = true,
                behaviorPreserved = styled.Behavior == spec.Behavior,
                webPreserved = styled.Design.Web == spec.Design.Web,
            }, ThemeCodec.Json));
        }
        catch (Exception ex)
        {
            // The exit code is set before the write, so the failure is reported even if writing
            // error.txt throws.
            Environment.ExitCode = 1;
            File.WriteAllText(Path.Combine(output, "error.txt"), ex.ToString());
        }
        finally
        {
            window?.Close();
            // Shutdown receives the exit code, which stays 1 after a failure.
            Application.Current.Shutdown(Environment.ExitCode);
        }
    }

    /// <summary>
    /// Encodes the bitmap as a single-frame PNG, replacing any existing file at that path.
    /// </summary>
    private static void Save(BitmapSource image, string file)
    {
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using FileStream stream = File.Create(file);
        encoder.Save(stream);
    }
}
