/*
 * Runs a script inside the WebView2 page that creates a 2×2 WebGL context, refusing major
 * performance caveats, and clears it to red. It returns the renderer string, one read-back pixel,
 * and a hardware flag as JSON. The flag is false when the debug-renderer extension is missing or
 * the renderer name matches a known software rasteriser.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace GlowDesktop.App.Services;

/// <summary>Reads WebGL renderer evidence from inside the WebView2 process.</summary>
internal static class GpuEvidence
{
    /// <summary>
    /// ExecuteScriptAsync yields the script result as JSON text. WaitAsync throws a
    /// TimeoutException after 10 seconds.
    /// </summary>
    public static async Task<JsonElement> ReadAsync(CoreWebView2 core)
    {
        using JsonDocument document = JsonDocument.Parse(await core.ExecuteScriptAsync("""
(()=>{const canvas=document.createElement('canvas');canvas.width=2;canvas.height=2;
const gl=canvas.getContext('webgl',{antialias:false,failIfMajorPerformanceCaveat:true});
if(!gl)return {hardware:false,reason:'No hardware WebGL context'};
const ext=gl.getExtension('WEBGL_debug_renderer_info');
const renderer=ext?gl.getParameter(ext.UNMASKED_RENDERER_WEBGL):gl.getParameter(gl.RENDERER);
gl.clearColor(1,0,0,1);gl.clear(gl.COLOR_BUFFER_BIT);const pixel=new Uint8Array(4);gl.readPixels(0,0,1,1,gl.RGBA,gl.UNSIGNED_BYTE,pixel);
const result={hardware:!!ext&&!/swiftshader|llvmpipe|warp|software|basic render/i.test(renderer),renderer,pixel:Array.from(pixel)};
gl.getExtension('WEBGL_lose_context')?.loseContext();return result;})()
""").WaitAsync(TimeSpan.FromSeconds(10)));
        // Cloning lets the element outlive the disposed document.
        return document.RootElement.Clone();
    }
}
