/*
 * Creates and locks down the WebView2 browsers that host widget pages. Environments are created
 * lazily and cached in static tasks: one plain environment with GPU disabled, and two buffered
 * variants chosen by GraphicsCompatibility.AccelerationEnabled. Each has its own cache folder
 * under DataDirectory. Guard applies shared settings, maps glowdesktop.local and the font hosts to
 * folders, and answers a 403 to any request that IsAsset or IsFont does not accept; IsPage limits
 * navigation. CaptureAsync and Decode turn the browser's current output into a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
namespace GlowDesktop.App.Services;
public static class WebRuntime
{
    public const string Origin = "https://glowdesktop.local", Page = Origin + "/index.html";
    /// <summary>
    /// Read only when an environment is first created, so a change after that does not move
    /// existing caches.
    /// </summary>
    public static string DataDirectory { get; set; } = Core.ProductData.DirectoryPath;
    /// <summary>
    /// Each field keeps the first creation task, and later calls return that same task.
    /// </summary>
    static Task<CoreWebView2Environment>? environment;
    static Task<CoreWebView2Environment>? bufferedEnvironment, bufferedGpuEnvironment;
    /// <summary>
    /// A count of one lets a single holder at a time through.
    /// </summary>
    internal static readonly SemaphoreSlim ControllerStartup = new(1, 1);
    /// <summary>
    /// These Chromium switches keep rendering going when the window is hidden or covered.
    /// </summary>
    const string BufferedFlags = "--disable-backgrounding-occluded-windows --disable-renderer-backgrounding --disable-features=CalculateNativeWinOcclusion";
    public static void MapFontFolders(CoreWebView2 core)
    {
        // The cache folder is created so it can always be mapped; the bundle folder is mapped only
        // when it exists.
        Directory.CreateDirectory(FontCatalog.CacheDirectory);
        if (Directory.Exists(FontCatalog.BundleDirectory))
            core.SetVirtualHostNameToFolderMapping("bundled-fonts.glowdesktop.local", FontCatalog.BundleDirectory, CoreWebView2HostResourceAccessKind.Allow);
        core.SetVirtualHostNameToFolderMapping("cached-fonts.glowdesktop.local", FontCatalog.CacheDirectory, CoreWebView2HostResourceAccessKind.Allow);
    }
    /// <summary>
    /// A path length of 45 means "/" plus a 40-character name plus ".ttf". That name must also be
    /// known to FontCatalog.FileForHash.
    /// </summary>
    public static bool IsFont(string address)
        => Uri.TryCreate(address, UriKind.Absolute, out var u) && u.Scheme == "https"
            && u is { Host: "bundled-fonts.glowdesktop.local" or "cached-fonts.glowdesktop.local", Port: 443, UserInfo: "", Query: "", Fragment: "" }
            && u.AbsolutePath.Length == 45 && u.AbsolutePath.EndsWith(".ttf", StringComparison.Ordinal)
            && FontCatalog.FileForHash(u.AbsolutePath[1..^4]) != null;
    public static Task<CoreWebView2Environment> EnvironmentAsync()
    {
        return environment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDirectory, "web-cache"),
            new CoreWebView2EnvironmentOptions("--disable-gpu"));
    }
    public static Task<CoreWebView2Environment> BufferedEnvironmentAsync()
    {
        // Without acceleration, both GPU and GPU compositing are switched off. The two buffered
        // variants never share a cache folder.
        if (!GraphicsCompatibility.AccelerationEnabled)
            return bufferedEnvironment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDirectory, "web-frames-cache"),
                new CoreWebView2EnvironmentOptions("--disable-gpu --disable-gpu-compositing " + BufferedFlags));
        return bufferedGpuEnvironment ??= CoreWebView2Environment.CreateAsync(null, Path.Combine(DataDirectory, "web-gpu-frames-cache"),
        new CoreWebView2EnvironmentOptions(BufferedFlags));
    }
    /// <summary>The browser's current output as a frozen image.</summary>
    public static async Task<BitmapSource> CaptureAsync(CoreWebView2 core)
    {
        using var stream = new MemoryStream();
        await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, stream);
        // The capture leaves the stream at its end, so it is rewound before decoding.
        stream.Position = 0;
        return Decode(stream);
    }
    /// <summary>A PNG frame decoded at once and frozen, so it can be shown after the stream is gone.</summary>
    public static BitmapSource Decode(Stream png)
    {
        var image = BitmapFrame.Create(png, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // Freezing also lets the image be used from threads other than the one that made it.
        image.Freeze();
        return image;
    }
    /// <summary>
    /// Only the exact page address passes; any query, fragment or other path fails.
    /// </summary>
    public static bool IsPage(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "https" && u is { Host: "glowdesktop.local", Port: 443, AbsolutePath: "/index.html", Query: "", UserInfo: "", Fragment: "" };
    /// <summary>
    /// Just these four files are served from the page host.
    /// </summary>
    public static bool IsAsset(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.Scheme == "https" && u is { Host: "glowdesktop.local", Port: 443, Query: "", UserInfo: "", Fragment: "" }
            && u.AbsolutePath is "/index.html" or "/app.js" or "/app.css" or "/DoppioOne.ttf";
    /// <summary>
    /// The settings, request filter and navigation guards every widget browser shares; blocked
    /// is called for each refused request.
    /// </summary>
    public static void Guard(CoreWebView2 core, string folder, Action blocked)
    {
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsBuiltInErrorPageEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;
        // The page folder is served under glowdesktop.local with cross-origin access denied.
        core.SetVirtualHostNameToFolderMapping("glowdesktop.local", folder, CoreWebView2HostResourceAccessKind.DenyCors);
        // The "*" filter routes every request, mapped hosts included, through the handler below.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        WebRuntime.MapFontFolders(core);
        core.WebResourceRequested += (_, args) =>
        {
            // Accepted requests get no Response set, so the folder mapping serves them.
            if (!WebRuntime.IsFont(args.Request.Uri) && !WebRuntime.IsAsset(args.Request.Uri))
            {
                blocked();
                // A refused request gets an empty 403 body instead of reaching the network.
                args.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(), 403, "Blocked", "Content-Type: text/plain");
            }
        };
        core.NavigationStarting += (_, args) =>
        {
            // Navigation is allowed only to the page itself.
            if (!WebRuntime.IsPage(args.Uri))
            {
                args.Cancel = true;
            }
        };
        // All subframe navigations are cancelled, so the page cannot load frames.
        core.FrameNavigationStarting += (_, args) => args.Cancel = true;
        // Marking the request handled stops a new window from opening.
        core.NewWindowRequested += (_, args) => args.Handled = true;
        core.DownloadStarting += (_, args) => args.Cancel = true;
        core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
    }
}
