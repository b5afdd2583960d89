/*
 * Drives ThemeSession through a fake desktop adapter that holds its snapshot in memory and can be
 * made to throw on Apply. Each test instance gets a fresh temp directory for the recovery journal,
 * which Dispose deletes. The tests cover apply, undo and reset back to the original wallpaper,
 * recovery when a new session finds a leftover journal, rollback after a failed apply, and refusal
 * of an unsupported journal version or theme mode.
 */
namespace GlowDesktop.Core.Tests;

public class ThemeSessionTests : IDisposable
{
    /// <summary>
    /// Apply swaps in a single-monitor "M1" snapshot for the new path unless Fail is set. Path
    /// reads the first wallpaper.
    /// </summary>
    sealed class Desktop : IDesktopAdapter
    {
        public DesktopSnapshot Current = Shot("original.png");
        public bool Fail;
        public static DesktopSnapshot Shot(string path) => new([new("M1", path)], 10, 0);
        public DesktopSnapshot Capture() => Current;
        public void Apply(string wallpaperPath) { if (Fail) throw new IOException("busy"); Current = Shot(wallpaperPath); }
        public void Restore(DesktopSnapshot snapshot) => Current = snapshot;
        public string Path => Current.Wallpapers[0].Path;
    }

    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    string Journal => Path.Combine(dir, "recovery.json");
    static readonly ThemeManifest A = StarterThemes.All[0], B = StarterThemes.All[1];
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ApplyUndoAndResetReturnToTheOriginalDesktop()
    {
        var desktop = new Desktop(); var session = new ThemeSession(desktop, Journal);
        // Two applies leave A on the undo stack and the pre-theme desktop in the journal.
        session.Apply(A, "a.png"); session.Apply(B, "b.png");
        Assert.Equal(("b.png", B), (desktop.Path, session.ActiveTheme));
        Assert.True(session.HasRecovery);
        Assert.Same(A, session.Undo());
        Assert.Equal("a.png", desktop.Path);
        // Reset must restore original.png, clear the journal and empty the undo history.
        session.Reset();
        Assert.Equal(("original.png", false, false), (desktop.Path, session.HasRecovery, session.CanUndo));
        Assert.Null(session.ActiveTheme);
    }

    [Fact]
    public void RecoverRestoresTheJournalledOriginalAfterACrash()
    {
        var desktop = new Desktop();
        // This session is abandoned without Reset, which leaves its journal behind as a crash
        // would.
        new ThemeSession(desktop, Journal).Apply(A, "a.png");
        var next = new ThemeSession(desktop, Journal);
        // A new session that finds the journal refuses to apply until Recover runs. Recover
        // returns true once, restores the original, then returns false.
        Assert.Throws<InvalidOperationException>(() => next.Apply(B, "b.png"));
        Assert.True(next.Recover());
        Assert.Equal(("original.png", false), (desktop.Path, next.HasRecovery));
        Assert.False(next.Recover());
    }

    [Fact]
    public void FailedApplyRollsBackAndBadJournalIsRefused()
    {
        var desktop = new Desktop(); var session = new ThemeSession(desktop, Journal);
        session.Apply(A, "a.png");
        desktop.Fail = true;
        // The adapter's IOException surfaces as InvalidOperationException, and the desktop and
        // active theme stay on A.
        Assert.Throws<InvalidOperationException>(() => session.Apply(B, "b.png"));
        Assert.Equal(("a.png", A), (desktop.Path, session.ActiveTheme));
        // A journal declaring version 2 must be refused on Recover.
        File.WriteAllText(Journal, "{\"version\":2}");
        Assert.Throws<InvalidDataException>(() => new ThemeSession(desktop, Journal).Recover());
        // A manifest with Mode "dim" is refused with InvalidDataException before anything is
        // applied.
        Assert.Throws<InvalidDataException>(() => session.Apply(A with { Mode = "dim" }, "c.png"));
    }
}
