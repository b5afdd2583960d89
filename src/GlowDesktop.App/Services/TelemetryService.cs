using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using GlowDesktop.Core;

namespace GlowDesktop.App.Services;

/// <summary>Live readings for widgets, sampled once a second on the UI thread, plus the animation clock.</summary>
public sealed class TelemetryService : INotifyPropertyChanged, IDisposable
{
    const int HistoryLength = 60;
    readonly DispatcherTimer sampler, animation;
    readonly Stopwatch clock = Stopwatch.StartNew();
    EventHandler? frame;
    long idle, busy, received, sent, lastNetwork;
    double lastTick;
    int junkObservers;
    DateTime lastJunkScan = DateTime.MinValue;
    bool scanning, motion = true;
    readonly CancellationTokenSource junkCancel = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised about 30 times a second while someone listens and motion is allowed.</summary>
    public event EventHandler? Frame
    {
        // Subscribers are counted so the animation timer runs only while someone listens.
        add { frame += value; AnimationSubscribers++; Animate(); }
        // Clamped at zero, so removing a handler that was never added cannot make the count
        // negative.
        remove { frame -= value; AnimationSubscribers = Math.Max(0, AnimationSubscribers - 1); Animate(); }
    }

    public bool MotionEnabled { get => motion; set { if (Set(ref motion, value)) Animate(); } }
    public bool AnimationRunning => animation.IsEnabled;
    public int AnimationSubscribers { get; private set; }
    public double Phase { get; private set; }
    public double Cpu => cpu;
    public double Memory => memory;
    public double Disk => disk;
    public double BatteryPercent => battery;
    public bool NetworkAvailable => network;
    public string Clock => time;
    public string Date => date;
    public string CpuLabel => cpuLabel;
    public string MemoryLabel => memoryLabel;
    public string DiskLabel => diskLabel;
    public string DownloadLabel => downloadLabel;
    public string UploadLabel => uploadLabel;
    public string JunkLabel => junkLabel;
    public string JunkDetail => Estimate;
    public string BatteryLabel => batteryLabel;
    public string BatteryDetail => batteryDetail;
    public IReadOnlyList<double> CpuHistory => cpuHistory;
    public IReadOnlyList<double> DownloadHistory => downloadHistory;
    public IReadOnlyList<double> UploadHistory => uploadHistory;
    double cpu, memory, disk, battery;
    bool network;
    string time = "", date = "", cpuLabel = "Warming up", memoryLabel = "Unavailable", diskLabel = "Unavailable", downloadLabel = "0 B/s", uploadLabel = "0 B/s",
        junkLabel = "Not scanned", batteryLabel = "Unavailable", batteryDetail = "Battery status";
    IReadOnlyList<double> cpuHistory = [], downloadHistory = [], uploadHistory = [];
    const string Estimate = "Temp (7+ days) + Recycle Bin · estimate";

    public TelemetryService()
    {
        // 33 ms is about 30 frames a second.
        animation = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
        animation.Tick += (_, _) =>
        {
            var now = clock.Elapsed.TotalSeconds;
            // Each step is capped at 0.25 s, so a stalled UI thread does not make the phase jump.
            Phase += Math.Min(.25, now - lastTick);
            lastTick = now;
            frame?.Invoke(this, EventArgs.Empty);
        };
        // This overload starts the timer at once on the constructing thread's dispatcher, so the
        // service must be built on the UI thread.
        sampler = new(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Sample(), Dispatcher.CurrentDispatcher);
        // Fills the labels right away and sets the CPU and network baselines.
        Sample();
    }

    void Animate()
    {
        var run = motion && AnimationSubscribers > 0;
        if (run == animation.IsEnabled) return;
        // Resets the reference time so the first tick after a restart ignores the time spent
        // stopped.
        lastTick = clock.Elapsed.TotalSeconds;
        animation.IsEnabled = run;
    }

    void Sample()
    {
        var now = DateTime.Now;
        Set(ref time, now.ToString("HH:mm"), nameof(Clock));
        Set(ref date, now.ToString("ddd dd MMM"), nameof(Date));
        // Processor use is the busy share of the time elapsed since the previous sample, so the
        // first sample only sets the baseline.
        if (GetSystemTimes(out var i, out var k, out var u))
        {
            // Kernel time includes idle time, so busy is kernel + user − idle. For example, di =
            // 300 and db = 700 gives 70%.
            long b = k + u - i, di = i - idle, db = b - busy;
            // busy is still 0 until a baseline exists.
            if (busy != 0 && di + db > 0)
            {
                var load = 100.0 * db / (di + db);
                Set(ref cpu, load, nameof(Cpu));
                Set(ref cpuLabel, $"{load:0}%", nameof(CpuLabel));
                Set(ref cpuHistory, Push(cpuHistory, load), nameof(CpuHistory));
            }
            (idle, busy) = (i, b);
        }
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (GlobalMemoryStatusEx(ref status))
        {
            Set(ref memory, status.Load, nameof(Memory));
            // 1073741824 is 2^30, so the figures are GiB.
            Set(ref memoryLabel, $"{status.Load}% · {(status.Total - status.Available) / 1073741824.0:0.0} / {status.Total / 1073741824.0:0.0} GB", nameof(MemoryLabel));
        }
        var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        // Usage is measured on the drive that holds the Windows system folder.
        var used = 100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize;
        Set(ref disk, used, nameof(Disk));
        Set(ref diskLabel, $"{used:0}% · {drive.TotalFreeSpace / 1073741824.0:0} GB free", nameof(DiskLabel));
        Network();
        if (GetSystemPowerStatus(out var power))
        {
            // In SYSTEM_POWER_STATUS, flag 128 means no system battery and a percentage of 255
            // means unknown.
            var none = (power.Flag & 128) != 0 || power.Percent == 255;
            Set(ref battery, none ? 0.0 : power.Percent, nameof(BatteryPercent));
            Set(ref batteryLabel, none ? "No battery" : $"{power.Percent}%", nameof(BatteryLabel));
            // Flag 8 means charging. Seconds is -1 when unknown, hence the > 0 test. For example,
            // 5400 s shows "1h 30m left".
            Set(ref batteryDetail, none ? "Running on mains power" : (power.Flag & 8) != 0 ? "Charging" : power.AcLine == 1 ? "Plugged in"
                : power.Seconds > 0 ? $"{power.Seconds / 3600}h {power.Seconds / 60 % 60:00}m left" : "On battery", nameof(BatteryDetail));
        }
        // While any widget shows junk, it is rescanned at most every ten minutes.
        if (junkObservers > 0 && now - lastJunkScan > TimeSpan.FromMinutes(10)) RequestJunkScan(false);
    }

    void Network()
    {
        long down = 0, up = 0;
        // Loopback and tunnel adapters are left out.
        var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up
            && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)).ToArray();
        foreach (var adapter in adapters)
        {
            try { var s = adapter.GetIPStatistics(); down += s.BytesReceived; up += s.BytesSent; }
            catch (NetworkInformationException) { }
        }
        Set(ref network, adapters.Length > 0, nameof(NetworkAvailable));
        var ms = clock.ElapsedMilliseconds;
        // The first call only records totals. Requiring ms > lastNetwork avoids dividing by zero.
        if (lastNetwork > 0 && ms > lastNetwork)
        {
            // The totals are cumulative across adapters, and a total can fall when an adapter
            // drops out, so negative rates are clamped to 0.
            double seconds = (ms - lastNetwork) / 1000.0, d = Math.Max(0, down - received) / seconds, u = Math.Max(0, up - sent) / seconds;
            Set(ref downloadLabel, Bytes(d) + "/s", nameof(DownloadLabel));
            Set(ref uploadLabel, Bytes(u) + "/s", nameof(UploadLabel));
            Set(ref downloadHistory, Push(downloadHistory, d), nameof(DownloadHistory));
            Set(ref uploadHistory, Push(uploadHistory, u), nameof(UploadHistory));
        }
        (received, sent, lastNetwork) = (down, up, ms);
    }

    /// <summary>Junk readings are refreshed while at least one widget shows them.</summary>
    public void ObserveJunk(bool on)
    {
        // Clamped so unbalanced "off" calls cannot go below zero.
        junkObservers = Math.Max(0, junkObservers + (on ? 1 : -1));
        if (on) RequestJunkScan(false);
    }

    /// <summary>Estimates old temp files plus the Recycle Bin off the UI thread; an implicit request reuses a scan under ten minutes old.</summary>
    public async void RequestJunkScan(bool explicitDemand)
    {
        // The scanning flag, set before the first await, keeps scans from overlapping.
        if (scanning || !explicitDemand && DateTime.Now - lastJunkScan < TimeSpan.FromMinutes(10)) return;
        scanning = true;
        Set(ref junkLabel, "Scanning…", nameof(JunkLabel));
        var token = junkCancel.Token;
        try
        {
            var roots = new[] { Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp") }.Where(Directory.Exists);
            var (scan, bin) = await Task.Run(() =>
            {
                var info = new RecycleBinInfo { Size = Marshal.SizeOf<RecycleBinInfo>() };
                // A null root queries every drive's Recycle Bin, and a non-zero result counts as 0
                // bytes. Temp files count only when older than seven days.
                return (TempFileScanner.Scan(roots, DateTime.UtcNow.AddDays(-7), token), SHQueryRecycleBin(null, ref info) == 0 ? info.Bytes : 0);
            }, token);
            // The time is recorded only after a finished scan, so a cancelled scan does not block
            // the next one.
            lastJunkScan = DateTime.Now;
            Set(ref junkLabel, Bytes(scan.Bytes + bin), nameof(JunkLabel));
        }
        catch (OperationCanceledException) { }
        finally { scanning = false; }
    }

    public void Dispose()
    {
        sampler.Stop();
        animation.Stop();
        junkCancel.Cancel();
    }

    /// <summary>
    /// Keeps at most 60 values and always returns a new list, so Set sees a change. At 60 entries,
    /// one is skipped before the new value is appended.
    /// </summary>
    static IReadOnlyList<double> Push(IReadOnlyList<double> history, double value) => [.. history.Skip(Math.Max(0, history.Count - HistoryLength + 1)), value];

    static string Bytes(double bytes) => bytes switch
    {
        >= 1073741824 => $"{bytes / 1073741824:0.0} GB",
        >= 1048576 => $"{bytes / 1048576:0.0} MB",
        >= 1024 => $"{bytes / 1024:0} KB",
        _ => $"{bytes:0} B"
    };

    bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Equal values raise no PropertyChanged.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
        return true;
    }

    /// <summary>
    /// The field order and types must match the Win32 struct layouts.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatus { public uint Length, Load; public ulong Total, Available, TotalPage, AvailablePage, TotalVirtual, AvailableVirtual, AvailableExtended; }
    [StructLayout(LayoutKind.Sequential)]
    struct PowerStatus { public byte AcLine, Flag, Percent, Saver; public int Seconds, FullSeconds; }
    [StructLayout(LayoutKind.Sequential)]
    struct RecycleBinInfo { public int Size; public long Bytes, Items; }

    [DllImport("kernel32.dll")] static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll")] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    [DllImport("kernel32.dll")] static extern bool GetSystemPowerStatus(out PowerStatus status);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern int SHQueryRecycleBin(string? root, ref RecycleBinInfo info);
}
