/*
 * Converts images by posting them as base64 JSON to a page in a hidden WebView2 window and
 * awaiting its reply. Initialize must finish before Convert: it creates the environment and limits
 * navigation and resource loads to two files under a virtual host. It also wires the message
 * handler and waits for the page's ready message. Convert runs one request at a time, tracked by
 * pending and matched by the sequence number echoed back.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace GlowDesktop.App.Services;

/// <summary>
/// Image codec running in a process-isolated, origin-locked WebView2.
/// Native/.NET image libraries never receive the untrusted pixels.
/// </summary>
public sealed class CommunityImageCodec : IDisposable
{
	private const string Origin = "https://media.glowdesktop.local";
	private readonly Window window;
	private readonly WebView2 browser = new();
	/// <summary>
	/// Completed by the page's {"ready": true} message; Initialize waits up to 20 s for it.
	/// </summary>
	private readonly TaskCompletionSource<bool> ready = new();
	/// <summary>
	/// Non-null only while a Convert call waits; the message, process-failure and Dispose handlers
	/// complete it.
	/// </summary>
	private TaskCompletionSource<byte[]>? pending;
	/// <summary>
	/// Incremented once per request; a reply carrying any other id is ignored.
	/// </summary>
	private int sequence;

	public CommunityImageCodec(Window owner)
	{
		// Hosts the browser in a 32×32 window at 1% opacity that never activates, ignores hit
		// tests and stays off the taskbar.
		window = new Window
		{
			Owner = owner, Content = browser, Width = 32, Height = 32,
			WindowStyle = WindowStyle.None, ShowInTaskbar = false,
			ShowActivated = false, Opacity = .01, IsHitTestVisible = false,
		};
	}

	public async Task Initialize(CancellationToken ct)
	{
		window.Show();
		CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
			null, Path.Combine(WebRuntime.DataDirectory, "media-codec-cache"),
			new CoreWebView2EnvironmentOptions(
				"--disable-gpu --disable-gpu-compositing"));
		await browser.EnsureCoreWebView2Async(environment).WaitAsync(TimeSpan.FromSeconds(25), ct);
		CoreWebView2 core = browser.CoreWebView2;
		core.Settings.AreHostObjectsAllowed = false;
		core.Settings.AreDevToolsEnabled = false;
		core.Settings.AreDefaultScriptDialogsEnabled = false;
		core.Settings.AreDefaultContextMenusEnabled = false;
		core.Settings.IsPasswordAutosaveEnabled = false;
		core.Settings.IsGeneralAutofillEnabled = false;
		core.SetVirtualHostNameToFolderMapping(
			"media.glowdesktop.local",
			Path.Combine(AppContext.BaseDirectory, "Assets", "MediaCodec"),
			CoreWebView2HostResourceAccessKind.DenyCors);
		// Only the page itself may load; any other top-level URL and every frame navigation is
		// cancelled.
		core.NavigationStarting += (_, e) => e.Cancel = e.Uri != Origin + "/index.html";
		core.FrameNavigationStarting += (_, e) => e.Cancel = true;
		core.NewWindowRequested += (_, e) => e.Handled = true;
		core.DownloadStarting += (_, e) => e.Cancel = true;
		core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
		// Every request is filtered; anything other than the two allowed files or blob URLs of
		// this origin gets an empty 403.
		core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
		core.WebResourceRequested += (_, e) =>
		{
			if (!IsAllowed(e.Request.Uri) &&
				!e.Request.Uri.StartsWith("blob:" + Origin + "/", StringComparison.Ordinal))
				e.Response = core.Environment.CreateWebResourceResponse(
					new MemoryStream(), 403, "Blocked", "");
		};
		core.ProcessFailed += (_, _) => pending?.TrySetException(new InvalidDataException(
			"The isolated image decoder stopped. Your Collection is unchanged."));
		core.WebMessageReceived += (_, e) =>
		{
			// Messages from another source, or longer than 58,720,256 characters (56 MiB), are
			// dropped without completing pending.
			if (e.Source != Origin + "/index.html" || e.WebMessageAsJson.Length > 58_720_256) return;
			try
			{
				using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
				if (message.RootElement.TryGetProperty("ready", out JsonElement readyState) &&
					readyState.ValueKind == JsonValueKind.True)
				{
					ready.TrySetResult(true);
					return;
				}
				// A reply whose id isn't the current sequence is ignored, for example a late
				// answer to a timed-out request 3 while request 4 runs.
				if (!message.RootElement.TryGetProperty("id", out JsonElement id) ||
					!id.TryGetInt32(out int responseId) || responseId != sequence)
					return;
				if (message.RootElement.TryGetProperty("error", out JsonElement _))
				{
					pending?.TrySetException(new InvalidDataException(
						"Image conversion failed. Your local wallpaper is unchanged."));
					return;
				}
				string data = message.RootElement.GetProperty("data").GetString()!;
				pending?.TrySetResult(System.Convert.FromBase64String(data));
			}
			catch (Exception exception) when (exception is
				JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
			{
				pending?.TrySetException(new InvalidDataException("Invalid image decoder response."));
			}
		};
		core.Navigate(Origin + "/index.html");
		await ready.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
	}

	public async Task<byte[]> Convert(
		byte[] source, bool decode, bool preview, CancellationToken ct)
	{
		if (pending is not null) throw new InvalidOperationException("Image conversion is already running.");
		// Size is checked before sending; decode input also gets a WebP header check with the
		// wallpaper flag.
		if (source.Length > ImageBudget.MaxBytes) throw new InvalidDataException("Image exceeds the local decoding budget.");
		if (decode) CommunityMedia.WebpDimensions(source, false);
		pending = new TaskCompletionSource<byte[]>();
		try
		{
			browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
			{
				id = ++sequence, op = decode ? "decode" : "encode",
				preview, data = System.Convert.ToBase64String(source),
			}));
			// Times out after 60 s. The finally block clears pending, so the next call can start
			// even after a timeout or cancellation.
			byte[] result = await pending.Task.WaitAsync(TimeSpan.FromSeconds(60), ct);
			// Encoded output is checked with the caller's preview flag before it is returned.
			if (!decode) CommunityMedia.WebpDimensions(result, preview);
			return result;
		}
		finally { pending = null; }
	}

	public void Dispose()
	{
		pending?.TrySetCanceled();
		browser.Dispose();
		window.Close();
	}

	internal static bool IsAllowed(string uri) =>
		uri == Origin + "/index.html" || uri == Origin + "/codec.js";
}
