/*
 * Immutable records for desktop state (per-monitor wallpapers, position, background colour) and a
 * versioned journal pairing two snapshots with a phase string.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GlowDesktop.Core;

public sealed record MonitorWallpaper(string Monitor, string Path);

public sealed record DesktopSnapshot(List<MonitorWallpaper> Wallpapers, int Position, uint BackgroundColor);

public sealed record RecoveryJournal(int Version, DesktopSnapshot Baseline, DesktopSnapshot BeforeChange, string Phase);
