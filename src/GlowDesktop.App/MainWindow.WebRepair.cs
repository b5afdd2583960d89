using System.IO;
using System.Windows;
using GlowDesktop.Core;

namespace GlowDesktop.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Renders every new or changed web widget and checks that its text fits and nothing overlaps;
    /// a failing widget is sent back to the AI for a layout repair as often as AutoRepair allows.
    /// </summary>
    private async Task<ThemeManifest> VerifyOrRepairWeb(ThemeManifest candidate, ThemeManifest before, AiSettings ai, string key, CancellationToken ct)
    {
        foreach (var id in candidate.Widgets.Where(w => w.Design?.Web is not null && !before.Widgets.Contains(w)).Select(w => w.Id).ToList())
            for (var attempt = 0; ; attempt++)
                try { await CheckWebCandidate(candidate, candidate.Widgets.Single(w => w.Id == id), ct); break; }
                catch (InvalidDataException ex) when (ai.AutoRepair && attempt < 2)
                {
                    Status("Repairing the rendered layout…", false);
                    candidate = await new AiThemeClient(http).RepairWebAsync(ai, key, candidate, id, ex.Message, ct);
                }
        return candidate;
    }
}
