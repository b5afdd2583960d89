using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using GlowDesktop.Core;
using Microsoft.Win32;

namespace GlowDesktop.App.Services;

/// <summary>
/// glowdesktop: links: the per-user protocol registration, and the hand-off from a second copy
/// to the running one over a pipe named for this session that only this user can open.
/// </summary>
public static class CommunityActivation
{
    static readonly string Pipe = "GlowDesktop.Community." + Process.GetCurrentProcess().SessionId;

    /// <summary>Windows then starts this program with the link as its single argument.</summary>
    public static void Register()
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\glowdesktop");
        key.SetValue("", "URL:Glow Desktop theme"); key.SetValue("URL Protocol", "");
        using RegistryKey command = key.CreateSubKey(@"shell\open\command");
        command.SetValue("", $"\"{Environment.ProcessPath}\" \"%1\"");
    }

    /// <summary>
    /// Answers each forwarded line with 1 (taken) or 0, and passes taken links to onLink, which
    /// moves them to the UI thread, until the token is cancelled.
    /// </summary>
    public static void Listen(Action<string> onLink, CancellationToken token) => _ = Task.Run(async () =>
    {
        while (!token.IsCancellationRequested)
            try
            {
                await using NamedPipeServerStream server = new(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(token);
                using StreamReader reader = new(server, Encoding.UTF8, false, 1024, true);
                string? link = await reader.ReadLineAsync(token);
                bool taken = link is not null && CommunityTheme.ParseLink(link) is not null;
                server.WriteByte(taken ? (byte)1 : (byte)0);
                server.WaitForPipeDrain();
                if (taken) onLink(link!);
            }
            catch (OperationCanceledException) { }
            // The name may be held by another copy for a moment; wait instead of spinning.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { await Task.WhenAny(Task.Delay(1000, token)); }
    });

    /// <summary>Sends a link to the running copy; true only when that copy took it.</summary>
    public static bool Forward(string link)
    {
        try
        {
            using NamedPipeClientStream client = new(".", Pipe, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            client.Connect(5000);
            client.Write(Encoding.UTF8.GetBytes(link + "\n"));
            client.Flush();
            return client.ReadByte() == 1;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }
}
