/*
 * Contract for a WebView2-hosted widget that can be updated with a widget spec and theme, then
 * captured as a bitmap.
 */
namespace GlowDesktop.App.Views;
using System.Windows.Media.Imaging;
using GlowDesktop.Core;
using Microsoft.Web.WebView2.Core;

public interface IWebWidgetView : IDisposable {
    string WidgetId { get; }
    string LastError { get; }
    CoreWebView2? Core { get; }
    /// <summary>
    /// Completes once the widget reports that it has rendered.
    /// </summary>
    TaskCompletionSource<bool> Rendered { get; }
    void Update(WidgetSpec widget,ThemeManifest theme);
    Task<BitmapSource> CaptureAsync();
}
