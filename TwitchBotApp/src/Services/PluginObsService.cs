/*
 * Every member forwards to ObsConnectionService and calls getSettings at the moment of the request
 * instead of capturing settings once, so settings changed between calls apply to the next request.
 * Scene-item transforms exist as two types with the same sixteen fields: the SDK type is reached
 * through the alias and the app model by its full name. They are copied field by field in both
 * directions.
 */
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using ObsSceneItemTransform = TwitchBotApp.PluginSdk.ObsSceneItemTransform;

namespace TwitchBotApp.Services;

/// <summary>
/// Thin adapter that exposes the obs-websocket surface area plugins need without
/// leaking OBS internals (auth, request types, etc.). All transport lives in
/// <see cref="ObsConnectionService"/>; this class only translates plugin-shaped DTOs
/// to and from the app's models and supplies the current <see cref="Models.ObsSettings"/>
/// so we don't have to duplicate connection state.
/// </summary>
public sealed class PluginObsService(
    ObsConnectionService obs,
    Func<ObsSettings> getSettings) : IObsService
{
    /// <summary>
    /// Passes the connection service's nullable result through unchanged, so a missing scene name
    /// reaches the plugin as null.
    /// </summary>
    public Task<string?> TryGetCurrentProgramSceneNameAsync(CancellationToken cancellationToken = default) =>
        obs.GetCurrentProgramSceneNameAsync(getSettings(), cancellationToken);

    /// <summary>
    /// Copies the plugin's browser source description into the app's BrowserSourceAsset property by
    /// property; no value is checked or adjusted here.
    /// </summary>
    public Task<bool> ShowBrowserSourceAsync(ObsBrowserSource source, CancellationToken cancellationToken = default)
    {
        BrowserSourceAsset asset = new()
        {
            SceneName = source.SceneName,
            SourceName = source.SourceName,
            PathOrUrl = source.PathOrUrl,
            UseLocalFile = source.UseLocalFile,
            Width = source.Width,
            Height = source.Height,
            Enabled = source.Enabled,
            EnableAudio = source.EnableAudio
        };
        return obs.ShowBrowserSourceAsync(asset, getSettings(), cancellationToken);
    }

    public Task<bool> RefreshBrowserSourceAsync(string sourceName, CancellationToken cancellationToken = default) =>
        obs.RefreshBrowserSourceAsync(sourceName, getSettings(), cancellationToken);

    public Task<bool> RemoveInputAsync(string inputName, CancellationToken cancellationToken = default) =>
        obs.RemoveInputAsync(inputName, getSettings(), cancellationToken);

    /// <summary>
    /// The SDK calls it a text source while the connection service calls it a text input; both take
    /// the input name and the new text.
    /// </summary>
    public Task<bool> SetTextSourceTextAsync(string inputName, string text, CancellationToken cancellationToken = default) =>
        obs.SetTextInputTextAsync(inputName, text, getSettings(), cancellationToken);

    public async Task<ObsSceneItemTransform?> GetSceneItemTransformAsync(
        string sceneName,
        string sourceName,
        CancellationToken cancellationToken = default)
    {
        // The full name is required because ObsSceneItemTransform on its own resolves to the SDK
        // type through the using alias.
        TwitchBotApp.Models.ObsSceneItemTransform? raw =
            await obs.GetSceneItemTransformAsync(sceneName, sourceName, getSettings(), cancellationToken)
                .ConfigureAwait(false);

        // A null result stays null instead of becoming a transform filled with default values.
        return raw is null
            ? null
            : new ObsSceneItemTransform
            {
                PositionX = raw.PositionX,
                PositionY = raw.PositionY,
                Rotation = raw.Rotation,
                ScaleX = raw.ScaleX,
                ScaleY = raw.ScaleY,
                Alignment = raw.Alignment,
                CropLeft = raw.CropLeft,
                CropTop = raw.CropTop,
                CropRight = raw.CropRight,
                CropBottom = raw.CropBottom,
                BoundsType = raw.BoundsType,
                BoundsAlignment = raw.BoundsAlignment,
                BoundsWidth = raw.BoundsWidth,
                BoundsHeight = raw.BoundsHeight,
                SourceWidth = raw.SourceWidth,
                SourceHeight = raw.SourceHeight
            };
    }

    public Task<bool> SetSceneItemTransformAsync(
        string sceneName,
        string sourceName,
        ObsSceneItemTransform transform,
        CancellationToken cancellationToken = default)
    {
        // All sixteen fields are copied, so a transform read with GetSceneItemTransformAsync and
        // sent back unchanged arrives with the same values.
        TwitchBotApp.Models.ObsSceneItemTransform raw = new()
        {
            PositionX = transform.PositionX,
            PositionY = transform.PositionY,
            Rotation = transform.Rotation,
            ScaleX = transform.ScaleX,
            ScaleY = transform.ScaleY,
            Alignment = transform.Alignment,
            CropLeft = transform.CropLeft,
            CropTop = transform.CropTop,
            CropRight = transform.CropRight,
            CropBottom = transform.CropBottom,
            BoundsType = transform.BoundsType,
            BoundsAlignment = transform.BoundsAlignment,
            BoundsWidth = transform.BoundsWidth,
            BoundsHeight = transform.BoundsHeight,
            SourceWidth = transform.SourceWidth,
            SourceHeight = transform.SourceHeight
        };
        // The boolean result comes straight from the connection service without further
        // interpretation.
        return obs.SetSceneItemTransformAsync(sceneName, sourceName, raw, getSettings(), cancellationToken);
    }
}
