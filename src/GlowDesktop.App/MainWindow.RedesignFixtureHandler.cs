/*
 * Gives MainWindow an HTTP handler that ignores each request and, after a short delay, returns 200
 * with JSON holding one stop action carrying the artwork text.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace GlowDesktop.App;

#pragma warning disable CA1416
public partial class MainWindow : Window {
  private sealed class RedesignFixtureHandler(string artwork) : HttpMessageHandler {
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken ct) {
      // If the token is cancelled, this throws rather than returning a response.
      await Task.Delay(120, ct);
      // Serializes as {"actions":[{"type":"stop","detail":{"text":artwork}}]}.
      var body = new {
        actions = new[] { new { type = "stop", detail = new { text = artwork } } }
      };
      return new HttpResponseMessage(System.Net.HttpStatusCode.OK) {
        Content = new StringContent(JsonSerializer.Serialize(body)) };
    }
  }
}
