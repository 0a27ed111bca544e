using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;

namespace TwitchBotApp.Services;

/// <summary>
/// Thin adapter over <see cref="ObsConnectionService"/> that supplies the live
/// <see cref="ObsSettings"/> snapshot so plugins can call ObsAudio APIs
/// without touching the connection service directly.
/// </summary>
internal sealed class PluginObsAudioService(
    ObsConnectionService obs,
    Func<ObsSettings> getSettings) : IObsAudioService
{
    /// <summary>
    /// Settings are read on every call, so changed connection settings apply without rebuilding the
    /// adapter.
    /// </summary>
    public Task<bool> SetMonitorAndOutputAsync(
        string inputName,
        CancellationToken cancellationToken = default) =>
        obs.SetMonitorAndOutputAsync(inputName, getSettings(), cancellationToken);

    /// <summary>
    /// Volume is passed through in decibels with no range checking here.
    /// </summary>
    public Task<bool> SetInputVolumeDbAsync(
        string inputName,
        double volumeDb,
        CancellationToken cancellationToken = default) =>
        obs.SetInputVolumeDbAsync(inputName, volumeDb, getSettings(), cancellationToken);
}
