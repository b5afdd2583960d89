using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>The AI provider settings in provider.json; the key is kept DPAPI-protected for the current Windows user.</summary>
public sealed class SettingsStore(string directory)
{
    string FilePath => Path.Combine(directory, "provider.json");

    /// <summary>A missing or unreadable file gives the settings window's defaults.</summary>
    public StoredSettings Load()
    {
        try
        {
            // The read is capped at 65536 bytes.
            var stored = JsonSerializer.Deserialize<StoredSettings>(AtomicFile.ReadBounded(FilePath, 65536), ThemeCodec.Json);
            // Endpoint and Model must both be present; anything else falls back to the defaults.
            if (stored?.Ai is { Endpoint: not null, Model: not null }) return stored;
        }
        catch (Exception e) when (e is IOException or JsonException or InvalidDataException or UnauthorizedAccessException) { }
        return new(new AiSettings("https://api.openai.com/v1", "", true, false, false, false, false), null);
    }

    /// <summary>
    /// An empty key is stored as null rather than as protected empty bytes.
    /// </summary>
    public void Save(AiSettings ai, string key) => AtomicFile.Write(FilePath, JsonSerializer.Serialize(new StoredSettings(ai, string.IsNullOrEmpty(key) ? null
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser))), ThemeCodec.Json));

    /// <summary>
    /// An empty or missing key reads as "". Unprotect only succeeds for the same Windows user who
    /// saved the key.
    /// </summary>
    public static string ReadKey(StoredSettings settings) => string.IsNullOrEmpty(settings.ProtectedKey) ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(settings.ProtectedKey), null, DataProtectionScope.CurrentUser));
}
