/*
 * Applies wallpaper themes through a desktop adapter and keeps an undo stack plus an on-disk
 * recovery journal. Each journal write records the baseline, the previous snapshot and a phase.
 * The baseline is the desktop captured before the first outstanding Apply. Apply pushes the
 * previous snapshot and theme onto the stack. Undo restores one step, and Reset returns to the
 * baseline. Both delete the journal once nothing is left to undo.
 */
using System.Text.Json;

namespace GlowDesktop.Core;

public sealed class ThemeSession
{
    private readonly IDesktopAdapter desktop;
    private readonly string journalPath;
    /// <summary>
    /// Pairs the snapshot taken before an Apply with the theme active then, so Undo can restore
    /// both.
    /// </summary>
    private readonly Stack<(DesktopSnapshot Previous, ThemeManifest? Theme)> undo = new();
    /// <summary>
    /// Stays null until the first Apply and is reused afterwards, so every journal write keeps the
    /// earliest state.
    /// </summary>
    private DesktopSnapshot? baseline;
    public ThemeManifest? ActiveTheme { get; private set; }
    public bool CanUndo => undo.Count > 0;
    public bool HasRecovery => File.Exists(journalPath);
    public ThemeSession(IDesktopAdapter desktop, string journalPath) { this.desktop = desktop; this.journalPath = journalPath; }
    public void UpdateActiveTheme(ThemeManifest theme) { ThemeCodec.Validate(theme); if (ActiveTheme is null) throw new InvalidOperationException("There is no active theme to edit."); ActiveTheme = theme; }
    public bool Recover()
    {
        if (!HasRecovery) return false;
        var journal = JsonSerializer.Deserialize<RecoveryJournal>(AtomicFile.ReadBounded(journalPath, 1048576), ThemeCodec.Json) ?? throw new InvalidDataException("Recovery journal is empty.");
        if (journal.Version != 1 || journal.Baseline is null) throw new InvalidDataException("Unsupported recovery journal.");
        desktop.Restore(journal.Baseline); File.Delete(journalPath); baseline = null; undo.Clear(); ActiveTheme = null; return true;
    }
    public void Apply(ThemeManifest theme, string wallpaperPath)
    {
        // A journal on disk with no baseline in memory comes from an unfinished session, and Apply
        // will not overwrite it.
        ThemeCodec.Validate(theme); if (baseline is null && HasRecovery) throw new InvalidOperationException("Recover the previous desktop session before applying a theme.");
        var previous = desktop.Capture(); var original = baseline ?? previous;
        Write(original, previous, "applying"); baseline = original;
        try { desktop.Apply(wallpaperPath); Write(original, previous, "active"); undo.Push((previous, ActiveTheme)); ActiveTheme = theme; }
        catch (Exception ex)
        {
            try { desktop.Restore(previous); }
            catch (Exception rollbackEx) { throw new AggregateException("Apply and rollback failed. Recovery is saved; use Reset or restart GlowDesktop.", ex, rollbackEx); }
            throw new InvalidOperationException("Could not apply the theme; the previous wallpaper was restored.", ex);
        }
    }
    public ThemeManifest? Undo()
    {
        if (!undo.TryPeek(out var step)) return ActiveTheme;
        // The step is popped only after Restore succeeds, so if Restore fails the step stays on
        // the stack.
        Write(baseline!, step.Previous, "restoring"); desktop.Restore(step.Previous); undo.Pop(); ActiveTheme = step.Theme;
        if (undo.Count == 0) { File.Delete(journalPath); baseline = null; } else Write(baseline!, step.Previous, "active");
        return ActiveTheme;
    }
    /// <summary>
    /// With no baseline in memory, Reset falls back to the journal through Recover.
    /// </summary>
    public void Reset() { if (baseline is null) { Recover(); return; } Write(baseline, baseline, "restoring"); desktop.Restore(baseline); File.Delete(journalPath); baseline = null; undo.Clear(); ActiveTheme = null; }
    private void Write(DesktopSnapshot original, DesktopSnapshot previous, string phase) => AtomicFile.Write(journalPath, JsonSerializer.Serialize(new RecoveryJournal(1, original, previous, phase), ThemeCodec.Json));
}
