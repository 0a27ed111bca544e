using System;
using System.IO;

namespace TwitchBotApp.Services;

/// <summary>
/// Appends diagnostic lines (OBS, alerts, Plus Program, …) to twitch-diagnostics.log in the logs
/// folder. Safe from any thread and never throws, since it is called from catch blocks.
/// </summary>
internal static class TwitchDiagnosticsLog
{
    private static readonly object Sync = new();

    public static void Write(string message)
    {
        try
        {
            var path = AppStoragePaths.GetLogFile("twitch-diagnostics.log");
            AppStoragePaths.EnsureParentDirectory(path);
            lock (Sync)
            {
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // ignore logging failures
        }
    }
}
