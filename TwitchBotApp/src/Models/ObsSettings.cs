namespace TwitchBotApp.Models;

/// <summary>
/// Where the obs-websocket server listens and its password; the defaults are OBS's own.
/// </summary>
public sealed class ObsSettings
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 4455;
    public string Password { get; set; } = string.Empty;

    public ObsSettings Clone() => new() { Host = Host, Port = Port, Password = Password };
}
