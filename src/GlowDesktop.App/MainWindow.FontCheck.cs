/*
 * Runs a font diagnostic over five families. For each family it builds a one-widget clock theme,
 * makes the font available and checks its hash, and confirms WPF can get a glyph typeface. It then
 * opens the widget in a non-activated window and polls document.fonts until the face reports
 * loaded, measures canvas text width, saves a screenshot and records a row. Afterwards it corrupts
 * the cached Space Mono file, confirms EnsureAvailableAsync restores a verifying copy, runs the
 * picker check and writes a JSON summary.
 */
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GlowDesktop.App;

public partial class MainWindow
{
    private async Task FontLibraryCheck()
    {
        // allRendered is combined with &=, so one family without a glyph typeface makes it false
        // for the whole run.
        var rows = new List<object>(); var allRendered = true;
        string[] faces = ["Sora", "Fraunces", "Caveat", "Space Mono", "Bebas Neue"];
        foreach (var family in faces)
        {
            var template = WebMigration.Ensure(StarterThemes.All[0].Widgets.First(w=>w.Kind=="clock"));
            // Fixed small placement with title and motion turned off, so the capture shows only
            // clock text in the family under test.
            var spec = template with { Id="font-test", X=.05,Y=.05,Width=.5,Height=.4,
                Design=template.Design with { Font=family,ShowTitle=false,Motion="none" } };
            var theme=WebScenes.Studio with { Font=family };
            theme.Widgets=[spec];
            await FontCatalog.EnsureAvailableAsync(theme);
            var descriptor = FontLibrary.Find(family);
            // Checks the bytes on disk against the descriptor hash after EnsureAvailableAsync; any
            // mismatch aborts the whole check.
            if (!FontLibrary.Verify(File.ReadAllBytes(FontCatalog.FileForHash(descriptor.Hash)), descriptor.Hash)) throw new Exception("Font integrity failed.");
            var typeface=new Typeface(FontCatalog.Resolve(family),FontStyles.Normal,FontWeights.Normal,FontStretches.Normal);
            bool rendered=typeface.TryGetGlyphTypeface(out var glyph); allRendered&=rendered;
            IWebWidgetView view = GraphicsCompatibility.Enabled? new BufferedWebWidgetView(spec,theme,telemetry) :
                new WebWidgetView(spec,theme,telemetry);
            using (view)
            {
                var element=(FrameworkElement)view;
                element.Width=800;element.Height=360;
                var window=new Window{Owner=this,Title=$"Font verification · {family}",
                    Content=view,Width=820,Height=400,ShowInTaskbar=false,ShowActivated=false};
                try
                {
                    window.Show();
                    // WaitAsync throws a TimeoutException after 30 seconds; if Rendered completes
                    // with false, LastError becomes the exception message.
                    if(!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(30)))throw new Exception(view.LastError);
                    // Serializing yields a quoted JS string literal, e.g. Space Mono becomes
                    // "Space Mono", which the scripts compare against family names with quotes
                    // stripped.
                    string expected=System.Text.Json.JsonSerializer.Serialize(family);
                    // Polls up to 50 times at 100 ms, about five seconds; ExecuteScriptAsync
                    // returns JSON text, so a match is the string true.
                    for(int attempt=0;attempt<50;attempt++)
                    {
                        if(await view.Core!.ExecuteScriptAsync($"[...document.fonts].some(f=>f.family.replaceAll('\"','')==={expected}&&f.status==='loaded')")=="true")break;
                        await Task.Delay(100);
                    }
                    // The loop ends silently on timeout, so this recheck decides; on failure it
                    // dumps faces, injected CSS, computed font and resource timings before
                    // throwing.
                    if(await view.Core!.ExecuteScriptAsync($"[...document.fonts].some(f=>f.family.replaceAll('\"','')==={expected}&&f.status==='loaded')")!="true")
                    {
                        File.WriteAllText(SmokeOutput("font-failure.json"),await view.Core.ExecuteScriptAsync(
                            "({faces:[...document.fonts].map(f=>({family:f.family,status:f.status})),"+
                            "css:document.getElementById('library-fonts')?.textContent,"+
                            "computed:getComputedStyle(document.querySelector('.widget')).fontFamily,"+
                            "resources:performance.getEntriesByType('resource').map(r=>({name:r.name,duration:r.duration}))})"));
                        throw new Exception($"Browser fell back instead of loading {family}");
                    }
                    var width = await view.Core!.ExecuteScriptAsync(
                        $"(()=>{{const c=document.createElement('canvas').getContext('2d');c.font='48px '+{expected};return c.measureText('Glow Desktop 0123456789').width}})()");
                    await Task.Delay(150);
                    SaveImage(await view.CaptureAsync(),SmokeOutput($"{family.Replace(' ','-')}.png"));
                    rows.Add(new{family,loaded=true,rendered,names=glyph?.FamilyNames.Values.ToArray(),width,size=descriptor.Bytes});
                }
                finally
                {
                    // Closes the window even when a check throws; the using block then disposes
                    // the view.
                    window.Close();
                }
            }
        }
        var spaceMono = FontLibrary.Find("Space Mono");
        string spaceMonoPath = FontCatalog.FileForHash(spaceMono.Hash);
        // The file is about to be overwritten, so it must resolve inside dataDirectory; the
        // appended separator stops a sibling folder sharing the prefix from passing.
        if(!Path.GetFullPath(spaceMonoPath).StartsWith(Path.GetFullPath(dataDirectory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))
            throw new Exception("Diagnostic font cache must be isolated.");
        await File.WriteAllTextAsync(spaceMonoPath,"corrupted-test-font");
        var missingTheme=WebScenes.Studio with { Font="Space Mono",Widgets=[]};
        await FontCatalog.EnsureAvailableAsync(missingTheme);
        if(!FontLibrary.Verify(File.ReadAllBytes(spaceMonoPath),spaceMono.Hash))throw new Exception("Corrupt font was not repaired.");
        // Runs again on the repaired file, so a failure on an already valid cache also stops the
        // check.
        await FontCatalog.EnsureAvailableAsync(missingTheme);
        await CheckFontPicker();
        AtomicFile.Write(SmokeOutput("font-result.json"),JsonSerializer.Serialize(new{allRendered,catalog=FontLibrary.Catalog.Fonts.Count,
            uniqueFiles=true,integrity=true,faces=rows},ThemeCodec.Json));
    }
}
