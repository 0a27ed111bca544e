/*
 * Places temporary test sources in OBS so the user can move and resize where smart shoutouts,
 * videos and pick-a-card overlays will appear, then reads their transform back as a saved
 * placement and deletes them. Each Show method resolves the scene, creates a test source named
 * after the configured source plus a suffix, records and clears its lock in a per-feature
 * dictionary keyed "scene::source", and reapplies any saved transform. The matching Capture method
 * must run afterwards with the same settings so it resolves the same scene and test name; it
 * restores the lock, removes the source and sizes the result through GetEffectivePlacementSize.
 * Smart shoutout overlays are also hidden and deleted after a delay or on request, under a
 * semaphore and a generation check. Chat messages reach the pick-a-card game only while it waits
 * for a guess from its player.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using TwitchBotApp.Services;

namespace TwitchBotApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// The scene, source name and size a smart shoutout (or its placement test) is shown with.
    /// </summary>
    private async Task<(string SceneName, string SourceName, int Width, int Height)> ResolveSmartShoutoutTargetAsync(SmartShoutoutSettings settings)
    {
        // Null is treated like an empty name, and surrounding whitespace is trimmed so a name
        // typed with stray spaces still matches the OBS source.
        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            // This and the scene check below propagate to the caller, unlike the best-effort OBS
            // calls later in the show path.
            throw new InvalidOperationException("Missing browser source name.");
        }

        var sceneName = (settings.SceneName ?? string.Empty).Trim();
        // When OBS returns a blank program scene, the configured SceneName stays in use as the
        // fallback.
        if (settings.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            throw new InvalidOperationException("Missing OBS scene name.");
        }

        // A zero or negative configured size is replaced by the wheel defaults; e.g. Width 0 with
        // Height 720 gives DefaultWheelWidth by 720.
        var width = settings.Width <= 0 ? DefaultWheelWidth : settings.Width;
        var height = settings.Height <= 0 ? DefaultWheelHeight : settings.Height;
        // Canvas size overrides both dimensions at once, e.g. a 1920x1080 base canvas replaces a
        // configured 800x600; if OBS returns no video settings the values from above are kept.
        if (settings.UseCanvasSize)
        {
            var videoSettings = await _obsConnectionService
                .GetVideoSettingsAsync(_obsSettings)
                .ConfigureAwait(false);
            if (videoSettings is not null)
            {
                width = videoSettings.BaseWidth;
                height = videoSettings.BaseHeight;
            }
        }

        return (sceneName, sourceName, width, height);
    }

    /// <summary>
    /// Shows the smart shoutout test source: resolves the target, creates a browser source over the
    /// local test HTML, sizes it, unlocks it and reapplies any saved transform.
    /// </summary>
    private async Task ShowSmartShoutoutPlacementTestAsync(SmartShoutoutSettings settings)
    {
        if (settings is null)
        {
            // A null settings object is ignored silently, while missing names from
            // ResolveSmartShoutoutTargetAsync throw to the caller.
            return;
        }

        // ConfigureAwait(false) means everything after this point may run off the UI thread, so no
        // UI elements are touched below.
        var (sceneName, sourceName, width, height) = await ResolveSmartShoutoutTargetAsync(settings).ConfigureAwait(false);
        var htmlPath = EnsureSmartShoutoutPlacementTestFile();
        // The suffix keeps the test source separate from the real overlay source, so placing the
        // test never alters the live one; CaptureSmartShoutoutPlacementAsync rebuilds this same
        // name to find it.
        var testSourceName = sourceName + SmartShoutoutPlacementTestSuffix;
        var asset = new BrowserSourceAsset
        {
            SceneName = sceneName,
            SourceName = testSourceName,
            PathOrUrl = htmlPath,
            UseLocalFile = true,
            Width = width,
            Height = height,
            Enabled = true,
            EnableAudio = false
        };

        // A false result is the only OBS failure in this method that throws; the later steps
        // swallow their errors so a partial setup still leaves the source visible.
        var ok = await _obsConnectionService
            .ShowBrowserSourceAsync(asset, _obsSettings)
            .ConfigureAwait(false);
        if (!ok)
        {
            throw new InvalidOperationException("Unable to create the placement test browser source in OBS.");
        }

        // Refresh makes the browser source reload the HTML file; the dimension update then pushes
        // the resolved width and height in case the source already existed with another size.
        await _obsConnectionService.RefreshBrowserSourceAsync(asset.SourceName, _obsSettings).ConfigureAwait(false);
        try
        {
            await _obsConnectionService
                .UpdateBrowserSourceDimensionsAsync(testSourceName, width, height, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            // The lock state is read before unlocking and stored per "scene::source" key, e.g.
            // scene Main with test source X gives "Main::X"; only a true result counts as locked,
            // so null is stored as false.
            var wasLocked = await _obsConnectionService
                .GetSceneItemLockedAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
            var key = sceneName + "::" + testSourceName;
            _smartShoutoutPlacementWasLocked[key] = wasLocked == true;
            if (wasLocked == true)
            {
                // Unlocking lets the user drag and resize the test item in OBS; the capture method
                // reads the stored flag to lock it again.
                await _obsConnectionService
                    .SetSceneItemLockedAsync(sceneName, testSourceName, false, _obsSettings)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
        }

        // If we have a saved placement, restore it when the test source appears.
        if (settings.SavedPlacement is not null)
        {
            try
            {
                await _obsConnectionService
                    .SetSceneItemTransformAsync(sceneName, testSourceName, settings.SavedPlacement, _obsSettings)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads where the user put the smart shoutout test source, deletes that source and returns the
    /// placement; returns null when settings, names, scene or transform are missing.
    /// </summary>
    private async Task<SmartShoutoutPlacement?> CaptureSmartShoutoutPlacementAsync(SmartShoutoutSettings settings)
    {
        if (settings is null)
        {
            return null;
        }

        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        // Scene resolution repeats the show path so the same test item is found; if the program
        // scene changed since the test was shown, the lookup targets the new scene.
        var sceneName = (settings.SceneName ?? string.Empty).Trim();
        if (settings.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return null;
        }
        var testSourceName = sourceName + SmartShoutoutPlacementTestSuffix;
        var transform = await _obsConnectionService
            .GetSceneItemTransformAsync(sceneName, testSourceName, _obsSettings)
            .ConfigureAwait(false);
        if (transform is null)
        {
            return null;
        }
        // The stacking index is optional: a failure here leaves it null and the rest of the
        // capture still runs.
        int? sceneItemIndex = null;
        try
        {
            sceneItemIndex = await _obsConnectionService
                .GetSceneItemIndexAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        // Zero or negative scales become 1.0 before sizing, e.g. ScaleX -1 is treated as 1.0, so
        // the effective size is never negative.
        var scaleX = transform.ScaleX <= 0 ? 1.0 : transform.ScaleX;
        var scaleY = transform.ScaleY <= 0 ? 1.0 : transform.ScaleY;
        var sourceWidth = transform.SourceWidth;
        var sourceHeight = transform.SourceHeight;
        // When the transform reports no source size, the browser source's own width and height are
        // asked for; a null answer leaves 0, which gives an effective size of 0 unless bounds are
        // set.
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            var dimensions = await _obsConnectionService
                .GetBrowserSourceDimensionsAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
            sourceWidth = dimensions?.Width ?? 0;
            sourceHeight = dimensions?.Height ?? 0;
        }

        var (effectiveWidth, effectiveHeight) = GetEffectivePlacementSize(transform, sourceWidth, sourceHeight, scaleX, scaleY);

        try
        {
            var key = sceneName + "::" + testSourceName;
            // The lock is restored only when the show path recorded the item as locked; a missing
            // key (test shown in another session) leaves it alone.
            if (_smartShoutoutPlacementWasLocked.TryGetValue(key, out var wasLocked) && wasLocked)
            {
                try
                {
                    await _obsConnectionService
                        .SetSceneItemLockedAsync(sceneName, testSourceName, true, _obsSettings)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // The relock and the removal share one outer try, so a removal failure is swallowed
            // and the placement is still returned.
            await _obsConnectionService
                .RemoveInputAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        // Clean up audio placement test inputs created by this temporary test source.
        try
        {
            await CleanupVideoAudioInputsAsync(testSourceName).ConfigureAwait(false);
        }
        catch
        {
        }

        // The transform is returned as OBS reported it, without the scale normalisation the video
        // and pick-a-card captures apply; the effective size is carried separately.
        return new SmartShoutoutPlacement
        {
            SourceWidth = effectiveWidth,
            SourceHeight = effectiveHeight,
            SceneItemIndex = sceneItemIndex,
            Transform = transform
        };
    }

    /// <summary>
    /// Writes the smart shoutout test page into the app data folder when needed and returns its
    /// path for use as a local browser source file.
    /// </summary>
    private static string EnsureSmartShoutoutPlacementTestFile()
    {
        var path = AppStoragePaths.GetDataFile("smartshoutout-placement-test.html");
        AppStoragePaths.EnsureParentDirectory(path);
        try
        {
            // A file of 50 bytes or more is kept as it is, so an existing file is not replaced by
            // newer embedded HTML; a missing or shorter file is rewritten.
            if (!File.Exists(path) || new FileInfo(path).Length < 50)
            {
                File.WriteAllText(
                    path,
                    """
                    <!doctype html>
                    <html>
                    <head>
                      <meta charset="utf-8" />
                      <meta name="viewport" content="width=device-width, initial-scale=1" />
                      <style>
                        html, body { height: 100%; margin: 0; background: rgba(0,0,0,0); }
                        .box {
                          width: 100%;
                          height: 100%;
                          box-sizing: border-box;
                          border: 6px dashed rgba(24,195,248,0.95);
                          background: rgba(0, 0, 0, 0.45);
                          display: flex;
                          align-items: center;
                          justify-content: center;
                          font-family: Arial, Helvetica, sans-serif;
                          color: white;
                          text-align: center;
                          padding: 18px;
                        }
                        .title { font-size: 34px; font-weight: 700; line-height: 1.1; }
                        .sub { font-size: 18px; opacity: 0.9; margin-top: 10px; }
                      </style>
                    </head>
                    <body>
                      <div class="box">
                        <div>
                          <div class="title">Smart Shoutout Placement Test</div>
                          <div class="sub">Resize and position this source in OBS, then click “Save Placement” in DalbeRio.</div>
                        </div>
                      </div>
                    </body>
                    </html>
                    """);
            }
        }
        catch
        {
        }

        // Write errors are swallowed, so the path is returned whether or not the file now exists.
        return path;
    }

    /// <summary>
    /// Shows the video test as a media source playing the selected video file, muted, unlocked and
    /// moved to any saved transform and stacking index.
    /// </summary>
    private async Task ShowVideoPlacementTestAsync(VideoSettings settings, VideoAsset video)
    {
        if (settings is null || video is null)
        {
            return;
        }

        // The file must exist locally before anything is sent to OBS; otherwise the caller gets an
        // exception and no test source is created.
        var path = _videoStorageService.GetVideoPath(video);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new InvalidOperationException("The selected video file is missing.");
        }

        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            throw new InvalidOperationException("Missing media source name.");
        }

        var sceneName = (settings.SceneName ?? string.Empty).Trim();
        if (settings.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            throw new InvalidOperationException("Missing OBS scene name.");
        }

        var testSourceName = sourceName + VideoPlacementTestSuffix;
        // Unlike the browser tests, no HTML file is used: the real video is played under the test
        // name so the user sizes the actual media.
        var ok = await _obsConnectionService
            .PlayMediaSourceAsync(sceneName, testSourceName, path, _obsSettings, true, true)
            .ConfigureAwait(false);
        if (!ok)
        {
            throw new InvalidOperationException("Unable to create the placement test source in OBS.");
        }

        // Muting right after creation keeps the test clip silent; unlike the calls below, a
        // failure here is not caught and reaches the caller.
        await _obsConnectionService
            .SetInputMutedAsync(testSourceName, true, _obsSettings)
            .ConfigureAwait(false);

        try
        {
            var wasLocked = await _obsConnectionService
                .GetSceneItemLockedAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
            var key = sceneName + "::" + testSourceName;
            _videoPlacementWasLocked[key] = wasLocked == true;
            if (wasLocked == true)
            {
                await _obsConnectionService
                    .SetSceneItemLockedAsync(sceneName, testSourceName, false, _obsSettings)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
        }

        // Apply saved placement if available.
        var placementTransform = video.UseSavedPlacement ? video.SavedPlacement : null;
        placementTransform ??= settings.SavedPlacement;
        if (placementTransform is not null)
        {
            try
            {
                await _obsConnectionService
                    .SetSceneItemTransformAsync(sceneName, testSourceName, placementTransform, _obsSettings)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // The index has no such fallback: with UseSavedPlacement set, only the video's own index
        // is used, even when it is null and the settings have one.
        var desiredIndex = video.UseSavedPlacement ? video.SavedSceneItemIndex : settings.SavedSceneItemIndex;
        if (desiredIndex.HasValue)
        {
            var index = desiredIndex.Value;
            try
            {
                await _obsConnectionService
                    .SetSceneItemIndexAsync(sceneName, testSourceName, index, _obsSettings)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the video test item's transform by scene item ID, normalises it to scale 1 with
    /// bounds, deletes the test source and returns the placement; null when any lookup is missing.
    /// </summary>
    private async Task<VideoPlacement?> CaptureVideoPlacementAsync(VideoSettings settings)
    {
        if (settings is null)
        {
            return null;
        }

        var sourceName = (settings.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        var sceneName = (settings.SceneName ?? string.Empty).Trim();
        if (settings.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return null;
        }

        var testSourceName = sourceName + VideoPlacementTestSuffix;
        // The item ID is looked up first and the transform is read by that ID; the ID is also
        // returned with the placement.
        var sceneItemId = await _obsConnectionService
            .GetSceneItemIdAsync(sceneName, testSourceName, _obsSettings)
            .ConfigureAwait(false);
        if (!sceneItemId.HasValue)
        {
            return null;
        }

        var transform = await _obsConnectionService
            .GetSceneItemTransformAsync(sceneName, sceneItemId.Value, _obsSettings)
            .ConfigureAwait(false);
        if (transform is null)
        {
            return null;
        }
        int? sceneItemIndex = null;
        try
        {
            sceneItemIndex = await _obsConnectionService
                .GetSceneItemIndexAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        var scaleX = transform.ScaleX <= 0 ? 1.0 : transform.ScaleX;
        var scaleY = transform.ScaleY <= 0 ? 1.0 : transform.ScaleY;
        var sourceWidth = transform.SourceWidth;
        var sourceHeight = transform.SourceHeight;
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            var dimensions = await _obsConnectionService
                .GetBrowserSourceDimensionsAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
            sourceWidth = dimensions?.Width ?? 0;
            sourceHeight = dimensions?.Height ?? 0;
        }

        // Example: a 1280x720 media item at scale 0.75 with no bounds gives 960x540, which becomes
        // the bounds below.
        var (effectiveWidth, effectiveHeight) = GetEffectivePlacementSize(transform, sourceWidth, sourceHeight, scaleX, scaleY);

        // Logged before normalisation, so the diagnostics show the raw scale and transform as OBS
        // reported them.
        TwitchDiagnosticsLog.Write(
            $"Video placement capture: scene='{sceneName}', source='{testSourceName}', " +
            $"base=({sourceWidth},{sourceHeight}), scale=({scaleX:0.###},{scaleY:0.###}), " +
            $"effective=({effectiveWidth},{effectiveHeight}), transform={FormatObsTransform(transform)}");

        // Normalize placement so scale is 1 and the effective size is captured in bounds.
        if (effectiveWidth > 0 && effectiveHeight > 0)
        {
            // After this, restoring the transform reproduces the on-screen size from the bounds
            // even if a later video has another native resolution; with a zero effective size the
            // transform is returned unchanged.
            transform.ScaleX = 1.0;
            transform.ScaleY = 1.0;
            transform.BoundsType = "OBS_BOUNDS_SCALE_INNER";
            transform.BoundsWidth = effectiveWidth;
            transform.BoundsHeight = effectiveHeight;
            // A bounds alignment of 0 is replaced by the item's own alignment so the scaled
            // content stays anchored where the user placed it.
            if (transform.BoundsAlignment == 0)
            {
                transform.BoundsAlignment = transform.Alignment;
            }
        }

        try
        {
            var key = sceneName + "::" + testSourceName;
            if (_videoPlacementWasLocked.TryGetValue(key, out var wasLocked) && wasLocked)
            {
                try
                {
                    await _obsConnectionService
                        .SetSceneItemLockedAsync(sceneName, testSourceName, true, _obsSettings)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            // This removal call differs from the one in the browser-based captures; errors are
            // swallowed like the relock above.
            await _obsConnectionService
                .RemoveInputEverywhereThenRemoveAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        // Clean up audio placement test inputs created by this temporary video source.
        try
        {
            await CleanupVideoAudioInputsAsync(testSourceName).ConfigureAwait(false);
        }
        catch
        {
        }

        return new VideoPlacement
        {
            SourceWidth = effectiveWidth,
            SourceHeight = effectiveHeight,
            SceneItemId = sceneItemId,
            SceneItemIndex = sceneItemIndex,
            Transform = transform
        };
    }

    /// <summary>
    /// Writes the video test page into the app data folder under the same 50-byte rule as the smart
    /// shoutout page and returns its path even if the write failed.
    /// </summary>
    private static string EnsureVideoPlacementTestFile()
    {
        var path = AppStoragePaths.GetDataFile("video-placement-test.html");
        AppStoragePaths.EnsureParentDirectory(path);
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length < 50)
            {
                File.WriteAllText(
                    path,
                    """
                    <!doctype html>
                    <html>
                    <head>
                      <meta charset="utf-8" />
                      <meta name="viewport" content="width=device-width, initial-scale=1" />
                      <title>DalbeRio Video Placement Test</title>
                      <style>
                        html, body {
                          margin: 0;
                          padding: 0;
                          width: 100%;
                          height: 100%;
                          background: rgba(12, 14, 18, 0.9);
                          color: #f8f8f8;
                          font-family: "Segoe UI", system-ui, sans-serif;
                        }
                        .frame {
                          position: absolute;
                          inset: 20px;
                          border: 2px dashed rgba(255, 255, 255, 0.4);
                          display: flex;
                          align-items: center;
                          justify-content: center;
                          text-align: center;
                          padding: 16px;
                        }
                        .title {
                          font-size: 26px;
                          font-weight: 700;
                          margin-bottom: 8px;
                        }
                        .sub {
                          font-size: 14px;
                          opacity: 0.85;
                        }
                      </style>
                    </head>
                    <body>
                      <div class="frame">
                        <div>
                          <div class="title">Video Placement Test</div>
                          <div class="sub">Resize and position this source in OBS, then click “Save Placement” in DalbeRio.</div>
                        </div>
                      </div>
                    </body>
                    </html>
                    """);
            }
        }
        catch
        {
        }

        return path;
    }

    /// <summary>
    /// Shows the pick-a-card test browser source from a snapshot: resolves scene and size, creates
    /// and sizes the source, unlocks it, then reapplies the saved transform and stacking index.
    /// </summary>
    private async Task ShowPickACardPlacementTestAsync(PickACardPlacementSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return;
        }

        var sourceName = (snapshot.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            throw new InvalidOperationException("Missing browser source name.");
        }

        var sceneName = (snapshot.SceneName ?? string.Empty).Trim();
        if (snapshot.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            throw new InvalidOperationException("Missing OBS scene name.");
        }

        // Pick-a-card uses the wheel default size for non-positive values and has no canvas-size
        // option, unlike the smart shoutout target.
        var width = snapshot.Width <= 0 ? DefaultWheelWidth : snapshot.Width;
        var height = snapshot.Height <= 0 ? DefaultWheelHeight : snapshot.Height;

        // The HTML path comes from an instance field, which is why this helper is not static like
        // the other two.
        var htmlPath = EnsurePickACardPlacementTestFile();
        var testSourceName = sourceName + PickACardPlacementTestSuffix;
        var asset = new BrowserSourceAsset
        {
            SceneName = sceneName,
            SourceName = testSourceName,
            PathOrUrl = htmlPath,
            UseLocalFile = true,
            Width = width,
            Height = height,
            Enabled = true,
            EnableAudio = false
        };

        var ok = await _obsConnectionService
            .ShowBrowserSourceAsync(asset, _obsSettings)
            .ConfigureAwait(false);
        if (!ok)
        {
            throw new InvalidOperationException("Unable to create the placement test browser source in OBS.");
        }

        await _obsConnectionService.RefreshBrowserSourceAsync(asset.SourceName, _obsSettings).ConfigureAwait(false);
        try
        {
            await _obsConnectionService
                .UpdateBrowserSourceDimensionsAsync(testSourceName, width, height, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            var wasLocked = await _obsConnectionService
                .GetSceneItemLockedAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
            var key = sceneName + "::" + testSourceName;
            // Stored in the pick-a-card lock dictionary so the three features never mix up lock
            // flags even when scene and source names coincide.
            _pickACardPlacementWasLocked[key] = wasLocked == true;
            if (wasLocked == true)
            {
                await _obsConnectionService
                    .SetSceneItemLockedAsync(sceneName, testSourceName, false, _obsSettings)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
        }

        if (snapshot.SavedPlacement is not null)
        {
            try
            {
                await _obsConnectionService
                    .SetSceneItemTransformAsync(sceneName, testSourceName, snapshot.SavedPlacement, _obsSettings)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }

        // The index is applied after the transform, so both the position and the stacking order
        // from the last capture are restored.
        if (snapshot.SavedSceneItemIndex.HasValue)
        {
            var index = snapshot.SavedSceneItemIndex.Value;
            try
            {
                await _obsConnectionService
                    .SetSceneItemIndexAsync(sceneName, testSourceName, index, _obsSettings)
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reads the pick-a-card test item's transform, normalises it to scale 1 with bounds like the
    /// video capture, deletes the test source and returns the placement; null when any lookup is
    /// missing.
    /// </summary>
    private async Task<PickACardPlacement?> CapturePickACardPlacementAsync(PickACardPlacementSnapshot snapshot)
    {
        if (snapshot is null)
        {
            return null;
        }

        var sourceName = (snapshot.SourceName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(sourceName))
        {
            return null;
        }

        var sceneName = (snapshot.SceneName ?? string.Empty).Trim();
        if (snapshot.UseCurrentScene)
        {
            var currentScene = await _obsConnectionService
                .GetCurrentProgramSceneNameAsync(_obsSettings)
                .ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(currentScene))
            {
                sceneName = currentScene.Trim();
            }
        }

        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return null;
        }
        var testSourceName = sourceName + PickACardPlacementTestSuffix;
        var transform = await _obsConnectionService
            .GetSceneItemTransformAsync(sceneName, testSourceName, _obsSettings)
            .ConfigureAwait(false);
        if (transform is null)
        {
            return null;
        }
        int? sceneItemIndex = null;
        try
        {
            sceneItemIndex = await _obsConnectionService
                .GetSceneItemIndexAsync(sceneName, testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        var scaleX = transform.ScaleX <= 0 ? 1.0 : transform.ScaleX;
        var scaleY = transform.ScaleY <= 0 ? 1.0 : transform.ScaleY;
        var sourceWidth = transform.SourceWidth;
        var sourceHeight = transform.SourceHeight;
        // Same fallback as the other captures: browser source dimensions fill in a missing source
        // size, and 0 is used when none are returned.
        if (sourceWidth <= 0 || sourceHeight <= 0)
        {
            var dimensions = await _obsConnectionService
                .GetBrowserSourceDimensionsAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
            sourceWidth = dimensions?.Width ?? 0;
            sourceHeight = dimensions?.Height ?? 0;
        }

        var (effectiveWidth, effectiveHeight) = GetEffectivePlacementSize(transform, sourceWidth, sourceHeight, scaleX, scaleY);

        // Example: bounds of 640x360 with type OBS_BOUNDS_SCALE_INNER give an effective size of
        // 640x360, so scale is reset to 1 and the bounds stay 640x360.
        if (effectiveWidth > 0 && effectiveHeight > 0)
        {
            transform.ScaleX = 1.0;
            transform.ScaleY = 1.0;
            transform.BoundsType = "OBS_BOUNDS_SCALE_INNER";
            transform.BoundsWidth = effectiveWidth;
            transform.BoundsHeight = effectiveHeight;
            if (transform.BoundsAlignment == 0)
            {
                transform.BoundsAlignment = transform.Alignment;
            }
        }

        try
        {
            var key = sceneName + "::" + testSourceName;
            // The key must match the one written by ShowPickACardPlacementTestAsync, so both
            // resolve the same scene and test name.
            if (_pickACardPlacementWasLocked.TryGetValue(key, out var wasLocked) && wasLocked)
            {
                try
                {
                    await _obsConnectionService
                        .SetSceneItemLockedAsync(sceneName, testSourceName, true, _obsSettings)
                        .ConfigureAwait(false);
                }
                catch
                {
                }
            }

            await _obsConnectionService
                .RemoveInputAsync(testSourceName, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        return new PickACardPlacement
        {
            SourceWidth = effectiveWidth,
            SourceHeight = effectiveHeight,
            SceneItemIndex = sceneItemIndex,
            Transform = transform
        };
    }

    /// <summary>
    /// Bounds are used only when a bounds type other than none is set and both bounds dimensions
    /// are positive; otherwise size is computed from source size times scale. Example without
    /// bounds: a 1920x1080 source at scale 0.5 gives an effective size of 960x540. With bounds of
    /// 800x450, those bounds are the size instead.
    /// </summary>
    private static (int Width, int Height) GetEffectivePlacementSize(
        Models.ObsSceneItemTransform transform,
        int sourceWidth,
        int sourceHeight,
        double scaleX,
        double scaleY)
    {
        // Bounds are rounded to whole pixels; a bounds width of 0.4 rounds to 0 and therefore
        // counts as unset.
        var boundsWidth = transform.BoundsWidth > 0 ? (int)Math.Round(transform.BoundsWidth) : 0;
        var boundsHeight = transform.BoundsHeight > 0 ? (int)Math.Round(transform.BoundsHeight) : 0;
        // The comparison is ordinal and case-sensitive, and a null BoundsType is not equal to the
        // none value, so it counts as set when both bounds are positive.
        var boundsUsed = !string.Equals(
                              transform.BoundsType,
                              "OBS_BOUNDS_NONE",
                              StringComparison.Ordinal) &&
                         boundsWidth > 0 &&
                         boundsHeight > 0;

        // Without usable bounds, a source size of 0 yields 0 rather than a scaled value; e.g. 1000
        // at scale 0.333 rounds to 333.
        var effectiveWidth = boundsUsed
            ? boundsWidth
            : sourceWidth > 0
                ? (int)Math.Round(sourceWidth * scaleX)
                : 0;
        var effectiveHeight = boundsUsed
            ? boundsHeight
            : sourceHeight > 0
                ? (int)Math.Round(sourceHeight * scaleY)
                : 0;
        return (effectiveWidth, effectiveHeight);
    }

    /// <summary>
    /// Writes the pick-a-card test page to the path held in the field when it is missing or under
    /// 50 bytes, swallowing write errors, and returns that path.
    /// </summary>
    private string EnsurePickACardPlacementTestFile()
    {
        AppStoragePaths.EnsureParentDirectory(_pickACardPlacementTestHtmlPath);
        try
        {
            if (!File.Exists(_pickACardPlacementTestHtmlPath) ||
                new FileInfo(_pickACardPlacementTestHtmlPath).Length < 50)
            {
                File.WriteAllText(
                    _pickACardPlacementTestHtmlPath,
                    """
                    <!doctype html>
                    <html>
                    <head>
                      <meta charset="utf-8" />
                      <meta name="viewport" content="width=device-width, initial-scale=1" />
                      <style>
                        html, body { height: 100%; margin: 0; background: rgba(0,0,0,0); }
                        .box {
                          width: 100%;
                          height: 100%;
                          box-sizing: border-box;
                          border: 6px dashed rgba(34,197,94,0.95);
                          background: rgba(0, 0, 0, 0.45);
                          display: flex;
                          align-items: center;
                          justify-content: center;
                          font-family: Arial, Helvetica, sans-serif;
                          color: white;
                          text-align: center;
                          padding: 18px;
                        }
                        .title { font-size: 34px; font-weight: 700; line-height: 1.1; }
                        .sub { font-size: 18px; opacity: 0.9; margin-top: 10px; }
                      </style>
                    </head>
                    <body>
                      <div class="box">
                        <div>
                          <div class="title">Pick a Card Placement Test</div>
                          <div class="sub">Resize and position this source in OBS, then click “Save Placement” in DalbeRio.</div>
                        </div>
                      </div>
                    </body>
                    </html>
                    """);
            }
        }
        catch
        {
        }

        return _pickACardPlacementTestHtmlPath;
    }

    /// <summary>
    /// Cancels any pending delayed smart shoutout cleanup; the field is cleared before Cancel so no
    /// later call cancels the same source twice.
    /// </summary>
    private void CancelSmartShoutoutCleanup()
    {
        var cts = _smartShoutoutCleanupCts;
        if (cts is null)
        {
            return;
        }

        _smartShoutoutCleanupCts = null;
        cts.Cancel();
    }

    /// <summary>
    /// Starts a background wait that hides the smart shoutout overlay after the delay; any earlier
    /// pending cleanup is cancelled first, so only the newest schedule can fire.
    /// </summary>
    private void ScheduleSmartShoutoutCleanup(
        TimeSpan delay,
        string sceneName,
        string sourceName,
        int width,
        int height,
        long cleanupGeneration)
    {
        CancelSmartShoutoutCleanup();
        var cts = new CancellationTokenSource();
        _smartShoutoutCleanupCts = cts;

        // The task is not awaited: the caller returns at once, and the generation value passed
        // along decides later whether the hide still applies.
        _ = Task.Run(async () =>
        {
            try
            {
                // Cancelling the token makes the delay throw TaskCanceledException, which is
                // caught so a cancelled cleanup ends quietly without hiding anything.
                await Task.Delay(delay, cts.Token).ConfigureAwait(false);
                await HideSmartShoutoutOverlayAsync(sceneName, sourceName, width, height, cleanupGeneration)
                    .ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Hides the active smart shoutout at once; returns false when no scene, source or positive
    /// generation is recorded, otherwise true after the hide call.
    /// </summary>
    private async Task<bool> StopSmartShoutoutAsync()
    {
        // The semaphore keeps two stop requests from reading and clearing the active fields at the
        // same time.
        await _smartShoutoutLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var sceneName = _activeSmartShoutoutSceneName;
            var sourceName = _activeSmartShoutoutSourceName;
            var generation = _activeSmartShoutoutGeneration;

            if (string.IsNullOrWhiteSpace(sceneName) || string.IsNullOrWhiteSpace(sourceName) || generation <= 0)
            {
                return false;
            }

            // The pending delayed cleanup is cancelled first so it cannot run a second hide for
            // the same overlay after this one.
            CancelSmartShoutoutCleanup();
            // Width and height are passed as 0; the hide logic does not read them.
            await HideSmartShoutoutOverlayAsync(
                    sceneName,
                    sourceName,
                    0,
                    0,
                    generation)
                .ConfigureAwait(false);
            return true;
        }
        finally
        {
            _smartShoutoutLock.Release();
        }
    }

    /// <summary>
    /// Mutes, disables and then deletes a smart shoutout overlay and its audio inputs, and clears
    /// the active fields when they still describe this overlay.
    /// </summary>
    private async Task HideSmartShoutoutOverlayAsync(
        string sceneName,
        string sourceName,
        int width,
        int height,
        long cleanupGeneration)
    {
        // The cleanup source is cleared on entry, so a later CancelSmartShoutoutCleanup finds
        // nothing to cancel for this run.
        _smartShoutoutCleanupCts = null;
        // Interlocked.Read gives an atomic read of the 64-bit counter; a cleanup whose generation
        // differs from it returns without touching OBS.
        if (cleanupGeneration != Interlocked.Read(ref _smartShoutoutCleanupGeneration))
        {
            return;
        }

        try
        {
            // Mute and disable share one try, so if muting throws the disable step is skipped, yet
            // the removal below still runs.
            await _obsConnectionService
                .SetInputMutedAsync(sourceName, true, _obsSettings)
                .ConfigureAwait(false);

            await _obsConnectionService
                .SetSceneItemEnabledAsync(sceneName, sourceName, false, _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            // The 300 ms pause comes between disabling the item and deleting its input, so removal
            // happens after OBS has processed the disable.
            var delay = TimeSpan.FromMilliseconds(300);
            await Task.Delay(delay).ConfigureAwait(false);

            await _obsConnectionService.RemoveInputWithRetriesAsync(sourceName, _obsSettings).ConfigureAwait(false);
            // Audio inputs whose names start with the source name plus the audio marker text are
            // removed as well, so none are left behind in OBS.
            await _obsConnectionService.RemoveInputsByPrefixAsync(
                    sourceName + " (DalbeRio Audio",
                    _obsSettings)
                .ConfigureAwait(false);
        }
        catch
        {
        }

        // The active fields are cleared only when generation, scene and source all match (names
        // case-insensitive), so a shoutout started with a new generation keeps its record.
        if (cleanupGeneration == _activeSmartShoutoutGeneration &&
            string.Equals(sceneName, _activeSmartShoutoutSceneName, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(sourceName, _activeSmartShoutoutSourceName, StringComparison.OrdinalIgnoreCase))
        {
            _activeSmartShoutoutSceneName = null;
            _activeSmartShoutoutSourceName = null;
            _activeSmartShoutoutGeneration = 0;
        }
    }

    /// <summary>
    /// Passes a chat message to the pick-a-card game only if a guess is awaited, the sender is the
    /// current player and the text parses as a valid card number.
    /// </summary>
    private async Task HandlePickACardMessageAsync(TwitchChatMessage message)
    {
        if (!_pickACardState.AwaitingGuess)
        {
            return;
        }

        var player = _pickACardState.PlayerLoginNormalized;
        if (string.IsNullOrWhiteSpace(player))
        {
            return;
        }

        // Login is preferred and DisplayName is the fallback, both normalised the same way as the
        // stored player name before the case-insensitive match.
        var senderLogin = NormalizeParticipantName(message.Login ?? message.DisplayName);
        if (string.IsNullOrWhiteSpace(senderLogin) ||
            !string.Equals(senderLogin, player, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The card count bounds the parse, so a number outside the dealt cards gives no value and
        // the message is ignored.
        var guess = TryParsePickACardGuess(message.Message, _pickACardState.CardCount);
        if (!guess.HasValue)
        {
            return;
        }

        // The display name is passed on for use in the result, while matching used the normalised
        // login.
        await ResolvePickACardGuessAsync(message.DisplayName, guess.Value);
    }
}
