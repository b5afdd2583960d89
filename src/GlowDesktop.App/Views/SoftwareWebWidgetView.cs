/*
 * Renders a widget described as a tree of web nodes straight into a WPF drawing context, scaling a
 * design space based on 1600 by 900 to the element's actual size. The constructor normalises the
 * spec and takes a JSON snapshot of colors, readings and text styles. Loaded and visibility events
 * attach telemetry handlers, which refresh that snapshot or repaint. OnRender draws the surface
 * and an optional title, then Draw recurses from the root, laying out Layout and Panel children by
 * grow weights and natural sizes. Leaves go to text, artwork, layer, clock or cached WidgetView
 * drawing.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using GlowDesktop.App.Services;
using GlowDesktop.Core;
namespace GlowDesktop.App.Views;
public sealed class SoftwareWebWidgetView:FrameworkElement{
 /// <summary>
 /// subscribed stops handlers being attached twice; lastFrame is the telemetry phase at the last
 /// motion repaint; data is the JSON snapshot that Color, Reading and DrawText read.
 /// </summary>
 readonly WidgetSpec widget;readonly ThemeManifest theme;readonly TelemetryService telemetry;readonly WidgetDesign design;readonly bool live;bool subscribed;double lastFrame;JsonElement data;
 /// <summary>
 /// Phase is 0 when motion is off globally or the design's motion is "none"; otherwise
 /// PhaseOverride, when set, replaces the telemetry phase.
 /// </summary>
 internal double?PhaseOverride{get;set;}double Phase=>telemetry.MotionEnabled&&design.Motion!="none"?PhaseOverride ?? telemetry.Phase:0;
 /// <summary>
 /// Keyed by node id, so each instrument node builds its WidgetView once and reuses it on later
 /// renders.
 /// </summary>
 readonly Dictionary<string,WidgetView> instruments=[];
 /// <summary>
 /// All four lists are cleared at the start of each OnRender and refilled while drawing.
 /// </summary>
 public List<object> TextMetrics{get;}=[];public List<Rect> TextBounds{get;}=[];public List<Rect> ArtBounds{get;}=[];public List<Rect> DeviceBounds{get;}=[];
 /// <summary>
 /// Data is refreshed before any render so Natural and Reading can already read it; hiding the view
 /// detaches its handlers and showing it again reattaches them.
 /// </summary>
 public SoftwareWebWidgetView(WidgetSpec widget,ThemeManifest theme,TelemetryService telemetry,bool live=true){this.widget=GlowDesktop.Core.WebMigration.Ensure(widget);this.theme=theme;this.telemetry=telemetry;this.live=live;design=this.widget.Design;ClipToBounds=true;RefreshData();Loaded+=(_,_)=>Subscribe();Unloaded+=(_,_)=>Unsubscribe();IsVisibleChanged+=(_,_)=>{if(IsVisible) Subscribe();else Unsubscribe();};}
 /// <summary>
 /// The whole snapshot is replaced on each call; readers always see one consistent message.
 /// </summary>
 void RefreshData()=>data=JsonSerializer.SerializeToElement(WebReadings.Message(widget,theme,telemetry,0),ThemeCodec.Json);
 /// <summary>
 /// Non-live views never attach handlers. Unsubscribe checks the same motion and "junk" behavior
 /// conditions, so every handler it attached is detached and ObserveJunk is switched back off.
 /// </summary>
 void Subscribe(){if(subscribed||!live)return;subscribed=true;telemetry.PropertyChanged+=Changed;if(design.Motion!="none")telemetry.Frame+=Frame;if(WidgetBehaviors.Resolve(widget).Type=="junk")telemetry.ObserveJunk(true);}
 void Unsubscribe(){if(!subscribed)return;subscribed=false;telemetry.PropertyChanged-=Changed;if(design.Motion!="none")telemetry.Frame-=Frame;if(WidgetBehaviors.Resolve(widget).Type=="junk")telemetry.ObserveJunk(false);}
 void Changed(object? sender,PropertyChangedEventArgs e){RefreshData();InvalidateVisual();}
 /// <summary>
 /// Repaints at most once per 0.1 of phase: with lastFrame 3.0, a phase of 3.05 is skipped and 3.12
 /// repaints and stores 3.12.
 /// </summary>
 void Frame(object? sender,EventArgs e){if(telemetry.Phase-lastFrame<.1)return;lastFrame=telemetry.Phase;if(design.Motion!="none")InvalidateVisual();}
 string S(WebNode n,string key,string fallback="")=>WebCatalog.String(n,key,fallback);double N(WebNode n,string key,double fallback=0)=>WebCatalog.Number(n,key,fallback);
 /// <summary>
 /// Tones missing from the snapshot's colors pass through unchanged and are used as the color
 /// string itself.
 /// </summary>
 string Color(string tone)=>data.GetProperty("colors").TryGetProperty(tone,out var v)?v.GetString()!:tone;Brush B(string tone,double opacity=1)=>WallpaperRenderer.Brush(Color(tone),opacity);
 /// <summary>
 /// Widget width and height are fractions of the 1600 by 900 design space, at least 1; a width of
 /// 0.25 gives W = 400.
 /// </summary>
 double W=>Math.Max(1,widget.Width*1600);double H=>Math.Max(1,widget.Height*900);
 /// <summary>
 /// Hero and display sizes follow the widget's size: with W 400 and H 225, hero is min(76, 69.75) =
 /// 69.75.
 /// </summary>
 double FontSize(WebNode n)=>S(n,"size","body") switch{"micro"=>10,"caption"=>12,"heading"=>26,"hero"=>Math.Min(W*.19,H*.31),"display"=>Math.Min(W*.25,H*.4),_=>17};
 /// <summary>
 /// A bound node reads readings[binding] from the snapshot; an unbound node shows its literal text
 /// prop.
 /// </summary>
 string Reading(WebNode n){var b=S(n,"binding");return b.Length>0?data.GetProperty("readings").GetProperty(b).GetString()??"":S(n,"text");}
 /// <summary>
 /// Text, Rule, Progress and Checklist default to fixed size (grow 0); every other type defaults to
 /// grow 1.
 /// </summary>
 double Grow(WebNode n)=>N(n,"grow",n.Type is "Text" or "Rule" or "Progress" or "Checklist"?0:1);
 /// <summary>
 /// Estimates a node's size along one axis. Horizontal text is 0.68 of the font size per character,
 /// at least 12 and at most available: "CPU" at body size gives 3 × 17 × 0.68 = 34.68.
 /// </summary>
 double Natural(WebNode n,bool horizontal,double available)=>n.Type switch{
   "Text"=>horizontal?Math.Min(available,Math.Max(12,Reading(n).Length*FontSize(n)*.68)):FontSize(n)*1.35,
   "Rule"=>horizontal?1:1,"Progress"=>horizontal?Math.Min(100,available):S(n,"appearance")=="ring"?60:8,
   "Layout" or "Panel"=>((Func<double>)(()=>{var kids=n.Children.Select(id=>widget.Design.Web.Elements[id]).ToArray();
      var sizes=kids.Select(c=>Natural(c,horizontal,available)).ToArray();
      var along=S(n,"direction","column")==(horizontal?"row":"column")?sizes.Sum()+Math.Max(0,sizes.Length-1)*N(n,"gap",12):sizes.DefaultIfEmpty(0).Max();
      return N(n,"padding")*2+along;}))(),
   _=>Math.Min(available,n.Type=="Clock"?Math.Max(48,Math.Min(160,H*.35)):120)};
 /// <summary>
 /// The snapshot is refreshed again here so every paint shows current telemetry, even without a
 /// change event.
 /// </summary>
 protected override void OnRender(DrawingContext dc){if(ActualWidth<=0||ActualHeight<=0)return;TextMetrics.Clear();TextBounds.Clear();ArtBounds.Clear();DeviceBounds.Clear();RefreshData();
  // The scale maps design units to pixels. Background opacity falls back to the design's overall
  // opacity.
  dc.PushTransform(new ScaleTransform(ActualWidth/W,ActualHeight/H));dc.PushClip(new RectangleGeometry(new Rect(0,0,W,H)));double surfaceOpacity=design.BackgroundOpacity??design.Opacity;
  // An explicit background uses the "background" tone; otherwise the "surface" tone is drawn
  // unless the surface is "none".
  if(design.Surface!="none"||design.Background!=null)dc.DrawRoundedRectangle(B(design.Background!=null?"background":"surface",surfaceOpacity),design.BorderWidth>0?new Pen(B("border",surfaceOpacity),design.BorderWidth):null,new Rect(0,0,W,H),design.Radius,design.Radius);
  // Content opacity covers the title and the whole node tree; y tracks the top of the space still
  // free.
  dc.PushOpacity(design.ContentOpacity);double pad=design.Padding,y=pad;
  // The synthesised title is micro muted text in a 14-unit band and moves content down 26; it is
  // skipped when the tree draws its own title.
  if(design.ShowTitle&&!WebCatalog.HasInnerTitle(widget)){DrawText(dc,new WebNode("Text",new Dictionary<string,JsonElement>{["text"]=JsonSerializer.SerializeToElement(widget.Title),["size"]=JsonSerializer.SerializeToElement("micro"),["tone"]=JsonSerializer.SerializeToElement("muted")},[]),new Rect(pad,y,Math.Max(1,W-pad*2),14));y+=26;}
  // The three pops undo, in order, the content opacity, the clip and the scale.
  Draw(dc,design.Web.Root,new Rect(pad,y,Math.Max(1,W-pad*2),Math.Max(1,H-y-pad)));dc.Pop();dc.Pop();dc.Pop();}
 /// <summary>
 /// Areas under 0.1 units are skipped. Each node is clipped to its area so overflow cannot cover
 /// its siblings.
 /// </summary>
 void Draw(DrawingContext dc,string id,Rect area){if(area.Width<.1||area.Height<.1)return;var node=design.Web.Elements[id];dc.PushClip(new RectangleGeometry(area));
  if(node.Type is "Layout" or "Panel"){
    if(node.Type=="Panel")dc.DrawRoundedRectangle(B(S(node,"tone","surface"),design.BackgroundOpacity??design.Opacity),S(node,"edge","line")=="none"?null:new Pen(B("muted",(design.BackgroundOpacity??design.Opacity)*.4),1),area,design.Radius*.7,design.Radius*.7);
    // Padding is capped at a third of the shorter side, so a third of the area still remains.
    var pad=Math.Min(N(node,"padding"),Math.Min(area.Width,area.Height)/3);area.Inflate(-pad,-pad);bool row=S(node,"direction","column")=="row";
      // The gap is capped at total / (2 × children), so gaps take up to about half of the main
      // axis.
      var kids=node.Children.Select(k=>design.Web.Elements[k]).ToArray();var total=row?area.Width:area.Height;var gap=Math.Min(N(node,"gap",12),total/Math.Max(1,kids.Length*2));
      var remaining=Math.Max(0,total-gap*(kids.Length-1));
      // Only fixed children (grow 0) get a natural size here; growing children get their share
      // later.
      var intrinsic=kids.Select(c=>Grow(c)==0?Natural(c,row,remaining):0).ToArray();
      // Fixed sizes that overflow are scaled down in proportion. With remaining 100 and sizes 80
      // and 40, they become 66.7 and 33.3, and growing children get nothing.
      var sum=intrinsic.Sum();var growSum=kids.Sum(Grow);if(sum>remaining){var scale=remaining/Math.Max(1,sum);for(var i=0;i<intrinsic.Length;i++)intrinsic[i]*=scale;sum=remaining;}
      var p=row?area.X:area.Y;
    // Growing children split what fixed children leave by weight: remaining 300, fixed 100,
    // weights 1 and 3 give 50 and 150.
    for(int i=0;i<kids.Length;i++){var size=Grow(kids[i])>0?(remaining-sum)*Grow(kids[i])/Math.Max(.00001,growSum):intrinsic[i];
        var r=row?new Rect(p,area.Y,Math.Max(.01,size),area.Height):new Rect(area.X,p,area.Width,Math.Max(.01,size));
        // In a row, text is given its natural line height, not the full row height, and is centred
        // vertically when the container's align is "center".
        if(row&&kids[i].Type=="Text"){var natural=Math.Min(r.Height,Natural(kids[i],false,r.Height));r=new Rect(r.X,r.Y+(S(node,"align")=="center"?(r.Height-natural)/2:0),r.Width,natural);}
        Draw(dc,node.Children[i],r);p+=size+gap;}}
  else if(node.Type=="Text")DrawText(dc,node,area);else if(node.Type is "Artwork" or "Motif")DrawArt(dc,node,area);else if(node.Type=="Rule")dc.DrawLine(new Pen(B(S(node,"tone","muted"),.3),1),area.TopLeft,new Point(area.Right,area.Top));
  else if(node.Type is "Progress" or "Chart"){var source=S(node,"source",node.Type=="Chart"?"cpu":"progress");var op=node.Type=="Chart"?"chart":S(node,"appearance")=="steps"?"segments":S(node,"appearance")=="ring"?"arc":"bar";DrawLayers(dc,[new VisualLayer(op,0,0,1,1,S(node,"tone","accent"),S(node,"tone","accent"),op=="arc"?4:1,1,0,0,"",source,null,24,"left",false,-90,359.9,null,op=="arc"?"circle":"stretch",null,90,(int)N(node,"segments",24))],area);}
  else if(node.Type=="LegacyCanvas")DrawLayers(dc,design.Layers??[],area);
  else if(node.Type=="Clock"){DrawText(dc,WebMigration.Node("Text",new{binding="time",size="hero",align="center"}),new Rect(area.X,area.Y,area.Width,area.Height*.72));if(!design.Web.Elements.Values.Any(x=>(S(x,"binding")=="date")))DrawText(dc,WebMigration.Node("Text",new{binding="date",size="caption",tone="muted",align="center"}),new Rect(area.X,area.Y+area.Height*.78,area.Width,area.Height*.22));}
  else {string kind=node.Type switch{"Metrics"=>"performance","Calendar"=>"calendar","Signal"=>S(node,"appearance","radar"),_=>widget.Kind};
    // The cached view gets a copy of the spec with no web tree, layers, title, surface, padding or
    // motion, so it draws only its content inside area; the variant is kept only for Instrument
    // nodes.
    if(!instruments.TryGetValue(id,out var view)){view=new WidgetView(widget with{Kind=kind,Design=design with{Web=null,Layers=null,Composition="preset",ShowTitle=false,Surface="none",Background=null,BackgroundOpacity=0,Padding=0,Variant=node.Type=="Instrument"?design.Variant:"auto",Motion="none"}},theme,telemetry);instruments[id]=view;}view.DrawContent(dc,area);}
  dc.Pop();
 }
 /// <summary>
 /// LayerRenderer draws from the origin, so the translation moves that origin to the area's corner.
 /// </summary>
 void DrawLayers(DrawingContext dc,IReadOnlyList<VisualLayer> layers,Rect area){dc.PushTransform(new TranslateTransform(area.X,area.Y));LayerRenderer.Draw(dc,layers,area.Width,area.Height,theme,design,telemetry,widget);dc.Pop();}
 /// <summary>
 /// Style overrides are looked up under "layer:N" when a layerIndex prop exists, else "binding:"
 /// plus the binding, or "literal:" plus the text for unbound nodes.
 /// </summary>
 void DrawText(DrawingContext dc,WebNode n,Rect area){if(area.Width<1||area.Height<1)return;var value=Reading(n);if(value.Length==0)return;var font=design.Font??theme.Font;var color=Color(S(n,"tone","foreground"));var bold=S(n,"emphasis")=="bold";var layerKey=n.Props.ContainsKey("layerIndex")?"layer:"+N(n,"layerIndex"):"binding:"+S(n,"binding","literal:"+S(n,"text",""));if(data.GetProperty("textStyles") is{ValueKind:JsonValueKind.Object}styles&&styles.TryGetProperty(layerKey,out var ts)){font=ts.GetProperty("font").GetString()??font;color=ts.GetProperty("color").GetString()??color;if(ts.GetProperty("bold").ValueKind is JsonValueKind.True or JsonValueKind.False)bold=ts.GetProperty("bold").GetBoolean();}
  value=S(n,"case") switch{"upper"=>value.ToUpper(System.Globalization.CultureInfo.CurrentCulture),"lower"=>value.ToLower(System.Globalization.CultureInfo.CurrentCulture),_=>value};var face=new Typeface(FontCatalog.Resolve(font),S(n,"emphasis")=="italic"?FontStyles.Italic:FontStyles.Normal,bold?FontWeights.Bold:S(n,"emphasis")=="light"?FontWeights.Light:FontWeights.Normal,FontStretches.Normal);
  // Text that overflows shrinks by 14% per step, up to 12 steps, down to a size of 7: 69.75
  // becomes 59.99, then 51.59.
  FormattedText Make(double size)=>new(value,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,face,size,WallpaperRenderer.Brush(color),1)
  {MaxTextWidth=Math.Max(1,area.Width)};var size=FontSize(n)*design.Scale;var text=Make(size);for(var i=0;i<12&&(text.Height>area.Height||text.WidthIncludingTrailingWhitespace>area.Width)&&size>7;i++){size=Math.Max(7,size*.86);text=Make(size);}
  text.TextAlignment=S(n,"align") switch{"center"=>TextAlignment.Center,"end"=>TextAlignment.Right,_=>TextAlignment.Left};dc.PushClip(new RectangleGeometry(area));dc.DrawText(text,area.TopLeft);dc.Pop();
  // The recorded bounds use the measured text height, clamped to the area.
  var r=new Rect(area.X,area.Y,area.Width,Math.Min(area.Height,text.Height));TextBounds.Add(r);TextMetrics.Add(new{binding=S(n,"binding"),text=value,width=area.Width,height=area.Height,measured=text.WidthIncludingTrailingWhitespace,measuredHeight=text.Height,font,size});}
 /// <summary>
 /// Pulse varies opacity between 0.6 and 1.0, and float or scan shifts by up to 2 units, both
 /// repeating every duration units of phase.
 /// </summary>
 void DrawArt(DrawingContext dc,WebNode n,Rect area){ArtBounds.Add(area);if(n.Type=="Motif"&&S(n,"kind")=="omnitrix")DeviceBounds.Add(area);var motion=S(n,"motion","none");var duration=N(n,"duration",9);var phase=Phase;dc.PushOpacity(motion=="pulse"?.8+.2*Math.Sin(phase*2*Math.PI/duration):1);
  // Identity is pushed in the other case so the two pops at the end always match.
  if(motion is "float" or "scan")dc.PushTransform(new TranslateTransform(0,phase==0?0:Math.Sin(phase*2*Math.PI/duration)*2));else dc.PushTransform(Transform.Identity);
  if(n.Type=="Artwork"){if(motion=="spin")dc.PushTransform(new RotateTransform(phase*360/duration,area.X+area.Width/2,area.Y+area.Height/2));
   // Points are a flat x, y list in percent of the area, so 50, 50 is the area's centre.
   foreach(var p in n.Props["paths"].EnumerateArray()){var coords=p.GetProperty("points").EnumerateArray().Select(x=>x.GetDouble()).ToArray();var pts=Enumerable.Range(0,coords.Length/2).Select(i=>new Point(area.X+coords[i*2]/100*area.Width,area.Y+coords[i*2+1]/100*area.Height)).ToArray();
    // Closed paths are filled at fillOpacity (default 0.12) as well as stroked.
    bool closed=p.TryGetProperty("closed",out var c)&&c.GetBoolean();var tone=p.TryGetProperty("tone",out var t)?t.GetString()!:"accent";var geo=new StreamGeometry();using(var ctx=geo.Open()){ctx.BeginFigure(pts[0],closed,closed);ctx.PolyLineTo(pts.Skip(1).ToArray(),true,false);}
    dc.DrawGeometry(closed?B(tone,p.TryGetProperty("fillOpacity",out var f)?f.GetDouble():.12):null,new Pen(B(tone),p.TryGetProperty("strokeWidth",out var sw)?sw.GetDouble():1),geo);}
   if(motion=="spin")dc.Pop();}
  else if(S(n,"kind")=="omnitrix")Omnitrix(dc,area,S(n,"tone","accent"),motion=="none"?0:phase,duration);else Motif(dc,area,S(n,"kind","geometry"),S(n,"tone","secondary"),(int)N(n,"seed",7));
  dc.Pop();dc.Pop();}
 /// <summary>
 /// The shape is drawn in a 240 by 280 box, scaled evenly to fit the area and centred in it.
 /// </summary>
 void Omnitrix(DrawingContext dc,Rect area,string tone,double phase,double duration){var s=Math.Min(area.Width/240,area.Height/280);dc.PushTransform(new TranslateTransform(area.X+(area.Width-240*s)/2,area.Y+(area.Height-280*s)/2));dc.PushTransform(new ScaleTransform(s,s));
  void P(string d,string fill,string stroke,double width=2)=>dc.DrawGeometry(B(fill),new Pen(B(stroke),width),Geometry.Parse(d));
  P("M84 12H156L169 64V216L156 268H84L71 216V64Z","background","muted",3);
  P("M60 66L94 54H146L180 66L202 102V178L180 214L146 226H94L60 214L38 178V102Z","surface","foreground",4);
  // The four wedges turn once per duration units of phase; with phase 0 they stay still.
  dc.DrawEllipse(B("background"),new Pen(B("muted"),10),new Point(120,140),72,72);dc.PushTransform(new RotateTransform(phase*360/duration,120,140));
  for(int i=0;i<4;i++){dc.PushTransform(new RotateTransform(i*90,120,140));P("M96 78L120 67L144 78L136 91H104Z",tone,tone,2);dc.Pop();}dc.Pop();
  // The inner shape's opacity pulses between 0.6 and 1.0 unless phase is 0.
  dc.DrawEllipse(B(tone,.13),new Pen(B(tone),3),new Point(120,140),49,49);dc.PushOpacity(phase==0?1:.8+.2*Math.Sin(phase*2));P("M85 103H155L131 140L155 177H85L109 140Z",tone,tone,2);dc.Pop();dc.Pop();dc.Pop();}
 /// <summary>
 /// r is 45% of the shorter side, so rings and spokes stay inside the area.
 /// </summary>
 void Motif(DrawingContext dc,Rect area,string kind,string tone,int seed){var pen=new Pen(B(tone,.65),1);var c=new Point(area.X+area.Width/2,area.Y+area.Height/2);double r=Math.Min(area.Width,area.Height)*.45;
  if(kind is "webbing" or "spider" or "celestial" or "geometry"){for(int i=1;i<=4;i++)dc.DrawEllipse(null,pen,c,r*i/4,r*i/4);for(int i=0;i<12;i++){var a=i*Math.PI/6;dc.DrawLine(pen,c,new Point(c.X+Math.Cos(a)*r,c.Y+Math.Sin(a)*r));}if(kind=="spider"){dc.DrawEllipse(B(tone),null,c,r*.12,r*.22);for(int side=-1;side<=1;side+=2)for(int i=0;i<4;i++){var p=new Point(c.X+side*r*.4,c.Y+(i-1.5)*r*.28);dc.DrawLine(new Pen(B(tone),2),c,p);dc.DrawLine(new Pen(B(tone),2),p,new Point(c.X+side*r*.65,c.Y+(i-1.5)*r*.5));}}}
  else if(kind=="skyline"){var rnd=new Random(seed);for(int i=0;i<9;i++){double h=area.Height*(.3+rnd.NextDouble()*.65);double w=area.Width/10;dc.DrawRectangle(B(tone,.2),pen,new Rect(area.X+i*area.Width/9,area.Bottom-h,w,h));}}
  else if(kind=="botanical"){dc.DrawLine(pen,new Point(c.X,area.Y),new Point(c.X,area.Bottom));for(int i=0;i<7;i++){double y=area.Y+(i+1)*area.Height/9;dc.PushTransform(new RotateTransform(i%2==0?-30:30,c.X,y));dc.DrawEllipse(B(tone,.2),pen,new Point(c.X+(i%2==0?1:-1)*r*.35,y),r*.4,r*.15);dc.Pop();}}
  else {for(int i=0;i<8;i++){double y=area.Y+(i+1)*area.Height/9;dc.DrawLine(pen,new Point(area.X,y),new Point(area.Right,y+(i%2==0?r*.2:-r*.2)));}}}
}
