using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace GlowDesktop.App.Services;

/// <summary>
/// Keeps a widget window on the desktop layer: owned by the window that hosts the desktop icons,
/// out of Alt+Tab and the taskbar, never activated, and always at the bottom of the z-order, so
/// it stays under every application window but can still be dragged while unlocked.
/// </summary>
public static class DesktopWindow
{
    const int ExStyle = -20, Owner = -8, WindowPosChanging = 0x0046;
    internal const int Transparent = 0x20, ToolWindow = 0x80, Layered = 0x80000, NoActivate = 0x8000000;
    static readonly IntPtr Bottom = 1;

    public static void Prepare(Window window)
    {
        var handle = Style(window, ToolWindow | NoActivate, 0);
        SetWindowLongPtr(handle, Owner, NativeWallpaper.IconHost());
        HwndSource.FromHwnd(handle).AddHook(KeepAtBottom);
        SetWindowPos(handle, Bottom, 0, 0, 0, 0, 0x13); // NOSIZE | NOMOVE | NOACTIVATE
    }

    /// <summary>Every z-order change is redirected to the bottom (WINDOWPOS.hwndInsertAfter follows hwnd).</summary>
    static IntPtr KeepAtBottom(IntPtr handle, int message, IntPtr w, IntPtr l, ref bool handled)
    {
        if (message == WindowPosChanging) Marshal.WriteIntPtr(l, IntPtr.Size, Bottom);
        return IntPtr.Zero;
    }

    /// <summary>Adds and removes extended styles; a window made layered here gets full opacity so it stays visible.</summary>
    internal static IntPtr Style(Window window, int add, int remove)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        var old = (long)GetWindowLongPtr(handle, ExStyle);
        SetWindowLongPtr(handle, ExStyle, (IntPtr)((old | (uint)add) & ~(long)(uint)remove));
        if ((old & Layered) == 0 && (add & Layered) != 0) SetLayeredWindowAttributes(handle, 0, 255, 2);
        return handle;
    }

    [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr handle, int index);
    [DllImport("user32.dll")] internal static extern IntPtr SetWindowLongPtr(IntPtr handle, int index, IntPtr value);
    [DllImport("user32.dll")] static extern bool SetLayeredWindowAttributes(IntPtr handle, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr handle, IntPtr after, int x, int y, int width, int height, uint flags);
}

/// <summary>Places a window in the WorkerW layer that Explorer keeps between the wallpaper and the desktop icons.</summary>
public static class NativeWallpaper
{
    /// <summary>Asks Progman to create its WorkerW and returns it (Progman itself when none appears).</summary>
    public static IntPtr CreateWorker()
    {
        var progman = FindWindowEx(0, 0, "Progman", null);
        SendMessageTimeout(progman, 0x052C, 0xD, 1, 0, 1000, out _);
        SendMessageTimeout(progman, 0x052C, 0, 0, 0, 1000, out _);
        // Newer Windows 11 builds keep the WorkerW as a child of Progman; the classic layout makes
        // it the top-level sibling after the window holding SHELLDLL_DefView.
        var worker = FindWindowEx(progman, 0, "WorkerW", null);
        if (worker == 0) worker = FindWindowEx(0, IconHost(), "WorkerW", null);
        return worker == 0 ? progman : worker;
    }

    /// <summary>Reparents the window into the worker, keeping its place on screen.</summary>
    public static void Attach(Window window, IntPtr worker)
    {
        var handle = new WindowInteropHelper(window).EnsureHandle();
        GetWindowRect(handle, out var rect);
        SetParent(handle, worker);
        MapWindowPoints(0, worker, ref rect, 2);
        DesktopWindow.SetWindowPos(handle, 0, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, 0x14); // NOZORDER | NOACTIVATE
    }

    /// <summary>The top-level window that holds the desktop icon view (Progman, or a WorkerW after 0x052C).</summary>
    internal static IntPtr IconHost()
    {
        IntPtr host = 0;
        EnumWindows((top, _) =>
        {
            if (FindWindowEx(top, 0, "SHELLDLL_DefView", null) == 0) return true;
            host = top;
            return false;
        }, 0);
        return host;
    }

    struct Rect { public int Left, Top, Right, Bottom; }
    delegate bool EnumProc(IntPtr handle, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string? className, string? title);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc callback, IntPtr data);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr handle, uint message, IntPtr w, IntPtr l, uint flags, uint timeout, out IntPtr result);
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr handle, out Rect rect);
    [DllImport("user32.dll")] static extern int MapWindowPoints(IntPtr from, IntPtr to, ref Rect points, uint count);
}
