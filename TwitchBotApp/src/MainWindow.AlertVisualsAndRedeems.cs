/*
 * Shows stream alerts in OBS as a temporary browser source and handles channel point redeems. For
 * an alert, the media file is copied beside one shared overlay HTML file and the HTML is
 * rewritten; the source is then created or recreated, refreshed, sized and placed. A separate
 * placement-test source lets the user position the alert in OBS, and its transform and z-order are
 * captured for later alerts. Redeems are matched to a configured action, checked against a user
 * restriction and a per-stream limit, then dispatched. Walk-on sound tasks are tracked per login
 * so that a video redeem for the same viewer waits for its sound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using FontFamily = System.Windows.Media.FontFamily;
using ListBox = System.Windows.Controls.ListBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using TextBox = System.Windows.Controls.TextBox;

namespace TwitchBotApp;

public partial class MainWindow
{
    /// <summary>
    /// Returns null when nothing is shown: no visual mode, blank source name, no usable scene,
    /// missing media, or OBS refusing the source even after a retry. Otherwise it returns the
    /// scene, source and display time, which are the same values HideStreamAlertVisualAsync takes.
    /// Exceptions from the scene lookup and the media copy are not caught here and reach the
    /// caller.
    /// </summary>
    private async Task<StreamAlertVisualSession?> TryShowStreamAlertVisualAsync(StreamAlertRequest request, AlertsSettings settings, AlertEventSettings eventSettings)
    {
        if (eventSettings.VisualMode == AlertVisualMode.None)
            return null;

        var sourceName = settings.SourceName?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sourceName))
            return null;

        var sceneName = await ResolveAlertSceneNameAsync(settings).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sceneName))
            return null;

        var (width, height) = await ResolveAlertDimensionsAsync(settings).ConfigureAwait(false);
        var mediaPath = string.Empty;
        // The display time is never shorter than one second. For example, DisplaySeconds 0 or -3
        // gives 1 s, and 7 gives 7 s. A video can replace this value below.
        var duration = TimeSpan.FromSeconds(Math.Max(1, eventSettings.DisplaySeconds));
        var enableBrowserAudio = false;

        if (eventSettings.VisualMode == AlertVisualMode.Image)
        {
            var imagePath = eventSettings.ImagePath?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                return null;

            // The image is only read from this path; PrepareStreamAlertMediaUrl copies it next to
            // the overlay.
            mediaPath = Path.GetFullPath(imagePath);
        }
        else if (eventSettings.VisualMode == AlertVisualMode.Video)
        {
            // The video is looked up by Id with a case-insensitive match, and the first match
            // wins. An unknown or null VideoId gives no asset, so no alert is shown.
            var videoAsset = _videos.FirstOrDefault(v => string.Equals(v.Id, eventSettings.VideoId, StringComparison.OrdinalIgnoreCase));
            if (videoAsset == null)
                return null;

            var videoPath = _videoStorageService.GetVideoPath(videoAsset);
            if (string.IsNullOrWhiteSpace(videoPath) || !File.Exists(videoPath))
                return null;

            mediaPath = Path.GetFullPath(videoPath);
            // Only video alerts turn on browser-source audio; image alerts stay silent.
            enableBrowserAudio = true;
            // The real clip length replaces the configured display time. If the probe fails or
            // takes longer than five seconds, the configured time is kept.
            duration = await TryGetMediaDurationAsync(videoPath).ConfigureAwait(false) ?? duration;
        }

        // The media must be copied before the HTML is written, because the page refers to it by a
        // relative file name. Only Image and Video set mediaPath; any other mode leaves it empty,
        // and this call then throws FileNotFoundException.
        var mediaUrl = PrepareStreamAlertMediaUrl(mediaPath);
        WriteStreamAlertHtml(request, mediaUrl, eventSettings.VisualMode == AlertVisualMode.Video);

        // Every alert points at the same overlay file. The relative media URL in that page
        // resolves against the overlay's own folder.
        var browserAsset = new BrowserSourceAsset
        {
            SceneName = sceneName,
            SourceName = sourceName,
            PathOrUrl = _streamAlertOverlayPath,
            UseLocalFile = true,
            Width = width,
            Height = height,
            Enabled = true,
            EnableAudio = enableBrowserAudio
        };

        // If OBS cannot show the source, it is removed and created once more; a second failure
        // drops the alert.
        if (!await ShowOrReplaceBrowserSourceAsync(browserAsset).ConfigureAwait(false))
            return null;

        // Audio routing, leveling filters and unmute are best-effort. A failure in any of them
        // skips the rest of the block but still lets the visual show.
        if (enableBrowserAudio)
        {
            try
            {
                await _obsConnectionService.SetMonitorAndOutputAsync(sourceName, _obsSettings).ConfigureAwait(false);
                await _obsConnectionService.ApplyAudioLevelingFiltersAsync(sourceName, _obsSettings).ConfigureAwait(false);
                await _obsConnectionService.SetInputMutedAsync(sourceName, false, _obsSettings).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // The overlay path never changes, so a refresh makes the source load the HTML that was
        // just rewritten.
        try
        {
            await _obsConnectionService.RefreshBrowserSourceAsync(sourceName, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            await _obsConnectionService.UpdateBrowserSourceDimensionsAsync(sourceName, width, height, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        // Placement is applied last, once the source exists in the scene.
        await ApplyAlertPlacementAsync(sceneName, sourceName, settings).ConfigureAwait(false);

        return new StreamAlertVisualSession(sceneName, sourceName, duration);
    }

    /// <summary>
    /// With UseCurrentScene off, the trimmed configured SceneName is returned without checking it
    /// exists. With it on, the program scene is used when OBS reports one, and the result is
    /// checked against the scene list. An empty list cannot disprove it, so the name is kept. If
    /// the name is not in a non-empty list, the configured scene is used when listed, otherwise
    /// null. Example: current "Gameplay", list ["Intro","Main"], SceneName "main" returns "main".
    /// Matches ignore case, and OBS call exceptions propagate.
    /// </summary>
    private async Task<string?> ResolveAlertSceneNameAsync(AlertsSettings settings)
    {
        var sceneName = settings.SceneName?.Trim() ?? string.Empty;
        if (settings.UseCurrentScene)
        {
            var currentSceneName = await _obsConnectionService.GetCurrentProgramSceneNameAsync(_obsSettings).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentSceneName))
                sceneName = currentSceneName.Trim();
        }

        if (string.IsNullOrWhiteSpace(sceneName))
            return null;

        if (!settings.UseCurrentScene)
            return sceneName;

        var sceneNames = await _obsConnectionService.GetSceneNamesAsync(_obsSettings).ConfigureAwait(false);
        if (sceneNames.Length == 0 || sceneNames.Any(name => string.Equals(name, sceneName, StringComparison.OrdinalIgnoreCase)))
            return sceneName;

        var fallbackScene = settings.SceneName?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fallbackScene) && sceneNames.Any(name => string.Equals(name, fallbackScene, StringComparison.OrdinalIgnoreCase)))
            return fallbackScene;

        return null;
    }

    private async Task<(int Width, int Height)> ResolveAlertDimensionsAsync(AlertsSettings settings)
    {
        // A zero or negative configured size falls back to the default constants, one axis at a
        // time.
        var width = settings.Width <= 0 ? DefaultWheelWidth : settings.Width;
        var height = settings.Height <= 0 ? DefaultWheelHeight : settings.Height;
        if (!settings.UseCanvasSize)
            return (width, height);

        // The OBS base canvas size replaces both values. On an exception or a null response, the
        // configured or default size is kept.
        try
        {
            var video = await _obsConnectionService.GetVideoSettingsAsync(_obsSettings).ConfigureAwait(false);
            if (video != null)
            {
                width = video.BaseWidth;
                height = video.BaseHeight;
            }
        }
        catch
        {
        }

        return (width, height);
    }

    /// <summary>
    /// Returns true once a show attempt succeeds. Between the two attempts, any input with the same
    /// name is removed and removal errors are ignored.
    /// </summary>
    private async Task<bool> ShowOrReplaceBrowserSourceAsync(BrowserSourceAsset asset)
    {
        if (await _obsConnectionService.ShowBrowserSourceAsync(asset, _obsSettings).ConfigureAwait(false))
            return true;

        try
        {
            await _obsConnectionService.RemoveInputAsync(asset.SourceName, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        return await _obsConnectionService.ShowBrowserSourceAsync(asset, _obsSettings).ConfigureAwait(false);
    }

    private async Task ApplyAlertPlacementAsync(string sceneName, string sourceName, AlertsSettings settings)
    {
        // Nothing is applied unless saved placement is switched on and a transform was captured.
        if (!settings.UseSavedPlacement || settings.SavedPlacement == null)
            return;

        try
        {
            await _obsConnectionService.SetSceneItemTransformAsync(sceneName, sourceName, CloneObsTransform(settings.SavedPlacement), _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        // The z-order index is applied separately, and only when one was saved. A failed transform
        // does not stop it.
        if (!settings.SavedSceneItemIndex.HasValue)
            return;

        try
        {
            await _obsConnectionService.SetSceneItemIndexAsync(sceneName, sourceName, settings.SavedSceneItemIndex.Value, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Hiding is best-effort: the scene item is disabled first, then the input is removed after a
    /// 200 ms pause. An error in either step is ignored.
    /// </summary>
    private async Task HideStreamAlertVisualAsync(string sceneName, string sourceName)
    {
        try
        {
            await _obsConnectionService.SetSceneItemEnabledAsync(sceneName, sourceName, false, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            await Task.Delay(200).ConfigureAwait(false);
            await _obsConnectionService.RemoveInputWithRetriesAsync(sourceName, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Title, subtitle, display name and media URL are all HTML-encoded before interpolation. A
    /// display name "a&lt;b" therefore appears literally as "a&amp;lt;b" in markup. CSS braces are
    /// doubled because the page is an interpolated verbatim string, and each call overwrites the
    /// single overlay file.
    /// </summary>
    private void WriteStreamAlertHtml(StreamAlertRequest request, string mediaUrl, bool isVideo)
    {
        AppStoragePaths.EnsureParentDirectory(_streamAlertOverlayPath);
        var title = WebUtility.HtmlEncode(request.Title ?? string.Empty);
        var subtitle = WebUtility.HtmlEncode(request.Subtitle ?? string.Empty);
        var displayName = WebUtility.HtmlEncode(request.DisplayName ?? string.Empty);
        var encodedMediaUrl = WebUtility.HtmlEncode(mediaUrl);

        // The video tag autoplays once, with no controls or loop. The image gets a fixed alt text.
        var mediaMarkup = isVideo
            ? $"<video class=\"media\" autoplay playsinline preload=\"auto\" src=\"{encodedMediaUrl}\"></video>"
            : $"<img class=\"media\" src=\"{encodedMediaUrl}\" alt=\"Alert media\" />";

        var html = $@"<!DOCTYPE html>
<html>
<head>
  <meta charset=""utf-8"">
  <style>
    html, body {{ width:100%; height:100%; margin:0; overflow:hidden; background:transparent; }}
    body {{ font-family: Segoe UI, Arial, sans-serif; color:#fff; }}
    .frame {{ position:relative; width:100%; height:100%; display:flex; align-items:center; justify-content:center; }}
    .frame::before {{ content:''; position:absolute; inset:0; background:radial-gradient(circle at top, rgba(255,255,255,0.14), rgba(0,0,0,0)); }}
    .media {{ width:100%; height:100%; object-fit:contain; }}
    .label {{ position:absolute; left:32px; right:32px; bottom:28px; padding:20px 24px; border-radius:22px; background:linear-gradient(180deg, rgba(6,8,14,0.18), rgba(6,8,14,0.76)); backdrop-filter:blur(10px); box-shadow:0 22px 60px rgba(0,0,0,0.4); }}
    .eyebrow {{ font-size:14px; letter-spacing:0.18em; text-transform:uppercase; opacity:0.78; }}
    .title {{ margin-top:8px; font-size:40px; font-weight:800; line-height:1.05; }}
    .sub {{ margin-top:8px; font-size:22px; opacity:0.92; }}
    .chip {{ position:absolute; top:28px; left:28px; padding:10px 16px; border-radius:999px; background:rgba(7,10,18,0.72); font-size:18px; font-weight:700; }}
  </style>
</head>
<body>
  <div class=""frame"">
    {mediaMarkup}
    <div class=""chip"">@{displayName}</div>
    <div class=""label"">
      <div class=""eyebrow"">DalbeRio Alert</div>
      <div class=""title"">{title}</div>
      <div class=""sub"">{subtitle}</div>
    </div>
  </div>
</body>
</html>";

        File.WriteAllText(_streamAlertOverlayPath, html);
    }

    /// <summary>
    /// Copies the media next to the overlay under a fixed base name, keeping the source extension,
    /// and overwrites any earlier copy. Files with the same base name but another extension are
    /// deleted first. For example, an old .mp4 is removed when a .png alert follows. Returns the
    /// escaped file name plus a "?v=" query holding the current Unix milliseconds. Each alert gets
    /// a distinct URL even when the file name repeats. A blank or missing source path throws
    /// FileNotFoundException.
    /// </summary>
    private string PrepareStreamAlertMediaUrl(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("Alert media file was not found.", sourcePath);

        AppStoragePaths.EnsureParentDirectory(_streamAlertOverlayPath);
        var directory = Path.GetDirectoryName(_streamAlertOverlayPath) ?? throw new InvalidOperationException("Unable to resolve the alerts overlay directory.");
        var extension = Path.GetExtension(sourcePath);
        var publicPath = Path.Combine(directory, StreamAlertMediaBaseName + extension);

        // Deletion failures, such as a file still in use, are ignored, and that file stays.
        foreach (var existing in Directory.GetFiles(directory, StreamAlertMediaBaseName + ".*"))
        {
            if (string.Equals(existing, publicPath, StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                File.Delete(existing);
            }
            catch
            {
            }
        }

        File.Copy(sourcePath, publicPath, true);
        var fileName = Path.GetFileName(publicPath);
        return $"{Uri.EscapeDataString(fileName)}?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
    }

    /// <summary>
    /// Returns null when the file is missing, metadata cannot be read, the clip has no fixed
    /// length, or five seconds pass first. The player is created through the dispatcher, and
    /// InvokeAsync hands back the inner task, which completes when MediaOpened or MediaFailed
    /// fires.
    /// </summary>
    private async Task<TimeSpan?> TryGetMediaDurationAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            var metadataTask = await Dispatcher.InvokeAsync(() =>
            {
                // RunContinuationsAsynchronously keeps code awaiting this task from running inside
                // the player's event handler.
                var tcs = new TaskCompletionSource<TimeSpan?>(TaskCreationOptions.RunContinuationsAsynchronously);
                var player = new System.Windows.Media.MediaPlayer();

                // Each handler detaches both events and closes the player before it completes the
                // task. Each step is guarded so one failure doesn't block the others.
                void Cleanup()
                {
                    try { player.MediaOpened -= OnOpened; } catch { }
                    try { player.MediaFailed -= OnFailed; } catch { }
                    try { player.Close(); } catch { }
                }

                void OnOpened(object? sender, EventArgs args)
                {
                    try
                    {
                        // A duration that has no TimeSpan, such as an automatic or unknown length,
                        // is reported as null.
                        var duration = player.NaturalDuration.HasTimeSpan
                            ? player.NaturalDuration.TimeSpan
                            : (TimeSpan?)null;
                        Cleanup();
                        tcs.TrySetResult(duration);
                    }
                    catch (Exception ex)
                    {
                        Cleanup();
                        tcs.TrySetException(ex);
                    }
                }

                void OnFailed(object? sender, ExceptionEventArgs args)
                {
                    Cleanup();
                    tcs.TrySetResult(null);
                }

                player.MediaOpened += OnOpened;
                player.MediaFailed += OnFailed;
                player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
                return tcs.Task;
            });

            // The probe races a five-second delay. On a timeout null is returned, and any
            // exception set by OnOpened surfaces on this await, where the catch below turns it
            // into null.
            var completed = await Task.WhenAny(metadataTask, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
            return completed == metadataTask ? await metadataTask.ConfigureAwait(false) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Maps each known event type to its settings. An unlisted type gives null, and the chosen
    /// property may itself be null.
    /// </summary>
    private AlertEventSettings? GetAlertEventSettings(AlertsSettings settings, TwitchAlertEventType eventType)
    {
        return eventType switch
        {
            TwitchAlertEventType.Follow => settings.Follow,
            TwitchAlertEventType.Subscribe => settings.Subscribe,
            TwitchAlertEventType.GiftSub => settings.GiftSub,
            TwitchAlertEventType.Cheer => settings.Cheer,
            TwitchAlertEventType.Raid => settings.Raid,
            _ => null
        };
    }

    /// <summary>
    /// Creates a separate test source so the real alert source is never touched. Throws
    /// InvalidOperationException for a blank source name, an unresolved scene, or OBS refusing the
    /// source. The refresh call is not guarded, so its errors propagate.
    /// </summary>
    private async Task ShowAlertsPlacementTestAsync(AlertsSettings settings)
    {
        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
            throw new InvalidOperationException("Missing browser source name.");

        var sceneName = await ResolveAlertSceneNameAsync(settings).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sceneName))
            throw new InvalidOperationException("Missing OBS scene name.");

        var (width, height) = await ResolveAlertDimensionsAsync(settings).ConfigureAwait(false);
        // This suffix must match the one in CaptureAlertsPlacementAsync exactly, or the capture
        // finds no source.
        var testSourceName = sourceName + " (DalbeRio Placement Test)";
        var testPath = EnsureAlertsPlacementTestFile();

        var asset = new BrowserSourceAsset
        {
            SceneName = sceneName,
            SourceName = testSourceName,
            PathOrUrl = testPath,
            UseLocalFile = true,
            Width = width,
            Height = height,
            Enabled = true,
            EnableAudio = false
        };

        if (!await _obsConnectionService.ShowBrowserSourceAsync(asset, _obsSettings).ConfigureAwait(false))
            throw new InvalidOperationException("Unable to create the placement test browser source in OBS.");

        await _obsConnectionService.RefreshBrowserSourceAsync(asset.SourceName, _obsSettings).ConfigureAwait(false);
        try
        {
            await _obsConnectionService.UpdateBrowserSourceDimensionsAsync(asset.SourceName, width, height, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        // Any saved transform is applied even when UseSavedPlacement is off, so the test starts
        // from the last captured position.
        if (settings.SavedPlacement != null)
        {
            try
            {
                await _obsConnectionService.SetSceneItemTransformAsync(sceneName, testSourceName, CloneObsTransform(settings.SavedPlacement), _obsSettings).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the transform and z-order index of the test source, then removes that source. Removal
    /// errors are ignored, and removal happens even when no transform was read. Returns null for a
    /// blank source name, an unresolved scene or a missing transform. The index alone may be null.
    /// </summary>
    private async Task<(ObsSceneItemTransform Placement, int? SceneItemIndex)?> CaptureAlertsPlacementAsync(AlertsSettings settings)
    {
        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
            return null;

        var sceneName = await ResolveAlertSceneNameAsync(settings).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(sceneName))
            return null;

        var testSourceName = sourceName + " (DalbeRio Placement Test)";
        var placement = await _obsConnectionService.GetSceneItemTransformAsync(sceneName, testSourceName, _obsSettings).ConfigureAwait(false);
        var sceneItemIndex = await _obsConnectionService.GetSceneItemIndexAsync(sceneName, testSourceName, _obsSettings).ConfigureAwait(false);

        try
        {
            await _obsConnectionService.RemoveInputWithRetriesAsync(testSourceName, _obsSettings).ConfigureAwait(false);
        }
        catch
        {
        }

        return placement == null ? null : (placement, sceneItemIndex);
    }

    /// <summary>
    /// Rewrites the same static page on every call and returns its path for the test source.
    /// </summary>
    private string EnsureAlertsPlacementTestFile()
    {
        AppStoragePaths.EnsureParentDirectory(_streamAlertPlacementTestPath);
        var html = @"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <style>
    html, body { height: 100%; margin: 0; background: rgba(0,0,0,0); overflow: hidden; }
    body { display: flex; align-items: center; justify-content: center; font-family: Segoe UI, Arial, sans-serif; color: white; }
    .frame {
      width: calc(100% - 40px);
      height: calc(100% - 40px);
      border-radius: 28px;
      border: 4px dashed rgba(255,255,255,0.9);
      background: linear-gradient(135deg, rgba(15,23,42,0.78), rgba(185,28,28,0.72));
      box-shadow: 0 24px 70px rgba(0,0,0,0.45);
      display: flex;
      align-items: center;
      justify-content: center;
      text-align: center;
      padding: 32px;
      box-sizing: border-box;
    }
    .inner { max-width: 80%; }
    .eyebrow { font-size: 18px; letter-spacing: 0.18em; text-transform: uppercase; opacity: 0.82; }
    .title { margin-top: 12px; font-size: 56px; font-weight: 800; line-height: 1; }
    .sub { margin-top: 12px; font-size: 22px; opacity: 0.9; }
  </style>
</head>
<body>
  <div class=""frame"">
    <div class=""inner"">
      <div class=""eyebrow"">DalbeRio Alerts</div>
      <div class=""title"">Placement Test</div>
      <div class=""sub"">Resize and position this source in OBS, then click Save Placement in DalbeRio.</div>
    </div>
  </div>
</body>
</html>";

        File.WriteAllText(_streamAlertPlacementTestPath, html);
        return _streamAlertPlacementTestPath;
    }

    /// <summary>
    /// The chat client raises these events off the UI thread, so participant updates are marshalled
    /// with a blocking Invoke.
    /// </summary>
    private void ChatClient_UserJoined(object? sender, string username)
    {
        Dispatcher.Invoke(() => TrackParticipant(username));
    }

    private void ChatClient_UserLeft(object? sender, string username)
    {
        Dispatcher.Invoke(() => RemoveParticipant(username));
    }

    private void ChatClient_UserListReceived(object? sender, IReadOnlyList<string> names)
    {
        // Null or empty name lists are ignored without touching the dispatcher.
        if (names == null || names.Count == 0)
            return;

        Dispatcher.Invoke(() => TrackParticipants(names));
    }
    /// <summary>
    /// The redeem is logged and echoed to chat with its name and cost before any check, so redeems
    /// without an action still appear. Then come the user restriction (which may refund), the
    /// per-stream limit, and execution. Errors during execution are logged and reported, not
    /// rethrown. Errors from the detail lookup or the restriction check are not caught here.
    /// </summary>
    private async Task HandleChannelRewardRedeemedAsync(ChannelRewardRedeemedEventArgs e)
    {
        LogRedeem($"Redeem received: {e.RewardId} from {e.UserDisplayName} input '{e.Message}'");
        var action = _rewardActions.FirstOrDefault(r => string.Equals(r.RewardId, e.RewardId, StringComparison.OrdinalIgnoreCase));
        var (rewardName, rewardCost) = await GetRedeemDetailsAsync(e.RewardId, action).ConfigureAwait(false);
        AddRedeemChatMessage(e.UserDisplayName, rewardName, rewardCost);

        if (action == null)
        {
            LogRedeem("No action configured for this reward.");
            return;
        }

        if (!await EnsureRedeemAllowedAsync(action, e))
            return;

        // A null or non-positive limit means unlimited. Example: a limit of 3 with
        // RedemptionsThisStream at 3 is rejected without a refund.
        if (action.MaxRedemptionsPerStream is int max && max > 0 && action.RedemptionsThisStream >= max)
        {
            NotifyRedeemMessage($"Redeem '{action.RewardTitle}' has reached its limit for this stream.");
            return;
        }

        try
        {
            await ExecuteRedeemActionAsync(action, e);
            LogRedeem($"Executed action {action.ActionType} for reward {action.RewardTitle}");
        }
        catch (Exception ex)
        {
            LogRedeem($"Redeem failed: {ex.Message}");
            NotifyRedeemMessage($"Channel redeem '{action.RewardTitle}' failed: {ex.Message}");
        }
    }
    /// <summary>
    /// Dispatches on ActionType. A missing trigger, name or target returns early and skips
    /// HandleRewardAutomationAsync. Sound and video failures only log and notify, then fall through
    /// to the automation. An action type with no case here still reaches the automation.
    /// </summary>
    private async Task ExecuteRedeemActionAsync(ChannelRewardAction action, ChannelRewardRedeemedEventArgs redeem)
    {
        switch (action.ActionType)
        {
            case RedeemActionType.Command:
                if (string.IsNullOrWhiteSpace(action.CommandTrigger))
                {
                    LogRedeem("Command trigger missing.");
                    return;
                }

                {
                    // Only enabled commands can be triggered, matched case-insensitively on the
                    // trigger text.
                    var command = _commands.FirstOrDefault(c => c.IsEnabled && string.Equals(c.Trigger, action.CommandTrigger, StringComparison.OrdinalIgnoreCase));
                    if (command == null)
                    {
                        LogRedeem($"Command '{action.CommandTrigger}' not found.");
                        NotifyRedeemMessage($"Redeem '{action.RewardTitle}' is mapped to '{action.CommandTrigger}' but that command no longer exists.");
                        return;
                    }

                    await SendCommandResponseAsync(command, redeem.UserDisplayName, redeem.Message, redeem.Message);
                }
                break;
            case RedeemActionType.ObsAction:
                if (string.IsNullOrWhiteSpace(action.ObsActionName))
                {
                    LogRedeem("OBS action name missing.");
                    return;
                }

                {
                    var actionItem = _obsActions.FirstOrDefault(a => string.Equals(a.Name, action.ObsActionName, StringComparison.OrdinalIgnoreCase));
                    if (actionItem == null)
                    {
                        LogRedeem($"OBS action '{action.ObsActionName}' not found.");
                        NotifyRedeemMessage($"Redeem '{action.RewardTitle}' is mapped to OBS action '{action.ObsActionName}' but it no longer exists.");
                        return;
                    }

                    await ExecuteObsActionAsync(actionItem);
                }
                break;
            case RedeemActionType.Sound:
                var (soundSucceeded, soundFailure) = await TryPlaySoundAssetAsync(action.SoundId, false);
                if (soundSucceeded)
                {
                    LogRedeem($"Played sound for reward {action.RewardTitle}");
                }
                else
                {
                    var reason = soundFailure ?? "Sound playback failed.";
                    LogRedeem(reason);
                    NotifyRedeemMessage($"Redeem '{action.RewardTitle}' could not play a sound: {reason}");
                }
                break;
            case RedeemActionType.Video:
                // The login falls back to the display name when it is blank. The video waits for
                // that viewer's running walk-on sound so the two don't overlap.
                var login = NormalizeParticipantName(string.IsNullOrWhiteSpace(redeem.UserLogin) ? redeem.UserDisplayName : redeem.UserLogin);
                await WaitForActiveFirstTimeWalkOnAsync(login, action.RewardTitle).ConfigureAwait(false);
                if (await TryPlayVideoByIdAsync(action.VideoId, false))
                {
                    LogRedeem($"Played video for reward {action.RewardTitle}");
                }
                else
                {
                    var reason = "Video playback failed.";
                    LogRedeem(reason);
                    NotifyRedeemMessage($"Redeem '{action.RewardTitle}' could not play a video: {reason}");
                }
                break;
        }

        await HandleRewardAutomationAsync(action);
    }

    private async Task<bool> EnsureRedeemAllowedAsync(ChannelRewardAction action, ChannelRewardRedeemedEventArgs redeem)
    {
        if (!action.RestrictToUser || string.IsNullOrWhiteSpace(action.RestrictedUserLogin))
            return true;

        var restricted = NormalizeParticipantName(action.RestrictedUserLogin).TrimStart('@');
        var current = NormalizeParticipantName(string.IsNullOrWhiteSpace(redeem.UserLogin) ? redeem.UserDisplayName : redeem.UserLogin).TrimStart('@');

        if (string.Equals(restricted, current, StringComparison.OrdinalIgnoreCase))
            return true;

        await RefundRedemptionAsync(action, redeem);
        LogRedeem($"Redeem '{action.RewardTitle}' refunded for {redeem.UserDisplayName} (restricted to {action.RestrictedUserLogin}).");
        return false;
    }
    private void TrackFirstTimeWalkOnSound(string login, Task soundTask)
    {
        // Only the shared Task.CompletedTask instance is skipped, by reference; other finished
        // tasks are still stored.
        if (string.IsNullOrWhiteSpace(login) || soundTask == Task.CompletedTask)
            return;

        // A newer sound for the same login replaces the stored one. The cleanup runs unawaited,
        // without blocking the caller.
        _activeFirstTimeWalkOnTasks[login] = soundTask;
        _ = ClearTrackedFirstTimeWalkOnAsync(login, soundTask);
    }

    /// <summary>
    /// Waits for the sound and ignores its faults. The entry is removed only while it still holds
    /// this same task, so an older sound finishing never removes a newer one stored for that login.
    /// </summary>
    private async Task ClearTrackedFirstTimeWalkOnAsync(string login, Task soundTask)
    {
        try
        {
            await soundTask.ConfigureAwait(false);
        }
        catch
        {
        }
        finally
        {
            if (_activeFirstTimeWalkOnTasks.TryGetValue(login, out var current) && ReferenceEquals(current, soundTask))
                _activeFirstTimeWalkOnTasks.TryRemove(login, out _);
        }
    }

    /// <summary>
    /// Does nothing when no sound is tracked for the login. Otherwise it waits, with no time limit,
    /// for the stored sound and ignores any error it ends with.
    /// </summary>
    private async Task WaitForActiveFirstTimeWalkOnAsync(string login, string rewardTitle)
    {
        if (string.IsNullOrWhiteSpace(login) || !_activeFirstTimeWalkOnTasks.TryGetValue(login, out var soundTask))
            return;

        LogRedeem($"Waiting for walk-on to finish before video redeem '{rewardTitle}' for {login}.");

        try
        {
            await soundTask.ConfigureAwait(false);
        }
        catch
        {
        }
    }
}
