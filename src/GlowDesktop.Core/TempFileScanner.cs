namespace GlowDesktop.Core;

/// <summary>One disk-usage scan: how much the stale temp files weigh, how many files,
/// how many entries were skipped, and whether the result is incomplete.</summary>
public sealed record TempScan(long Bytes, long Files, int Skipped, bool Partial);

/// <summary>
/// Walks the given roots (test seam: injected roots & cutoff, never BCL Env lookups)
/// and reports how much the stale files weigh.
/// - Depth-first with an explicit stack (can't StackOverflow on deep trees); visited-set
///   by FULL path so a directory can't be counted twice under overlapping roots.
/// - Never FOLLOWS reparse points, so it can't loop through junctions
///   (FileAttributes.ReparsePoint is checked BEFORE Directory).
/// Per-root and per-directory failures are swallowed into Skipped; ct always wins:
/// a requested cancellation propagates rather than being recorded as a skip.</summary>
public static class TempFileScanner
{
    /// <summary>
    /// Roots are made absolute and deduplicated without regard to case before they go on the stack,
    /// so two spellings of one folder are walked once. Files are counted only when last written
    /// before cutoffUtc.
    /// </summary>
    public static TempScan Scan(IEnumerable<string> roots, DateTime cutoffUtc,
        CancellationToken ct, int maxEntries = 60_000, TimeSpan? budget = null)
    {
        // One stopwatch covers the whole walk, so the budget, eight seconds unless given, limits
        // total time rather than time per directory.
        var timer = System.Diagnostics.Stopwatch.StartNew();
        var stack = new Stack<string>(
            roots.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase));
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0, files = 0;
        int entries = 0, skipped = 0;
        bool partial = false;

        while (stack.TryPop(out string? dir))
        {
            ct.ThrowIfCancellationRequested();
            // Checked again before each pop, because the inner loop breaks out of only one
            // directory and the walk would otherwise move on to the next one.
            if (entries >= maxEntries || timer.Elapsed > (budget ?? TimeSpan.FromSeconds(8)))
            {
                partial = true;
                break;
            }
            // Visited is keyed by full path, so a directory reached from two overlapping roots is
            // counted once.
            if (!visited.Add(dir)) continue;
            try
            {
                // The root itself may be a reparse point (still report it as skipped,
                // it's the operator's configured path).
                if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }

                foreach (string entry in Directory.EnumerateFileSystemEntries(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    // The count goes up before the compare, so with maxEntries at 60,000 the scan
                    // stops as it reads entry 60,001, and that entry is not counted.
                    if (++entries > maxEntries || timer.Elapsed > (budget ?? TimeSpan.FromSeconds(8)))
                    {
                        partial = true;
                        break;
                    }
                    try
                    {
                        var info = new FileInfo(entry);
                        FileAttributes attrs = info.Attributes;
                        // Reparse points are tested before the directory flag, because a junction
                        // carries both flags; if it were pushed it could lead the walk into a
                        // loop.
                        if ((attrs & FileAttributes.ReparsePoint) != 0) { skipped++; continue; }
                        if ((attrs & FileAttributes.Directory) != 0) { stack.Push(entry); continue; }
                        if (info.LastWriteTimeUtc < cutoffUtc) { bytes += info.Length; files++; }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        }

        // Any skipped entry also marks the scan partial, because the byte total then leaves out
        // files that could not be read.
        return new TempScan(bytes, files, skipped, partial || skipped > 0);
    }
}
