/*
 * Tests state kept on disk under a temporary directory created for each test instance and deleted
 * in Dispose. They cover the graphics session's enabled and pending marker files, with quarantine
 * after a session that did not finish, and the temp-file scanner's age cutoff, limits, missing
 * roots and cancellation.
 */
namespace GlowDesktop.Core.Tests;

public class LocalStateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so tests never share this directory.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void GraphicsSessionStartsOnlyWhenEnabledAndFinishesCleanly()
    {
        var gpu = new GraphicsSession(dir);
        // Start fails until the enabled marker exists, and on success it writes the pending
        // marker.
        Assert.False(gpu.Start());
        File.WriteAllText(gpu.EnabledPath, "");
        Assert.True(gpu.Start());
        Assert.True(File.Exists(gpu.PendingPath));
        // A clean finish removes only the pending marker, so the next session may start.
        gpu.Finish(true);
        Assert.False(gpu.Active || File.Exists(gpu.PendingPath));
        Assert.True(File.Exists(gpu.EnabledPath));
    }

    [Fact]
    public void GraphicsSessionQuarantinesAfterAnUncleanSession()
    {
        var gpu = new GraphicsSession(dir);
        File.WriteAllText(gpu.EnabledPath, "");
        Assert.True(gpu.Start());
        // The pending marker left by the first session makes this Start refuse, remove both
        // markers, and write the disabled file and a recovery note.
        var next = new GraphicsSession(dir); // the first process died without Finish
        Assert.False(next.Start());
        Assert.False(File.Exists(next.EnabledPath) || File.Exists(next.PendingPath));
        Assert.True(File.Exists(Path.Combine(dir, "web-gpu.disabled")));
        Assert.Contains("did not close cleanly", File.ReadAllText(Path.Combine(dir, "web-gpu-recovery.txt")));
        File.Move(Path.Combine(dir, "web-gpu.disabled"), next.EnabledPath);
        Assert.True(next.Start());
        // Finish(false) also removes the enabled marker.
        next.Finish(false);
        Assert.False(next.Active || File.Exists(next.EnabledPath) || File.Exists(next.PendingPath));
    }

    [Fact]
    public void TempScanCountsOnlyFilesOlderThanTheCutoff()
    {
        var now = DateTime.UtcNow;
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllBytes(Path.Combine(dir, "sub", "old.tmp"), new byte[300]);
        File.SetLastWriteTimeUtc(Path.Combine(dir, "sub", "old.tmp"), now.AddDays(-30));
        File.WriteAllBytes(Path.Combine(dir, "new.tmp"), new byte[50]);
        // "sub/.." resolves to dir itself, so the 300-byte file is counted once. new.tmp is newer
        // than the cutoff and is not counted.
        Assert.Equal(new TempScan(300, 1, 0, false), TempFileScanner.Scan([dir, Path.Combine(dir, "sub", "..")], now.AddDays(-7), default));
    }

    [Fact]
    public void TempScanReportsLimitsAndMissingRootsAsPartialAndHonoursCancel()
    {
        File.WriteAllText(Path.Combine(dir, "a"), ""); File.WriteAllText(Path.Combine(dir, "b"), "");
        Assert.True(TempFileScanner.Scan([dir], DateTime.UtcNow, default, maxEntries: 1).Partial);
        // A missing root gives zero bytes and files, a count of 1 in the third field, and a
        // partial result.
        Assert.Equal(new TempScan(0, 0, 1, true), TempFileScanner.Scan([Path.Combine(dir, "missing")], DateTime.UtcNow, default));
        // A token that is already canceled makes the scan throw.
        Assert.Throws<OperationCanceledException>(() => TempFileScanner.Scan([dir], DateTime.UtcNow, new CancellationToken(true)));
    }
}
