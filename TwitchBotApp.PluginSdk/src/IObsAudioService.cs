/*
 * Adjusts OBS audio inputs by name: monitoring routing, or volume given in decibels.
 */
namespace TwitchBotApp.PluginSdk;

public interface IObsAudioService
{
    Task<bool> SetMonitorAndOutputAsync(string inputName, CancellationToken cancellationToken = default);
    Task<bool> SetInputVolumeDbAsync(string inputName, double volumeDb, CancellationToken cancellationToken = default);
}
