/*
 * Captures, applies and restores Windows desktop wallpaper through the shell's desktop wallpaper
 * COM object. Capture rejects slideshow and Spotlight backgrounds and copies each monitor's
 * current image into snapshotDirectory, so the returned snapshot does not depend on the original
 * files staying in place. Apply sets one generated image on every monitor. Restore validates a
 * snapshot and writes it back. Each method creates its own COM instance and releases it in a
 * finally block, so no COM state is shared between calls.
 */
using System.IO;
using System.Runtime.InteropServices;
using GlowDesktop.Core;
using Microsoft.Win32;
namespace GlowDesktop.App.Services;
public sealed class WindowsDesktop(string snapshotDirectory):IDesktopAdapter
{
 private const string DesktopSpotlightSettingsPath="Software\\Microsoft\\Windows\\CurrentVersion\\DesktopSpotlight\\Settings";
 private const int PositionFill=4;
 /// <summary>
 /// A set 0x2 bit in GetStatus is treated as slideshow mode and stops capture before anything is
 /// copied.
 /// </summary>
 public DesktopSnapshot Capture(){var desktop=Create();try{if((desktop.GetStatus()&2u)!=0)throw new InvalidOperationException("This preview build supports static wallpaper. Switch Windows Background from Slideshow to Picture before Apply.");
 // A missing Spotlight key or Enabled value reads as 0, so only an explicit nonzero value blocks
 // capture.
 using(var s=Registry.CurrentUser.OpenSubKey(DesktopSpotlightSettingsPath))if(Convert.ToInt32(s?.GetValue("Enabled",0)??0)!=0)throw new InvalidOperationException("Switch Windows Background from Windows Spotlight to Picture before Apply.");
 // Each non-empty wallpaper is copied under a new GUID name; CreateNew refuses to overwrite, and
 // WriteThrough plus Flush(true) push the copy to disk first. An extension such as ".jpeg" (5
 // chars) is kept, while anything over 8 chars becomes ".img". An empty path is stored unchanged.
 var monitors=new List<MonitorWallpaper>();uint n=desktop.GetMonitorDevicePathCount();for(uint k=0;k<n;k++){string monitor=desktop.GetMonitorDevicePathAt(k),value=desktop.GetWallpaper(monitor);if(!string.IsNullOrEmpty(value)&&!File.Exists(value))throw new IOException("The current wallpaper file is unavailable; a reliable restore snapshot cannot be made.");if(!string.IsNullOrEmpty(value)){Directory.CreateDirectory(snapshotDirectory);string ext=Path.GetExtension(value);if(ext.Length>8)ext=".img";string copy=Path.Combine(snapshotDirectory,Guid.NewGuid().ToString("N")+ext);using(FileStream source=File.OpenRead(value),target=new(copy,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,FileOptions.WriteThrough)){source.CopyTo(target);target.Flush(true);}value=copy;}monitors.Add(new(monitor,value));}
 if(monitors.Count==0)throw new InvalidOperationException("No desktop monitor is available.");return new(monitors,desktop.GetPosition(),desktop.GetBackgroundColor());}finally{Marshal.FinalReleaseComObject(desktop);}
 }
 /// <summary>
 /// A null monitor applies the image to all monitors, and Fill is set before the image.
 /// </summary>
 public void Apply(string wallpaperPath){if(!File.Exists(wallpaperPath))throw new FileNotFoundException("Generated wallpaper is missing.");var desktop=Create();try{desktop.SetPosition(PositionFill);desktop.SetWallpaper(null,wallpaperPath);}finally{Marshal.FinalReleaseComObject(desktop);}}
 public void Restore(DesktopSnapshot snapshot){
  // The snapshot must hold 1 to 64 monitors and a position from 0 through 5.
  if(snapshot.Wallpapers.Count<1||snapshot.Wallpapers.Count>64||snapshot.Position is<0 or>5)throw new InvalidDataException("Invalid desktop recovery snapshot.");
  // Every file is checked before the COM object is created, so a missing file leaves the desktop
  // unchanged.
  foreach(var item in snapshot.Wallpapers)if(!string.IsNullOrEmpty(item.Path)&&!File.Exists(item.Path))throw new IOException("A previous wallpaper file is missing. Recovery has been retained.");
  var desktop=Create();try{desktop.SetPosition(snapshot.Position);desktop.SetBackgroundColor(snapshot.BackgroundColor);foreach(var item in snapshot.Wallpapers)desktop.SetWallpaper(item.Monitor,item.Path);}finally{Marshal.FinalReleaseComObject(desktop);}
 }
 private static IDesktopWallpaper Create(){Type type=Type.GetTypeFromCLSID(new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD"),true)!;return(IDesktopWallpaper)Activator.CreateInstance(type)!;}
 /// <summary>
 /// For an IUnknown-based interface the member order sets the vtable slots, so methods must not be
 /// reordered, removed or inserted.
 /// </summary>
 [ComImport,Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IDesktopWallpaper
 {
  void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)]string? monitor,[MarshalAs(UnmanagedType.LPWStr)]string wallpaper);
  [return:MarshalAs(UnmanagedType.LPWStr)] string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)]string monitor);
  [return:MarshalAs(UnmanagedType.LPWStr)] string GetMonitorDevicePathAt(uint index);
  uint GetMonitorDevicePathCount();
  void GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)]string monitor,out NativeRect rect);
  void SetBackgroundColor(uint color);
  uint GetBackgroundColor();
  void SetPosition(int position);
  int GetPosition();
  void SetSlideshow(nint items);
  nint GetSlideshow();
  void SetSlideshowOptions(int options,uint tick);
  void GetSlideshowOptions(out int options,out uint tick);
  void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)]string monitor,int direction);
  uint GetStatus();
  void Enable([MarshalAs(UnmanagedType.Bool)]bool enable);
 }
 /// <summary>
 /// Sequential layout of four ints matches the native rectangle that GetMonitorRECT fills.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]private struct NativeRect{public int Left,Top,Right,Bottom;}
}
