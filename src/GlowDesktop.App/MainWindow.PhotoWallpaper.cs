using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GlowDesktop.App.Services;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Searches once per query, then downloads the current candidate (or the next one), imports it
    /// and makes it the theme's image wallpaper with its credit and search words.
    /// </summary>
    private async Task<ThemeManifest> ResolvePhotoCore(ThemeManifest theme, CancellationToken ct, bool next)
    {
        // Only a photo search is resolved; any other wallpaper stays as it is.
        if (theme.Wallpaper.Pattern != "photo") return theme;
        var query = theme.Wallpaper.SearchQuery ?? throw new InvalidDataException("Enter a short photo subject.");
        var search = new PhotoSearch(photoHttp) { InspectFailure = liveTest ? LogPhotoSource : null };
        if (query != photoQuery || photoCandidates.Count == 0)
        {
            photoCandidates = await search.SearchAsync(query, ct);
            photoQuery = query; photoIndex = 0;
        }
        else if (next) photoIndex = (photoIndex + 1) % photoCandidates.Count;
        var photo = photoCandidates[photoIndex];
        // The 1920-wide copy, where the source offers one, keeps the download well inside its limit.
        using var image = new MemoryStream(await search.DownloadAsync(photo.ThumbnailUrl is { } sized ? photo with { ImageUrl = sized } : photo, ct));
        var asset = WallpaperAssets.Import(image, false);
        if (liveTest) LogPhotoSource($"Chose {photo.Credit.Provider}: {photo.ImageUrl}");
        return theme with { Wallpaper = theme.Wallpaper with { Pattern = "image", ImageAsset = asset, Credit = photo.Credit, SearchQuery = query } };
    }
}
