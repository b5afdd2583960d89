/*
 * Finds the repository root by walking up from the test output folder until GlowDesktop.sln
 * appears, then runs "npm test" in the web source folder. The test fails with the captured stdout
 * and stderr as its message when the exit code is nonzero.
 */
using System.Diagnostics;

namespace GlowDesktop.Core.Tests;

public class WebPageTests
{
    /// <summary>Builds the widget page and runs its node tests (src/GlowDesktop.App/WebSource/test) against the bundle.</summary>
    [Fact]
    public async Task WidgetPageRendersAndUpdates()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "GlowDesktop.sln"))) root = root.Parent!;
        // Without a shell, Process.Start can't resolve npm's .cmd launcher on Windows, so it is
        // named explicitly there.
        using var npm = Process.Start(new ProcessStartInfo(OperatingSystem.IsWindows() ? "npm.cmd" : "npm", "test")
        { WorkingDirectory = Path.Combine(root.FullName, "src", "GlowDesktop.App", "WebSource"), RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Reading stderr starts before stdout is awaited, so neither pipe can fill up and stall
        // the child process.
        var errors = npm.StandardError.ReadToEndAsync();
        var output = await npm.StandardOutput.ReadToEndAsync();
        await npm.WaitForExitAsync();
        Assert.True(npm.ExitCode == 0, output + await errors);
    }
}
