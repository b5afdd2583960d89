/*
 * Decides at startup, from marker files in the product data folder and command-line flags, whether
 * WPF renders in software mode and whether a GPU session runs. Initialize must run before WPF
 * creates resources. RecoverToCpu and Finish act on the session it may have started.
 */
using GlowDesktop.Core;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;

namespace GlowDesktop.App.Services;

/// <summary>Applies rendering modes to WPF, including runtime GPU fallback.</summary>
public static class GraphicsCompatibility
{
    private static GraphicsSession? session;
    public static bool Enabled { get; private set; }
    public static bool Simplified { get; private set; }
    public static bool AccelerationEnabled { get; private set; }

    /// <summary>Call before WPF resources or windows are created.</summary>
    public static void Initialize(string[] args, bool diagnostic)
    {
        // This marker enables the mode, and a second marker in the same folder adds Simplified.
        string modePath = Path.Combine(ProductData.DirectoryPath, "software-rendering.enabled");
        Enabled = File.Exists(modePath);
        Simplified = Enabled && File.Exists(Path.Combine(Path.GetDirectoryName(modePath)!, "minimal-rendering.enabled"));
        bool bufferedProbe = args.Contains("--buffered-render-probe");
        // The probe flag forces the mode on, clears Simplified, and allows acceleration only with
        // --gpu.
        if (bufferedProbe) { Enabled = true; Simplified = false; AccelerationEnabled = args.Contains("--gpu"); }
        else if (Enabled && !Simplified && !diagnostic)
        {
            // A session starts only in full, non-diagnostic mode. IO or permission failures count
            // as no acceleration.
            session = new GraphicsSession(Path.GetDirectoryName(modePath)!);
            try { AccelerationEnabled = session.Start(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { AccelerationEnabled = false; }
        }
        // Software-only applies when acceleration is off, or for a probe without --desktop. For
        // example, a probe with --gpu but no --desktop still renders in software.
        if (Enabled && (!AccelerationEnabled || bufferedProbe && !args.Contains("--desktop")))
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    /// <summary>Switches to software rendering and quarantines the GPU session.</summary>
    public static void RecoverToCpu(string reason)
    {
        // Acts only once, because later calls find acceleration already off.
        if (!AccelerationEnabled) return;
        AccelerationEnabled = false;
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        try { session?.Quarantine(reason); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public static void Finish(bool clean)
    {
        // IO and permission errors are swallowed so shutdown proceeds.
        try { session?.Finish(clean); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
