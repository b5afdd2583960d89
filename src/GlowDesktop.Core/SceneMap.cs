/*
 * Reduces wallpaper pixels to an 8×6 brightness grid, then slides boxes of four fixed sizes over
 * it, scoring each with Sample to propose calm widget spots; all boxes are in 0–1 fractions of the
 * frame.
 */
namespace GlowDesktop.Core;
public sealed record SceneCell(double X,double Y,double Brightness,double Detail,double Edges);
public sealed record SceneSlot(ArtBox Bounds,double Cost,string Ink);
public sealed record SceneMap(int Columns,int Rows,List<SceneCell> Cells,List<SceneSlot> QuietRegions,double StrongestHorizontalTransition,string Evidence= "Local pixel analysis; not object or face recognition");
public static class SceneAnalysis {
 /// <summary>
 /// The 16×12 minimum gives every cell at least 2×2 pixels, so no average divides by zero; checked
 /// turns a size overflow into an exception.
 /// </summary>
 public static SceneMap Analyze(byte[] bgra,int width,int height){if(width<16||height<12||bgra.Length!=checked(width*height*4))throw new ArgumentException("Invalid scene pixels.");
 double Brightness(int x,int y){int i=(y*width+x)*4;return (bgra[i+2]*.2126+bgra[i+1]*.7152+bgra[i]*.0722)/255;}
 var cells=new List<SceneCell>();
 for(int row=0;row<6;row++)for(int column=0;column<8;column++){double sum=0,sq=0,edge=0;int n=0;
 // Edges adds differences to the left and upper neighbors; on the first column or row the clamp
 // compares a pixel with itself, adding 0.
 for(int y=row*height/6;y<(row+1)*height/6;y++)for(int x=column*width/8;x<(column+1)*width/8;x++){double b=Brightness(x,y);sum+=b;sq+=b*b;edge+=Math.Abs(b-Brightness(Math.Max(0,x-1),y))+Math.Abs(b-Brightness(x,Math.Max(0,y-1)));n++;}
 cells.Add(new(column/8.0,row/6.0,Math.Round(sum/n,3),Math.Round(Math.Sqrt(Math.Max(0,sq/n-Math.Pow(sum/n,2))),3),Math.Round(edge/n,3)));}
 // Row whose mean change from the row above is largest, as a fraction of height.
 var strongest=Enumerable.Range(1,height-1).Select(y=>(y,Average:Enumerable.Range(0,width).Average(x=>Math.Abs(Brightness(x,y)-Brightness(x,y-1))))).MaxBy(v=>v.Average).y/(double)height;
 var baseMap=new SceneMap(8,6,cells,[],Math.Round(strongest,3));
 var slots=new List<SceneSlot>();
 foreach(var size in new[]{(.24,.18),(.18,.34),(.3,.12),(.2,.24)}){var (w,h)=size;var found=new List<SceneSlot>();
 for(double y=.04;y+h<=.94;y+=.05)for(double x=.03;x+w<=.97;x+=.05){var box=new ArtBox(Math.Round(x,3),Math.Round(y,3),w,h);var sample=Sample(baseMap,box);found.Add(new(box,Math.Round(sample.Cost,3),sample.Brightness>.52?"dark":"light"));}
 // Cheapest first, at most three per size; each size has a distinct width, and a candidate
 // overlapping a kept one by over 35% of its area is dropped.
 foreach(var candidate in found.OrderBy(c=>c.Cost)){if(slots.Count(p=>p.Bounds.Width==w)>=3)break;if(!slots.Where(p=>p.Bounds.Width==w).Any(p=>Intersection(p.Bounds,candidate.Bounds)>w*h*.35))slots.Add(candidate);}}
 return baseMap with{QuietRegions=slots};}
 /// <summary>
 /// Area-weighted over cells, edges counting above detail; a box touching no cell gives (0,0).
 /// </summary>
 public static (double Cost,double Brightness) Sample(SceneMap map,ArtBox box){double cost=0,brightness=0,weight=0;foreach(var c in map.Cells){double area=Intersection(box,new(c.X,c.Y,1d/map.Columns,1d/map.Rows));cost+=area*(c.Detail*2+c.Edges*3);brightness+=area*c.Brightness;weight+=area;}return weight>0?(cost/weight,brightness/weight):(0,0);}public static double Intersection(ArtBox a,ArtBox b)=>Math.Max(0,Math.Min(a.X+a.Width,b.X+b.Width)-Math.Max(a.X,b.X))*Math.Max(0,Math.Min(a.Y+a.Height,b.Y+b.Height)-Math.Max(a.Y,b.Y));
}
