/*
 * Flags text inks that would be hard to read over the wallpaper: for each widget it collects the
 * tones its text uses, estimates the backdrop from scene brightness sampled under the widget plus
 * any panel color, and throws on the first ink under 3.5:1 contrast.
 */
namespace GlowDesktop.Core;
public static class SceneInk {
    /// <summary>
    /// Standard sRGB decoding of a 0–1 channel into linear light.
    /// </summary>
    static double Linear(double channel)=>channel<=0.04045?channel/12.92:Math.Pow((channel+0.055)/1.055,2.4);
    /// <summary>
    /// Weighted average of the still-encoded channels of a #RRGGBB string, on the same 0–1 scale as
    /// scene samples.
    /// </summary>
    static double Luma(string hex)=>0.2126*Convert.ToInt32(hex[1..3],16)/255+.7152*Convert.ToInt32(hex[3..5],16)/255+.0722*Convert.ToInt32(hex[5..7],16)/255;
    static double Light(string hex)=>.2126*Linear(Convert.ToInt32(hex[1..3],16)/255.0)+.7152*Linear(Convert.ToInt32(hex[3..5],16)/255.0)+.0722*Linear(Convert.ToInt32(hex[5..7],16)/255.0);
    /// <summary>
    /// Widgets with a Panel element and positive opacity are skipped, since their text sits on that
    /// panel.
    /// </summary>
    public static void Validate(ThemeManifest theme,SceneMap map){foreach(var widget in theme.Widgets){var design=DesignCatalog.Resolve(widget);var web=design.Web;if(web is null)continue;if(web.Elements.Values.Any(n=>n.Type=="Panel")&&(design.BackgroundOpacity??design.Opacity)>0)continue;
 var tones=web.Elements.Values.Where(n=>n.Type=="Text").Select(n=>WebCatalog.String(n,"tone","")is {Length:>0}v?v:"foreground").ToHashSet();if(web.Elements.Values.Any(n=>n.Type is "Metrics" or "Clock" or "Calendar"))tones.UnionWith(["foreground","muted"]);
 // A panel's color is mixed over the scene by its opacity, e.g. scene 0.6, opacity 0.25, surface
 // 0.2 gives 0.6*0.75+0.2*0.25 = 0.5.
 var sampled=SceneAnalysis.Sample(map,new ArtBox(widget.X,widget.Y,widget.Width,widget.Height));var hasPanel=design.Background is not null||design.Surface is not "none" and not "outline";double panelAlpha=hasPanel?design.BackgroundOpacity??design.Opacity:0;double background=sampled.Brightness*(1-panelAlpha)+Luma(design.Background??theme.Palette.Surface)*panelAlpha;
 foreach(var tone in tones){var color=tone switch{"muted"=>design.Muted??theme.Palette.Muted,"accent"=>design.AccentColor??(design.Accent=="secondary"?theme.Palette.Secondary:design.Accent=="foreground"?theme.Palette.Foreground:theme.Palette.Accent),"secondary"=>theme.Palette.Secondary,"background"=>theme.Palette.Background,"surface"=>theme.Palette.Surface,_=>design.Foreground??theme.Palette.Foreground};
 // The blended backdrop is still encoded, so Linear runs first; white ink (luminance 1) over a
 // linear backdrop of 0.5 gives 1.05/0.55 ≈ 1.9 and fails.
 var inkLuminance=Light(color);var backgroundLuminance=Linear(background);var ratio=(Math.Max(inkLuminance,backgroundLuminance)+.05)/(Math.Min(inkLuminance,backgroundLuminance)+.05);
 if(ratio<3.5)throw new InvalidDataException($"New scene text in {widget.Id} uses {tone} ink {color} with weak estimated wallpaper contrast ({ratio:F1}:1). Choose legible neutral ink for this token and any widget override, not dim scene-colored text. Keep the approved placement/function. Use foreground for readings and reserve low-contrast accents for decoration. Existing customizations are not being edited.");}}}
}
