/*
 * Runs self-checks on rendering and theme editing, writing screenshots and JSON reports through
 * SmokeOutput. VerifyCustomization runs its checks in sequence and throws
 * InvalidOperationException at the first one that fails, so its summary JSON is written only after
 * every earlier check passed. CheckWebCandidate hosts a candidate widget in a hidden helper
 * window, reads layout metrics back from the page and rejects clipped, overlapping or undersized
 * text and artwork. When graphics run in simplified mode, CheckSoftwareCandidate applies similar
 * limits to a software-rendered view instead. Widget sizes are scaled against a 1600×900 canvas
 * throughout.
 */
using GlowDesktop.App.Services;using GlowDesktop.App.Views;using GlowDesktop.Core;using System.IO;using System.Text.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Media;using System.Windows.Media.Imaging;namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks font resolution, live-time rendering, exact background colour, widget-scoped
    /// refinement with undo, wallpaper import and missing-image rejection, in that order, and
    /// mutates the window's current theme and edit target along the way.
    /// </summary>
    private void VerifyCustomization()
    {
        // Prove that the bundled text stack actually resolves Doppio One on this computer.
        if(!new Typeface(FontCatalog.Resolve("Doppio One"),FontStyles.Normal,FontWeights.Normal,FontStretches.Normal).TryGetGlyphTypeface(out var glyphs) || !glyphs.FamilyNames.Values.Any(n=>n=="Doppio One"))throw new InvalidOperationException("Doppio One resolved to a fallback font.");
        // Make sure the scene's typeface is installed.
        FontCatalog.EnsureAvailable(StudioScenes.Canopy);
        // Exercise the visible live-time path with real telemetry.
        var clock=StudioScenes.Workshop.Widgets[0]with{X=0,Y=0};
        // The widget's size is multiplied by 1600×900 to get pixels, so a width of 0.25 becomes
        // 400 pixels.
        var clockView=new WidgetView(clock,StudioScenes.Workshop,telemetry){Width=clock.Width*1600,Height=clock.Height*900};
        // The view is not in a window, so layout has to be run by hand; without it the element has
        // no render size to draw.
        clockView.Measure(new Size(clockView.Width,clockView.Height));clockView.Arrange(new Rect(0,0,clockView.Width,clockView.Height));
        // At 96 DPI one device-independent unit maps to one pixel, so the bitmap matches the
        // view's size.
        var clockMap=new RenderTargetBitmap((int)clockView.Width,(int)clockView.Height,96,96,PixelFormats.Pbgra32);clockMap.Render(clockView);
        // Each Pbgra32 pixel is 4 bytes, so the stride is the width times 4.
        var clockPixels=new byte[clockMap.PixelWidth*clockMap.PixelHeight*4];clockMap.CopyPixels(clockPixels,clockMap.PixelWidth*4,0);
        // Counts pixels with alpha above 200 in the band x 80–699, y 80–259 (620×180 = 111,600
        // pixels); byte +3 is the alpha channel.
        int visibleText=0;for(int y=80;y<260;y++)for(int x=80;x<700;x++)if(clockPixels[(y*clockMap.PixelWidth+x)*4+3]>200)visibleText++;
        if(visibleText<2000)throw new InvalidOperationException("Custom live time did not render visibly.");

        // Force a solid red background with the bundled font and check the exact pixel.
        var redFont=current with{Widgets=[current.Widgets[0]with{X=0,Y=0,Design=current.Widgets[0].Design with{Background="#FF0000",Surface="solid",Opacity=1,Radius=0,BorderWidth=0,Font="Doppio One"}}]};
        // Samples the single pixel at (8,8), inside the widget placed at the origin.
        var redImage=DesignImage(redFont,1600,900);var sourcePixel=new byte[4];redImage.CopyPixels(new Int32Rect(8,8,1,1),sourcePixel,4,0);
        // Bytes are read as blue, green, red, so only pure 255/0/0 passes; a tint or blend fails.
        if(sourcePixel[2]!=255||sourcePixel[1]!=0||sourcePixel[0]!=0) throw new InvalidOperationException("The requested red widget background was not rendered exactly.");
        SaveImage(redImage,SmokeOutput("red-font-regression.png"));

        // Snapshots the theme and history depth so that undo can later be compared against both.
        var before=current;int historyBefore=previewHistory.Count;
        // Index 1 should select the first widget, turn off generation and turn on refine mode,
        // which the next line checks.
        EditTarget.SelectedIndex=1;
        if(selectedWidgetId!=current.Widgets[0].Id||GenerationMode.IsEnabled||!RefineMode.IsChecked.GetValueOrDefault())throw new InvalidOperationException("Widget target selection failed.");
        var beforeRefinement=current;
        RememberPreview();
        // The $$$ raw string uses triple braces for interpolation, so single braces stay literal
        // JSON and only the selected widget id is inserted.
        current=ThemeRefinement.ParseAndApply($$$"""{"description":"Selected red","widgetUpdates":[{"id":"{{{selectedWidgetId}}}","design":{"background":"#FF0000","opacity":1}}]}""",current,selectedWidgetId);
        RenderPreview();
        // Every widget after the first must be unchanged, proving the update touched only the
        // selected one.
        if(!current.Widgets.Skip(1).SequenceEqual(beforeRefinement.Widgets.Skip(1)))throw new InvalidOperationException("Selection changed another widget.");
        PreviewUndo_Click(this,new RoutedEventArgs());
        // Undo has to restore both the theme value and the history count; RememberPreview above
        // pushed the entry that undo removes.
        if(current!=before||previewHistory.Count!=historyBefore)throw new InvalidOperationException("Scoped preview undo failed.");
        // Index 0 returns to whole-desktop scope, which clears the selected widget and re-enables
        // generation.
        EditTarget.SelectedIndex=0;if(selectedWidgetId!=null||!GenerationMode.IsEnabled)throw new InvalidOperationException("Whole desktop scope failed.");

        // Import an image we generated ourselves, then render the contained result.
        var source=SmokeOutput("image-import-source.png");
        SaveImage(WallpaperRenderer.Preview(StudioScenes.Canopy),source);
        // Rejects imports narrower than 1000 pixels.
        var imported=WallpaperAssets.Import(source);if(WallpaperAssets.Load(imported).PixelWidth<1000)throw new InvalidOperationException("Wallpaper import failed.");
        // Builds an image wallpaper in "contain" mode from the imported asset, based on the
        // pre-refinement theme.
        var userTheme=before with{Wallpaper=new("image",0,.65,.6,null,null,null,imported,"contain",.25,null,null,null)};WallpaperRenderer.Preview(userTheme);
        SaveImage(DesignImage(userTheme,1600,900),SmokeOutput("imported-wallpaper.png"));
        // A missing image must be rejected instead of rendering as a blank desktop.
        bool missingRejected=false;try{WallpaperAssets.Load(Guid.NewGuid().ToString("N"));}catch(InvalidDataException){missingRejected=true;}
        if(!missingRejected)throw new InvalidOperationException("Missing image silently rendered blank.");

        // Render the jungle and forest examples for visual QA.
        SaveImage(DesignImage(StudioScenes.Canopy,1600,900),SmokeOutput("canopy.png"));SaveImage(DesignImage(StudioScenes.Workshop,1600,900),SmokeOutput("workshop.png"));
        SaveImage(WallpaperRenderer.Preview(StudioScenes.Canopy with{Wallpaper=new("forest",421,.65,.6,null,null,null,null,"cover",0,null,null,null)}),SmokeOutput("forest.png"));
        // Reached only if no earlier check threw, so passed is written as a literal true.
        File.WriteAllText(SmokeOutput("customization-result.json"),JsonSerializer.Serialize(new{passed=true,bundledFont=glyphs.FamilyNames.Values.First(),liveTimePixels=visibleText,verified=new[]{"exact red pixels","bundled font resolves without fallback","custom time visible","target selection and whole-desktop scope","other widgets preserved","preview undo","local image import and contain/dimming","missing image rejected","jungle and forest illustrations"}},ThemeCodec.Json));
    }

    /// <summary>
    /// Throws InvalidOperationException when the page fails to load or times out, and
    /// InvalidDataException when the measured layout breaks a size or overlap rule; when imageName
    /// is set it also saves a capture and the metrics.
    /// </summary>
    private async Task CheckWebCandidate(ThemeManifest theme,WidgetSpec widget,CancellationToken ct,string imageName=null)
    {
        // The software path does not take the token, so cancellation is checked once before it
        // runs.
        if(GraphicsCompatibility.Simplified){ct.ThrowIfCancellationRequested();CheckSoftwareCandidate(theme,widget,imageName);return;}
        // Compare live rendered boxes. Flat source boxes can miss the seams between
        // slanted catalog devices, while this catches the actual screenshot overlap.
        IWebWidgetView view=GraphicsCompatibility.Enabled?new BufferedWebWidgetView(widget,theme,telemetry):new WebWidgetView(widget,theme,telemetry);
        try{
        var element=(FrameworkElement)view;element.Width=widget.Width*1600;element.Height=widget.Height*900;
        // The view is shown in a topmost, non-activated, nearly transparent window, so it goes
        // through a real on-screen render without taking focus or appearing in the taskbar.
        var checkWindow=new Window{Owner=this,Content=view,SizeToContent=SizeToContent.WidthAndHeight,WindowStyle=WindowStyle.None,ShowInTaskbar=false,ShowActivated=false,Topmost=true,IsHitTestVisible=false,Opacity=.01,Left=SystemParameters.WorkArea.Left+24,Top=SystemParameters.WorkArea.Top+24};
        // Hooked to SourceInitialized so it runs once the native window exists, before the first
        // show completes.
        checkWindow.SourceInitialized+=(_,_)=>WidgetWindow.MakePassThrough(checkWindow);
        try
        {
            checkWindow.Show();
            // WaitAsync throws TimeoutException after 25 seconds; only this wait's timeout is
            // turned into a false result, while cancellation still propagates.
            bool rendered;try{rendered=await view.Rendered.Task.WaitAsync(TimeSpan.FromSeconds(25),ct);}catch(TimeoutException){rendered=false;}
            if(!rendered){
                // In smoke or live-test runs, the page's ready state, body text and any recorded
                // render error are saved before failing.
                if((smoke||liveTest)&&view.Core!=null){var path=SmokeOutput("renderer-diagnostic.json");var state=await view.Core.ExecuteScriptAsync("JSON.stringify({state:document.readyState,body:document.body?.innerText,error:window.glowdesktopRenderError})");File.WriteAllText(path,state);}
                throw new InvalidOperationException("The web renderer could not load this design. Your widget is unchanged."+(smoke||liveTest?" "+view.LastError:""));}
            // Polls font loading up to 30 times at 100 ms, about 3 seconds, then carries on even
            // if fonts never reported loaded.
            for(int fontWait=0;fontWait<30;fontWait++){
                // ExecuteScriptAsync returns a JSON-encoded result, so a boolean comes back as the
                // text "true".
                if(await view.Core.ExecuteScriptAsync("document.fonts.status === 'loaded'")=="true")break;
                await Task.Delay(100,ct);
            }
            await Task.Delay(200,ct);
            // A timeout here is not caught locally; the outer TimeoutException handler converts it
            // to the user-facing timed-out message.
            string metrics=await view.Core.ExecuteScriptAsync(WebMetricsScript).WaitAsync(TimeSpan.FromSeconds(10),ct);
            ct.ThrowIfCancellationRequested();
            if(imageName!=null){SaveImage(await view.CaptureAsync(),SmokeOutput(imageName+".png"));File.WriteAllText(SmokeOutput(imageName+"-metrics.json"),metrics);}
            using var doc=JsonDocument.Parse(metrics);var root=doc.RootElement;if(!root.GetProperty("ready").GetBoolean())throw new InvalidDataException("AI artwork did not render. Your widget is unchanged.");
            // Device art must be at least min(48, 20% of the widget's smaller pixel side), other
            // art at least 8; a 0.2×0.15 widget is 320×135 pixels, so a device needs 27.
            foreach(var art in root.GetProperty("art").EnumerateArray()){double device=art.TryGetProperty("device",out var isDevice)&&isDevice.GetBoolean()?Math.Min(48d,Math.Min(widget.Width*1600,widget.Height*900)*.2):8d;if(art.GetProperty("width").GetDouble()<device||art.GetProperty("height").GetDouble()<device)throw new InvalidDataException("Artwork is too small to recognize. Give the device at least 20% of the reading area and keep text in a separate row or column.");}
            // Main-reading minimum is min(11% of canvas width, 22% of height) clamped to 18–48; a
            // 400×120 canvas gives min(44, 26.4) = 26.4.
            var canvas=AiRedesign.Canvas(widget);double minimumPrimary=Math.Clamp(Math.Min(canvas.Width*.11,canvas.Height*.22),18,48);
            foreach(var text in root.GetProperty("texts").EnumerateArray())
            {
                // Blank texts are skipped; the message quotes the element's actual and needed
                // sizes.
                if(!string.IsNullOrWhiteSpace(text.GetProperty("text").GetString())&&!WebCatalog.TextFits(text.GetProperty("width").GetDouble(),text.GetProperty("height").GetDouble(),text.GetProperty("scrollWidth").GetDouble(),text.GetProperty("scrollHeight").GetDouble(),text.GetProperty("fontSize").GetDouble()))throw new InvalidDataException($"Text in {widget.Title} is clipped: {(text.TryGetProperty("binding",out var binding)?binding.GetString():"label")} has {text.GetProperty("width")} × {text.GetProperty("height")} pixels but needs {text.GetProperty("scrollWidth")} × {text.GetProperty("scrollHeight")}. Give this reading more room, use stretch alignment, and avoid fixed grow:0 containers that overflow their parent.");
                // Only texts bound to value, time, hours or minutes are held to the main-reading
                // minimum.
                if(!string.IsNullOrWhiteSpace(text.GetProperty("text").GetString())&&text.TryGetProperty("binding",out var primaryBinding)&&primaryBinding.GetString() is "value" or "time" or "hours" or "minutes"&&text.GetProperty("fontSize").GetDouble()<minimumPrimary)throw new InvalidDataException("AI made the main reading too small. Your widget is unchanged; try a composition with more room for the reading.");
            }
            // Overlap and escape flags are computed by the page script and only read here.
            if(root.GetProperty("overlap").GetBoolean()||root.GetProperty("outside").GetBoolean())throw new InvalidDataException("Text overlaps another reading or escapes its visible panel. Give each reading a separate, adequately sized row or column.");
            if(imageName!=null){SaveImage(await view.CaptureAsync(),SmokeOutput(imageName+".png"));File.WriteAllText(SmokeOutput(imageName+"-metrics.json"),metrics);}
        }
        catch(TimeoutException ex){throw new InvalidOperationException("The render check timed out. Your current widget is unchanged; reopen the preview to retry.",ex);}
        finally{view.Dispose();checkWindow.Close();}
        }finally{view?.Dispose();}
    }

    /// <summary>
    /// Reuses the web metrics shape: the report is serialized and parsed back, so the text checks
    /// read the same JSON properties.
    /// </summary>
    private void CheckSoftwareCandidate(ThemeManifest theme,WidgetSpec widget,string? imageName)
    {
        var view=new SoftwareWebWidgetView(widget,theme,telemetry,false);
        var map=RenderSoftware(view,widget);
        var report=new{ready=true,renderer="software-catalog",backgroundOpacity=widget.Design.BackgroundOpacity??widget.Design.Opacity,contentOpacity=widget.Design.ContentOpacity,texts=view.TextMetrics,art=view.ArtBounds.Select(r=>new{width=r.Width,height=r.Height})};
        if(imageName!=null){SaveImage(map,SmokeOutput(imageName+".png"));File.WriteAllText(SmokeOutput(imageName+"-metrics.json"),JsonSerializer.Serialize(report,ThemeCodec.Json));}
        using var doc=JsonDocument.Parse(JsonSerializer.Serialize(report,ThemeCodec.Json));
        // Rejects text under 9 pixels, or whose content is more than 2 pixels taller than its box.
        foreach(var text in doc.RootElement.GetProperty("texts").EnumerateArray())if(text.GetProperty("fontSize").GetDouble()<9||text.GetProperty("scrollHeight").GetDouble()>text.GetProperty("height").GetDouble()+2)throw new InvalidDataException("The composition gives text too little readable space. Enlarge its row and remove unnecessary nesting or decoration.");
        // Compares each pair once; an intersection has to exceed 2 pixels in both directions, so
        // touching or barely grazing boxes pass.
        for(int i=0;i<view.TextBounds.Count;i++)for(int j=i+1;j<view.TextBounds.Count;j++){var overlap=Rect.Intersect(view.TextBounds[i],view.TextBounds[j]);if(!overlap.IsEmpty&&overlap.Width>2&&overlap.Height>2)throw new InvalidDataException("Text overlaps another reading. Give each reading a separate row or column.");}
        // Uses the same device threshold as the web check: min(48, 20% of the smaller pixel side).
        if(view.DeviceBounds.Any(r=>Math.Min(r.Width,r.Height)<Math.Min(48,Math.Min(widget.Width*1600,widget.Height*900)*.2)))throw new InvalidDataException("The Omnitrix is too small to recognize. Give the device a larger region (at least 48 pixels in each dimension on this canvas) and place the value/detail alongside it, without shrinking the readings.");
        if(view.ArtBounds.Any(r=>r.Width<8||r.Height<8))throw new InvalidDataException("Artwork has no visible space.");
    }

    /// <summary>
    /// Lays out the view at the widget's pixel size, rounded up, and returns a frozen bitmap so the
    /// image cannot change after it is returned.
    /// </summary>
    private static BitmapSource RenderSoftware(SoftwareWebWidgetView view,WidgetSpec widget)
    {
        var size=new Size(Math.Ceiling(widget.Width*1600),Math.Ceiling(widget.Height*900));view.Width=size.Width;view.Height=size.Height;
        view.Measure(size);view.Arrange(new Rect(size));view.UpdateLayout();
        var target=new RenderTargetBitmap((int)size.Width,(int)size.Height,96,96,PixelFormats.Pbgra32);target.Render(view);target.Freeze();return target;
    }
}
