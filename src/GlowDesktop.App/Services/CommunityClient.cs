/*
 * Downloads and publishes community themes over HTTP, either through a community API or directly
 * against the Firestore and Identity Toolkit REST endpoints. The useCloudflare field chooses the
 * path, and the constructor sets it to true. Download fetches a theme document, checks any
 * wallpaper against a hash taken from its asset path and hands the bytes to caller-supplied import
 * callbacks. Publish signs in with email and password, requires a verified email, then uploads
 * media and submits the theme, or commits Firestore writes on the direct path. Every JSON call
 * goes through Send, which rebuilds the request per attempt via SendResilient, maps failures to
 * messages in CheckResponse and caps bodies in ReadResponse.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>Minimal serverless Firebase REST client for the public community library.</summary>
public sealed class CommunityClient : IDisposable
{
	private string project;
	/// <summary>
	/// Selects the community API path in both Download and Publish; when false, both talk to
	/// Firestore directly and Publish refuses image themes.
	/// </summary>
	private bool useCloudflare;
    public const string Project = "your-firebase-project-id"; public const string ApiKey = "YOUR_FIREBASE_API_KEY";
    private const string CommunityApi = "https://community.glowdesktop.example/api/community/";
    private string firestoreOrigin;
    private string authOrigin;
    /// <summary>
    /// Firestore REST base for the default database, rebuilt on each read from the current origin
    /// and project fields.
    /// </summary>
    private string Documents => firestoreOrigin + "/v1/projects/" + project + "/databases/(default)/documents";
    private readonly HttpClient http;

    public CommunityClient()
	{
        project = Project;
        useCloudflare = true;
		firestoreOrigin = "https://firestore.googleapis.com";
		authOrigin = "https://identitytoolkit.googleapis.com";
        // Redirect replay could double-send authenticated publish/management requests.
		http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(3) };
    }

	/// <summary>
	/// Returns the manifest for a community theme ID. On the community API path, importWallpaper
	/// must be supplied whenever the theme has an image asset, even a WebP one. importWebp handles
	/// WebP bytes and importWallpaper handles PNG streams, and the string either returns replaces
	/// the asset reference in the result.
	/// </summary>
	public async Task<ThemeManifest> Download(
		string id, CancellationToken token,
		Func<Stream, string>? importWallpaper = null,
		Func<byte[], Task<string>>? importWebp = null)
	{
		// Checked before the ID becomes part of any request URL.
		if (!CommunityTheme.ValidId(id))
			throw new InvalidDataException("Invalid community theme ID.");
		if (useCloudflare)
		{
			string response = await Send(
				HttpMethod.Get,
				CommunityApi + "theme/" + id,
				null,
				null,
				token);
			using JsonDocument payload = JsonDocument.Parse(response);
			// A missing creatorName property throws KeyNotFoundException; a JSON null falls back
			// to the default label.
			string creatorName = payload.RootElement.GetProperty("creatorName").GetString() ?? "Community creator";
			ThemeManifest imported = CommunityTheme.ParseDocument(id, response, creatorName, true);
			if (imported.Wallpaper.ImageAsset is not null)
			{
				if (importWallpaper is null)
					throw new InvalidDataException("Wallpaper import is unavailable.");
				using HttpResponseMessage imageResponse = await http.GetAsync(
					"https://community.glowdesktop.example/media/" + id,
					HttpCompletionOption.ResponseHeadersRead,
					token);
				imageResponse.EnsureSuccessStatusCode();
				string? mime = imageResponse.Content.Headers.ContentType?.MediaType;
				// Only PNG or WebP are accepted. A declared length above 20 MB (20,971,520 bytes)
				// is rejected before reading; a missing length passes here and is caught by the
				// loop below.
				if ((mime is not "image/png" and not "image/webp") ||
					imageResponse.Content.Headers.ContentLength is > 20L * 1024 * 1024)
					throw new InvalidDataException("Invalid community wallpaper response.");
				using Stream input = await imageResponse.Content.ReadAsStreamAsync(token);
				using MemoryStream image = new MemoryStream();
				byte[] buffer = new byte[8192];
				int read;
				while ((read = await input.ReadAsync(buffer, token)) > 0)
				{
					// Enforces the same 20 MB cap on the bytes actually received, since the header
					// may be absent. The check runs before writing, so the buffer never exceeds
					// the cap.
					if (image.Length + read > 20L * 1024 * 1024)
						throw new InvalidDataException("Community wallpaper is too large.");
					image.Write(buffer, 0, read);
				}
				image.Position = 0;
				string hash = Convert.ToHexStringLower(
					await SHA256.HashDataAsync(image, token));
				// Takes the last segment of fields.assetPath.stringValue. For example, a path
				// ending in a 64-hex-digit name plus ".webp" must equal the lowercase SHA-256 hex
				// of the bytes plus the extension chosen from the response MIME type.
				string expected = payload.RootElement
					.GetProperty("fields")
					.GetProperty("assetPath")
					.GetProperty("stringValue")
					.GetString()!.Split('/')[^1];
				if (expected != hash + (mime == "image/webp" ? ".webp" : ".png"))
					throw new InvalidDataException("Wallpaper integrity check failed. Your Collection is unchanged.");
				// Hashing left the position at the end; importWallpaper reads from here, so the
				// stream is rewound again.
				image.Position = 0;
				string asset;
				if (mime == "image/webp")
				{
					// Checks the WebP header with the false flag that Publish uses for wallpapers
					// (previews pass true) before the bytes reach importWebp.
					CommunityMedia.WebpDimensions(image.ToArray().AsSpan(), false);
					if (importWebp is null)
						throw new InvalidDataException("Update Glow Desktop to import compressed wallpapers.");
					asset = await importWebp(image.ToArray());
				}
				else
					asset = importWallpaper(image);
				// Swaps the downloaded asset reference for the one returned by the import
				// callback.
				imported = imported with
				{
					Wallpaper = imported.Wallpaper with { ImageAsset = asset },
				};
			}
			return imported;
		}
		// Direct Firestore path: fetch the theme document, then resolve its owner's profile name.
		string json = await Send(HttpMethod.Get, Documents + "/themes/" + id, null, null, token);
		string creator = "Community creator";
		using (JsonDocument document = JsonDocument.Parse(json))
		{
			string owner = document.RootElement.GetProperty("fields")
				.GetProperty("ownerId").GetProperty("stringValue").GetString() ?? "";
			// Limits the owner ID to 1–128 letters, digits, '_' or '-' before it goes into the
			// profile URL; a null value becomes "" and fails here.
			if (!Regex.IsMatch(owner, "^[A-Za-z0-9_-]{1,128}$"))
				throw new InvalidDataException("Invalid creator.");
			try
			{
				using JsonDocument profile = JsonDocument.Parse(await Send(HttpMethod.Get,
					Documents + "/profiles/" + owner, null, null, token));
				// Any non-success status from Send surfaces as HttpRequestException and keeps the
				// default name. A profile without a name field throws KeyNotFoundException
				// instead, which is not caught.
				creator = profile.RootElement.GetProperty("fields")
					.GetProperty("name").GetProperty("stringValue").GetString() ?? creator;
			}
			catch (HttpRequestException)
			{
				// The creator may have deleted their profile. The manifest itself remains usable.
			}
		}
		return CommunityTheme.ParseDocument(id, json, creator);
	}

	/// <summary>
	/// Validates and publishes a theme, returning its new ID. All local checks run before any
	/// network call, and sign-in plus email verification come before any upload, so no media is
	/// sent for an unverified account.
	/// </summary>
	public async Task<string> Publish(
		ThemeManifest theme, string email, string password, string name,
		string description, string category, CancellationToken token,
		byte[]? previewWebp = null, byte[]? wallpaperWebp = null)
	{
		ThemeCodec.Validate(theme);
		// A theme counts as having an image if it references an asset or uses a "photo" or "image"
		// pattern; the pattern case without an asset then fails the next check.
		bool hasImage = theme.Wallpaper.ImageAsset is not null ||
			theme.Wallpaper.Pattern is "photo" or "image";
		if (hasImage && (!useCloudflare || theme.Wallpaper.ImageAsset is null || wallpaperWebp is null))
			throw new InvalidDataException("The compressed wallpaper is unavailable. Prepare it again before publishing.");
		// Lengths are measured after trimming: title 2–64 and description 10–500 characters. The
		// category must match one of six names exactly, case included.
		if (name.Trim().Length is < 2 or > 64 ||
			description.Trim().Length is < 10 or > 500 ||
			!new[] { "Minimal", "Cozy", "Nature", "Gaming", "Productivity", "Abstract" }.Contains(category))
			throw new InvalidDataException("Enter a title, description (10–500 characters) and category.");
		string manifest = ThemeCodec.Serialize(theme with { Name = name.Trim(), Description = description.Trim() });
		// The 64 KB cap (65,536 bytes) counts UTF-8 bytes, not characters, so non-ASCII text uses
		// the budget faster.
		if (Encoding.UTF8.GetByteCount(manifest) > 64 * 1024)
			throw new InvalidDataException("This design is larger than the community preview's 64 KB theme limit. Remove a few decorative details before sharing.");
		string auth = await Send(HttpMethod.Post,
			authOrigin + "/v1/accounts:signInWithPassword?key=" + ApiKey,
			new { email, password, returnSecureToken = true }, null, token);
		using JsonDocument authDocument = JsonDocument.Parse(auth);
		// idToken authorizes the later calls; localId is the account UID used for the profile and
		// publishLimits paths.
		string idToken = authDocument.RootElement.GetProperty("idToken").GetString()!;
		string uid = authDocument.RootElement.GetProperty("localId").GetString()!;
		string account = await Send(HttpMethod.Post,
			authOrigin + "/v1/accounts:lookup?key=" + ApiKey,
			new { idToken }, null, token);
		using JsonDocument accountDocument = JsonDocument.Parse(account);
		// Only the first user record is read; a missing emailVerified property counts as
		// unverified.
		if (!accountDocument.RootElement.GetProperty("users")[0].TryGetProperty("emailVerified", out JsonElement verified) ||
			!verified.GetBoolean())
			throw new InvalidDataException("Verify your email on the website before publishing.");
		if (useCloudflare)
		{
			if (previewWebp is null)
				throw new InvalidDataException("Prepare a screenshot before publishing.");
			CommunityMedia.WebpDimensions(previewWebp, true);
			// The preview is uploaded before the wallpaper; each upload returns a server-issued
			// ID.
			string previewId = await UploadMedia(previewWebp, "preview", idToken, token);
			if (hasImage)
			{
				CommunityMedia.WebpDimensions(wallpaperWebp!, false);
				string assetId = await UploadMedia(wallpaperWebp!, "wallpaper", idToken, token);
				// The manifest must carry the uploaded asset ID instead of the local reference, so
				// it is serialized again below.
				theme = theme with { Wallpaper = theme.Wallpaper with { ImageAsset = assetId } };
			}
			manifest = ThemeCodec.Serialize(theme with { Name = name.Trim(), Description = description.Trim() });
			// A fresh 32-hex-digit submission ID is generated on each call.
			string submission = Guid.NewGuid().ToString("N");
			using JsonDocument result = JsonDocument.Parse(await Send(
				HttpMethod.Post,
				CommunityApi + "publish",
				new
				{
					submissionId = submission,
				title = name.Trim(),
				description = description.Trim(),
					category,
					manifest,
					assetId = theme.Wallpaper.ImageAsset,
					previewId,
					rightsAccepted = true,
				},
				idToken,
				token));
			// A reply without an id property throws KeyNotFoundException.
			return result.RootElement.GetProperty("id").GetString()!;
		}
			try
			{
				// The direct path needs an existing public profile. Every non-success status,
				// including an auth error, is reported as a missing profile.
				await Send(HttpMethod.Get, Documents + "/profiles/" + uid, null, idToken, token);
			}
			catch (HttpRequestException)
			{
				throw new InvalidDataException("Create your public profile on the website first, then publish again.");
			}
		string id = Guid.NewGuid().ToString("N");
		// String fields use Firestore's typed value shape via S. assetPath stays empty because
		// this path never carries images, and remixOf is empty for themes with no Origin.
		Dictionary<string, object> fields = new()
		{
			["ownerId"] = S(uid), ["title"] = S(name.Trim()), ["titleLower"] = S(name.Trim().ToLowerInvariant()),
			["description"] = S(description.Trim()), ["category"] = S(category), ["manifest"] = S(ThemeCodec.Serialize(theme with { Name = name.Trim(), Description = description.Trim() })),
			["status"] = S("published"), ["rightsAccepted"] = new { booleanValue = true },
			["assetPath"] = S(""), ["remixOf"] = S(theme.Origin?.ThemeId ?? "")
		};
		string parent = "projects/" + project + "/databases/(default)/documents/";
		// Both writes go in one commit. The theme create uses exists=false, so a colliding ID
		// fails instead of overwriting. The publishLimits upsert records the latest theme, and
		// both writes get server timestamps.
		await Send(HttpMethod.Post, Documents + ":commit", new
		{
			writes = new object[]
			{
				new { update = new { name = parent + "themes/" + id, fields }, currentDocument = new { exists = false },
					updateTransforms = new[] { ServerTime("createdAt") } },
				new { update = new { name = parent + "publishLimits/" + uid,
					fields = new Dictionary<string, object> { ["lastTheme"] = S(id) } },
					updateTransforms = new[] { ServerTime("lastAt") } }
			}
		}, idToken, token);
		return id;
	}

	/// <summary>
	/// Wraps a string in Firestore's stringValue value form.
	/// </summary>
	private static object S(string value) => new { stringValue = value };

	/// <summary>
	/// Posts raw WebP bytes to the role endpoint ("preview" or "wallpaper") and returns the
	/// server's ID. X-Asset-Id is generated once, outside the request factory, so the single retry
	/// SendResilient may make carries the same ID.
	/// </summary>
	private async Task<string> UploadMedia(byte[] bytes, string role, string idToken, CancellationToken token)
	{
		string assetId = Guid.NewGuid().ToString("N");
		using HttpResponseMessage response = await SendResilient(http, () =>
		{
			HttpRequestMessage result = new(HttpMethod.Post, CommunityApi + role);
			result.Content = new ByteArrayContent(bytes);
			result.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
			result.Headers.Add("X-Asset-Id", assetId);
			result.Content.Headers.ContentType = new MediaTypeHeaderValue("image/webp");
			return result;
		}, true, token);
		await CheckResponse(response, token);
		using JsonDocument document = JsonDocument.Parse(await ReadResponse(response, token));
		string id = document.RootElement.GetProperty("id").GetString()!;
		// The ID must be a 32-hex-digit GUID, the form later sent as assetId or previewId.
		if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid media response.");
		return id;
	}

	/// <summary>
	/// Serializes the body once but builds a new request per attempt, because a sent
	/// HttpRequestMessage cannot be sent again. Only community API URLs may retry; Firestore and
	/// sign-in calls get one attempt.
	/// </summary>
	private async Task<string> Send(HttpMethod method, string url, object? body, string? bearer, CancellationToken token)
	{
		string? serialized = body is null ? null : JsonSerializer.Serialize(body);
		using HttpResponseMessage response = await SendResilient(http, () =>
		{
			HttpRequestMessage result = new(method, url);
			if (serialized is not null) result.Content = new StringContent(serialized, Encoding.UTF8, "application/json");
			if (bearer is not null) result.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
			return result;
		}, url.StartsWith(CommunityApi, StringComparison.Ordinal), token);
		await CheckResponse(response, token);
		return await ReadResponse(response, token);
	}

	/// <summary>
	/// With retrySafe true, there are at most two attempts. A 502, 503 or 504, or an
	/// HttpRequestException not caused by cancellation, on the first attempt waits 750 ms and tries
	/// once more, and whatever the second attempt gives goes to the caller. With retrySafe false,
	/// the first response is returned whatever its status.
	/// </summary>
	internal static async Task<HttpResponseMessage> SendResilient(
		HttpClient client, Func<HttpRequestMessage> createRequest,
		bool retrySafe, CancellationToken token)
	{
		for (int attempt = 0; ; attempt++)
		{
			token.ThrowIfCancellationRequested();
			using HttpRequestMessage request = createRequest();
			try
			{
				HttpResponseMessage response = await client.SendAsync(
					request, HttpCompletionOption.ResponseHeadersRead, token);
				if (!retrySafe || attempt != 0 ||
					response.StatusCode is not (HttpStatusCode.BadGateway or
						HttpStatusCode.ServiceUnavailable or
						HttpStatusCode.GatewayTimeout))
					return response;
				// The discarded 5xx response is disposed here because the caller never receives
				// it.
				response.Dispose();
			}
			catch (HttpRequestException) when (retrySafe && attempt == 0 && !token.IsCancellationRequested)
			{
				// One immutable-media attempt is enough for transient transport loss.
			}
			await Task.Delay(750, token);
		}
	}

	private static async Task<string> ReadResponse(HttpResponseMessage response, CancellationToken token)
	{
		// A declared length over 192 KB (196,608 bytes) is rejected early; the loop enforces the
		// same cap when no length is given.
		if (response.Content.Headers.ContentLength > 192 * 1024)
			throw new InvalidDataException("Community response exceeds the supported size.");
		using Stream stream = await response.Content.ReadAsStreamAsync(token);
		using MemoryStream result = new MemoryStream();
		byte[] buffer = new byte[8192];
		int read;
		while ((read = await stream.ReadAsync(buffer, token)) > 0)
		{
			if (result.Length + read > 192 * 1024)
				throw new InvalidDataException("Community response exceeds the supported size.");
			result.Write(buffer, 0, read);
		}
		// Decoding happens after the whole body is read, so a multibyte character split across
		// buffer reads still decodes correctly.
		return Encoding.UTF8.GetString(result.ToArray());
	}

	/// <summary>
	/// Throws HttpRequestException for any non-success status. For the community API host with a
	/// declared body of 1–4095 bytes, a JSON "error" string of 1–499 characters becomes the
	/// message. Otherwise a fixed message is chosen by status; for example, 429 gives the
	/// two-minute wait text and 500 the generic one.
	/// </summary>
	private static async Task CheckResponse(HttpResponseMessage response, CancellationToken token)
	{
		if (response.IsSuccessStatusCode) return;
		if (response.RequestMessage?.RequestUri?.Host ==
				new Uri(CommunityApi).Host &&
			response.Content.Headers.ContentLength is > 0 and < 4096)
		{
			try
			{
				using JsonDocument payload = JsonDocument.Parse(
					await response.Content.ReadAsStringAsync(token));
				if (payload.RootElement.TryGetProperty("error", out JsonElement message) &&
					message.GetString() is { Length: > 0 and < 500 } errorMessage)
					throw new HttpRequestException(errorMessage);
			}
			catch (JsonException)
			{
				// Fall through to a safe local status message below.
			}
		}
		string reason = response.StatusCode switch
		{
			HttpStatusCode.Unauthorized => "Sign-in expired or the email/password was incorrect.",
			HttpStatusCode.BadRequest => "Sign-in or theme data was rejected. Check your email/password and theme details.",
			HttpStatusCode.Forbidden => "Access denied. Verify your email and check sharing permission.",
			HttpStatusCode.NotFound => "This theme or creator profile is no longer available.",
			HttpStatusCode.TooManyRequests => "Wait before trying again. Publishing is limited to once every two minutes.",
			_ => "The community service is unavailable. Please try again.",
		};
		throw new HttpRequestException(reason);
	}

	public void Dispose() => http.Dispose();
    /// <summary>
    /// Firestore field transform that sets the field to the commit's request time.
    /// </summary>
    internal static object ServerTime(string field) => new { fieldPath = field, setToServerValue = "REQUEST_TIME" };
}
