namespace TwitchBotApp.Models;

/// <summary>
/// The licence state LicenseService keeps in memory. The key is plain here; on disk
/// (license.json) it is stored protected.
/// </summary>
public sealed class LicenseCache
{
    public string? LicenseKey { get; set; }
    public string MachineId { get; set; } = string.Empty;
    public string? Owner { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public DateTimeOffset LastChecked { get; set; }
    public string? LastReason { get; set; }
}
