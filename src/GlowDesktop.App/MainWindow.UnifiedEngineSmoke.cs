/*
 * Runs an end-to-end check of the unified web widget renderer. It hosts its view in a nearly
 * invisible topmost window attached to the wallpaper worker, waits for the first render, then
 * walks every catalog design variant and migrated Atelier widget, asserting layout, chart and text
 * results and saving captures. Two free-text edits are then applied in sequence, each starting
 * from the previous manifest, to confirm background transparency leaves content opacity alone. Any
 * failed check throws; after the window closes, two preset regression candidates are checked.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using GlowDesktop.App.Services;
using GlowDesktop.App.Views;
using GlowDesktop.Core;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    private async Task UnifiedEngineSmoke()
    {
        var unified=WidgetBehaviors.Prepare(WebScenes.Studio,DateTimeOffset.UtcNow);
        using var view=new WebWidgetView(unified.Widgets[0],unified,telemetry){Width=640,Height=360};
        // Opacity .01 keeps the window shown but nearly invisible, and disabled hit testing and
        // activation keep it from taking input or focus.
        var window=new Window{Owner=this,Content=view,SizeToContent=SizeToContent.WidthAndHeight,WindowStyle=WindowStyle.None,ShowInTaskbar=false,ShowActivated=false,Topmost=true,IsHitTestVisible=false,Opacity=.01,Left=SystemParameters.WorkArea.Left+24,Top=SystemParameters.WorkArea.Top+24};
        // Attaching waits for SourceInitialized because the window's native handle exists only
        // from that point.
        window.SourceInitialized+=(_,_)=>NativeWallpaper.Attach(window,NativeWallpaper.CreateWorker());
        try
        {
            window.Show();
            // WaitAsync throws a TimeoutException after 25 seconds; a render that completes with
            // false throws the message below.
            if(!await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25))) throw new Exception("Unified renderer did not load.");
            var examples=new List<object>();
            foreach(var (name,variants) in DesignCatalog.Variants)
            foreach(var variant in variants)
            {
                // Each sample fills the region .05 to .45 on both axes, and only the "note" design
                // gets sample text.
                WidgetSpec sample=WebMigration.Ensure(new WidgetSpec("instrument",name,"Live instrument",.05,.05,.4,.4,name=="note"?"A quiet moment, shaped around your day.":"",new(variant,"none","primary","none",.8,1,null,null,null,null,null,"Doppio One",18,1,20,true)));
                using JsonDocument layout=await view.CollisionJsonAsync(sample,unified);
                // A variant fails if the collision report marks it as overlapping or outside its
                // bounds.
                if(layout.RootElement.GetProperty("overlap").GetBoolean()||layout.RootElement.GetProperty("outside").GetBoolean()) throw new Exception("Migrated layout overlapped: "+name+"/"+variant);
                string charts=await view.Core.ExecuteScriptAsync("[...document.querySelectorAll('.live-chart')].map(e=>({source:e.dataset.source,samples:Number(e.dataset.samples)}))");
                // The network design must expose both a download and an upload chart source.
                if(name=="network"&&(!charts.Contains("download")||!charts.Contains("upload"))) throw new Exception("Missing live network chart.");
                // Clone is needed because both JSON documents are disposed once the iteration
                // ends.
                examples.Add(new{name,variant,layout=layout.RootElement.Clone(),charts=JsonDocument.Parse(charts).RootElement.Clone()});
                // Only each design's first variant is captured, so there is one image per design.
                if(variant==variants[0]) SaveImage(await view.CaptureAsync(),SmokeOutput("engine-"+name+".png"));
            }
            foreach(var widget in CraftScenes.Atelier.Widgets)
            {
                using JsonDocument check=await view.CollisionJsonAsync(WebMigration.Ensure(widget),CraftScenes.Atelier);
                // A migrated widget that reports no texts has lost its saved canvas text.
                if(check.RootElement.GetProperty("texts").GetArrayLength()==0) throw new Exception("Lost saved canvas text.");
                SaveImage(await view.CaptureAsync(),SmokeOutput("migrated-"+widget.Id+".png"));
            }
            WidgetSpec target=unified.Widgets[0];
            if(!PreciseEdits.TryApply("bg transparent kardo text nahi",unified,target.Id,out ThemeManifest transparent)) throw new Exception("Exact transparency request failed.");
            using(JsonDocument edited=await view.CollisionJsonAsync(transparent.Widgets[0],transparent))
            {
                // Opacities are compared as strings, so "0" and "1" must match exactly.
                if(edited.RootElement.GetProperty("backgroundOpacity").GetString()!="0"||edited.RootElement.GetProperty("contentOpacity").GetString()!="1") throw new Exception("Background transparency affected content.");
            }
            // The restore runs on the transparent manifest, so the background must stay at 0 while
            // content returns to 1.
            if(!PreciseEdits.TryApply("texts transperent nahi karnay wapas visible karo",transparent,target.Id,out ThemeManifest restored)) throw new Exception("Restore text request failed.");
            using(JsonDocument visible=await view.CollisionJsonAsync(restored.Widgets[0],restored))
            {
                if(visible.RootElement.GetProperty("backgroundOpacity").GetString()!="0"||visible.RootElement.GetProperty("contentOpacity").GetString()!="1") throw new Exception("Restore text restored background.");
            }
            // ExecuteScriptAsync returns the result as JSON text, hence the comparison with the
            // string "true".
            if(await view.Core.ExecuteScriptAsync("[...document.querySelectorAll('.panel-paint')].every(e=>getComputedStyle(e).opacity==='0')")!="true") throw new Exception("Inner panels did not become transparent.");
            SaveImage(await view.CaptureAsync(),SmokeOutput("background-transparent-text-visible.png"));
            WallpaperContext wallpaperContext=WallpaperAnalysis.Read(unified,false);
            // Local analysis must find colors and exactly 12 zones and, with the flag false, embed
            // no image data URL.
            if(wallpaperContext.Colors.Count==0||wallpaperContext.Zones.Count!=12||wallpaperContext.ImageDataUrl!=null) throw new Exception("Local wallpaper analysis failed.");
            File.WriteAllText(SmokeOutput("engine-result.json"),JsonSerializer.Serialize(new{ok=true,examples,migrated=true,wallpaperContext,providerRequired=false},ThemeCodec.Json));
        }
        finally{view.Dispose();window.Close();}
        // These regressions run after the hidden window is closed, each on a copy of the manifest
        // holding only that candidate.
        foreach(string id in new[]{"comic-splash","canopy-clock"})
        {
            WidgetSpec candidate=new("regression-"+id,"clock","Clock",.03,.03,.4,.44,"",new("auto","none","primary","none",.8,1,null,null,null,null,null,"Doppio One",18,1,20,false,"preset",null,WebScenes.Example(id)));
            await CheckWebCandidate(unified with{Widgets=new(){candidate}},candidate,CancellationToken.None,"regression-"+id);
        }
    }
}
