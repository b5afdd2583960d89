/*
 * Starts the desktop app and shuts it down. Startup checks link arguments, runs the buffered
 * render probe on its own, then takes a named mutex so only one normal instance runs. A second
 * instance passes a link on to the running one. Otherwise startup sets up graphics compatibility,
 * adds a crash handler and shows the main window. On exit it reports whether the run ended cleanly
 * and releases the mutex.
 */
using System;
using System.IO;
using System.Linq;
using GlowDesktop.App.Services;
using Microsoft.Win32;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class App : Application
{
    Mutex? instance;
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Any link-scheme argument requires exactly one argument that parses as a community link;
        // for example, a link plus any other argument exits with code 1.
        if (e.Args.Any(a => a.StartsWith("glowdesktop:", StringComparison.OrdinalIgnoreCase) || a.StartsWith("melsanix:", StringComparison.OrdinalIgnoreCase)) && (e.Args.Length != 1 || CommunityTheme.ParseLink(e.Args[0]) is null))
        {
            Shutdown(1);
            return;
        }
        // The probe runs before the mutex is taken, so an open instance does not block it, and it
        // returns without making a window.
        if (e.Args.Contains("--buffered-render-probe"))
        {
            GraphicsCompatibility.Initialize(e.Args, diagnostic: true);
            BufferedRenderProbe.Run(e.Args);
            return;
        }
        bool diagnostic = e.Args.Contains("--smoke-test") || e.Args.Contains("--web-smoke-test") || e.Args.Contains("--live-design-test") || e.Args.Contains("--profile-rendering") || e.Args.Contains("--customization-test") || e.Args.Contains("--composition-test");
        // Diagnostic runs put the process id in the mutex name, so they never clash with the
        // normal instance or with each other; first is false when another process already owns the
        // name.
        instance = new Mutex(true, diagnostic ? "Local\\GlowDesktop.Diagnostic." + Environment.ProcessId : "Local\\MelsaNix.Studio.v1", out var first);
        if (!first)
        {
            string? link = e.Args.FirstOrDefault(a => CommunityTheme.ParseLink(a) is not null);
            // The message appears when there is no link to forward or forwarding fails.
            if (link is null || !CommunityActivation.Forward(link))
                MessageBox.Show("Glow Desktop is already open. Restore its window from the taskbar.", "Glow Desktop");
            Shutdown();
            return;
        }
        GraphicsCompatibility.Initialize(e.Args, diagnostic);
        // Diagnostic runs write the exception to smoke-error.txt only when --output is followed by
        // a value; normal runs switch to CPU rendering before closing.
        DispatcherUnhandledException += (_, args) =>
        {
            if (diagnostic)
            {
                int outputIndex = Array.IndexOf(e.Args, "--output");
                if (outputIndex >= 0 && outputIndex + 1 < e.Args.Length) { Directory.CreateDirectory(e.Args[outputIndex + 1]); File.WriteAllText(Path.Combine(e.Args[outputIndex + 1], "smoke-error.txt"), args.Exception.ToString()); }
                args.Handled = true;
                Shutdown(1);
                return;
            }
            GraphicsCompatibility.RecoverToCpu("An unhandled application failure occurred during the GPU session.");
            MessageBox.Show("Glow Desktop encountered an unexpected error and will close. Reopen it to recover your previous wallpaper.", "Glow Desktop", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
            Shutdown(1);
        };
        try
        {
            var window = new MainWindow(e.Args);
            Application.Current.MainWindow = window;
            if (GraphicsCompatibility.Simplified && e.Args.Contains("--customization-test"))
                window.RunWithoutDisplay();
            else
            {
                // This throw goes to the catch below, which records it as a startup failure.
                if (GraphicsCompatibility.Enabled && e.Args.Contains("--web-smoke-test")) throw new InvalidOperationException("GPU composition diagnostics are disabled after a display-driver timeout. Use the buffered rendering check.");
                window.Show();
            }
        }
        catch (Exception ex)
        {
            if (!diagnostic)
                MessageBox.Show("Glow Desktop could not start: " + ex.Message, "Glow Desktop");
            else
            {
                int outputIndex = Array.IndexOf(e.Args, "--output");
                if (outputIndex >= 0 && outputIndex + 1 < e.Args.Length) { Directory.CreateDirectory(e.Args[outputIndex + 1]); File.WriteAllText(Path.Combine(e.Args[outputIndex + 1], "smoke-error.txt"), ex.ToString()); }
            }
            Shutdown(1);
        }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Only exit code 0 counts as a clean finish; the mutex is released afterwards.
        GraphicsCompatibility.Finish(e.ApplicationExitCode == 0);
        instance?.Dispose();
        base.OnExit(e);
    }
}
