using ObsStandIn;
using TwitchBotApp.Models;
using TwitchBotApp.Services;

namespace TwitchBotApp.Tests;

/// <summary>
/// ObsConnectionService against the obs-websocket stand-in (stubs/ObsStandIn) on 127.0.0.1.
/// </summary>
[Collection(DataFolderCollection.Name)]
public class ObsTests
{
    /// <summary>
    /// Only the password varies between tests. Host and port always point at the server the test
    /// just opened.
    /// </summary>
    private static ObsSettings Settings(ObsWebSocketStandIn obs, string password) =>
        new() { Host = "127.0.0.1", Port = obs.Port, Password = password };

    [Fact]
    public async Task Connecting_needs_the_right_password()
    {
        using var data = new DataFolder();
        using var obs = new ObsWebSocketStandIn(password: "s3cret");
        var service = new ObsConnectionService();
        Assert.True(await service.TestConnectionAsync(Settings(obs, "s3cret")));
        Assert.False(await service.TestConnectionAsync(Settings(obs, "wrong")));
        Assert.Equal(1, obs.RejectedIdentifies);
        // The rejected count is still 1, which shows the empty password never reached the server.
        Assert.False(await service.TestConnectionAsync(Settings(obs, ""))); // refused before Identify
        Assert.Equal(1, obs.RejectedIdentifies);
    }

    [Fact]
    public async Task Actions_browser_sources_transforms_and_removal_change_obs_state()
    {
        using var data = new DataFolder();
        using var obs = new ObsWebSocketStandIn(password: "pw");
        obs.AddScene("Main");
        obs.AddScene("BRB");
        obs.AddInput("Main", "Webcam", "dshow_input");
        var settings = Settings(obs, "pw");
        var service = new ObsConnectionService();

        Assert.True(await service.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SwitchScene, SceneName = "BRB" }, settings));
        Assert.Equal("BRB", obs.CurrentProgramScene);
        Assert.Equal("BRB", await service.GetCurrentProgramSceneNameAsync(settings));
        // An unknown scene makes the action return false; it does not throw.
        Assert.False(await service.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SwitchScene, SceneName = "Nope" }, settings));

        Assert.True(await service.ExecuteActionAsync(new ObsAction
        {
            ActionType = ObsActionType.SetSourceVisibility, SceneName = "Main", SourceName = "Webcam", SourceVisible = false
        }, settings));
        Assert.False(obs.FindSceneItem("Main", "Webcam")!.Value.Enabled);

        var asset = new BrowserSourceAsset { SceneName = "Main", SourceName = "Alerts", PathOrUrl = "https://example.invalid/alerts", Width = 800, Height = 600 };
        Assert.True(await service.ShowBrowserSourceAsync(asset, settings));
        // FindInput returns six values. Only the input kind and its settings are checked here.
        var (kind, inputSettings, _, _, _, _) = obs.FindInput("Alerts")!;
        Assert.Equal("browser_source", kind);
        Assert.Equal(("https://example.invalid/alerts", 800, 600),
            (inputSettings["url"]!.GetValue<string>(), inputSettings["width"]!.GetValue<int>(), inputSettings["height"]!.GetValue<int>()));
        Assert.True(obs.FindSceneItem("Main", "Alerts")!.Value.Enabled);
        // Shown again, the existing input is updated rather than duplicated.
        asset.Width = 1024;
        Assert.True(await service.ShowBrowserSourceAsync(asset, settings));
        Assert.Equal(1024, obs.FindInput("Alerts")!.Settings["width"]!.GetValue<int>());

        await service.SetSceneItemTransformAsync("Main", "Alerts",
            new ObsSceneItemTransform { PositionX = 120, PositionY = 40, ScaleX = 0.5, ScaleY = 0, Alignment = 5 }, settings);
        var stored = obs.FindSceneItem("Main", "Alerts")!.Value.Transform;
        Assert.Equal((120.0, 0.5, 1.0), (stored["positionX"]!.GetValue<double>(), stored["scaleX"]!.GetValue<double>(), stored["scaleY"]!.GetValue<double>()));
        var read = await service.GetSceneItemTransformAsync("Main", "Alerts", settings);
        // The bounds type reads back as OBS_BOUNDS_NONE, although the transform that was written
        // set none.
        Assert.Equal((120.0, 40.0, 0.5, "OBS_BOUNDS_NONE"), (read!.PositionX, read.PositionY, read.ScaleX, read.BoundsType));

        // A plugin sets a text source's text through the host.
        obs.AddInput("Main", "Title", "text_gdiplus_v3");
        var pluginObs = new PluginObsService(service, () => settings);
        Assert.True(await pluginObs.SetTextSourceTextAsync("Title", "Now playing: chess"));
        Assert.Equal("Now playing: chess", obs.FindInput("Title")!.Settings["text"]!.GetValue<string>());

        Assert.True(await service.RemoveInputAsync("Alerts", settings));
        Assert.Null(obs.FindInput("Alerts"));
        Assert.Null(obs.FindSceneItem("Main", "Alerts"));
        // A second removal of the same input returns false rather than throwing.
        Assert.False(await service.RemoveInputAsync("Alerts", settings));
    }

    [Fact]
    public async Task Audio_actions_mute_set_the_volume_and_toggle_a_filter()
    {
        using var data = new DataFolder();
        using var obs = new ObsWebSocketStandIn(password: "pw");
        obs.AddScene("Main");
        obs.AddInput("Main", "Mic", "wasapi_input_capture");
        var settings = Settings(obs, "pw");
        var service = new ObsConnectionService();

        Assert.True(await service.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SetAudioMute, SourceName = "Mic", SourceMuted = true }, settings));
        Assert.True(obs.FindInput("Mic")!.Muted);
        // Volume is capped: 250 percent becomes a multiplier of 2.0, the same as 200 percent.
        Assert.True(await service.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SetAudioVolume, SourceName = "Mic", VolumePercent = 250 }, settings));
        Assert.Equal(2.0, obs.FindInput("Mic")!.VolumeMul);

        // The name matches one of the filters that ApplyAudioLevelingFiltersAsync creates. Before
        // that call, the toggle has nothing to act on.
        var toggle = new ObsAction { ActionType = ObsActionType.ToggleFilter, SourceName = "Mic", FilterName = "DalbeRio Leveler (Limiter)" };
        Assert.False(await service.ExecuteActionAsync(toggle, settings)); // no such filter yet
        Assert.True(await service.ApplyAudioLevelingFiltersAsync("Mic", settings));
        Assert.True(obs.IsFilterEnabled("Mic", "DalbeRio Leveler (Limiter)"));
        // The filters are created empty, so the tuning values are written, not only replaced.
        Assert.Equal(4d, obs.FilterSettings("Mic", "DalbeRio Leveler (Compressor)")!["ratio"]!.GetValue<double>());
        Assert.Equal(-12d, obs.FilterSettings("Mic", "DalbeRio Leveler (Limiter)")!["threshold"]!.GetValue<double>());
        Assert.True(await service.ExecuteActionAsync(toggle, settings));
        Assert.False(obs.IsFilterEnabled("Mic", "DalbeRio Leveler (Limiter)"));
    }

    [Fact]
    public async Task A_sound_plays_through_the_soundboard_input_and_is_unloaded_when_it_ends()
    {
        using var data = new DataFolder();
        using var obs = new ObsWebSocketStandIn(password: "pw");
        obs.AddScene("Main");
        var settings = Settings(obs, "pw");

        // With waitForCompletion false the call returns once playback starts, so the test signals
        // the end itself.
        Assert.True(await new ObsConnectionService().PlaySoundAsync("s1", "Ding", "/sounds/ding.wav", settings, waitForCompletion: false));
        Assert.True(obs.FindSceneItem("Main", "DalbeRio Soundboard")!.Value.Enabled); // the soundboard scene is nested
        Assert.True(obs.FindSceneItem("DalbeRio Soundboard", "DalbeRio_Sound")!.Value.Enabled);
        var sound = obs.FindInput("DalbeRio_Sound")!;
        Assert.Equal(("ffmpeg_source", "/sounds/ding.wav", "OBS_MONITORING_TYPE_MONITOR_AND_OUTPUT", "OBS_MEDIA_STATE_PLAYING"),
            (sound.Kind, sound.Settings["local_file"]!.GetValue<string>(), sound.MonitorType, sound.MediaState));

        // When the file ends the input is stopped and its file released.
        obs.EndMedia("DalbeRio_Sound");
        // Unloading happens after the end event arrives. Poll up to 50 × 100 ms = 5 s before
        // asserting.
        for (var wait = 0; wait < 50 && obs.FindInput("DalbeRio_Sound")!.Settings["local_file"]!.GetValue<string>() != ""; wait++)
            await Task.Delay(100);
        Assert.Equal(("", "OBS_MEDIA_STATE_STOPPED"),
            (obs.FindInput("DalbeRio_Sound")!.Settings["local_file"]!.GetValue<string>(), obs.FindInput("DalbeRio_Sound")!.MediaState));
    }

    [Fact]
    public async Task A_video_plays_placed_in_the_scene_and_is_removed_when_it_ends()
    {
        using var data = new DataFolder();
        using var obs = new ObsWebSocketStandIn(password: "pw");
        obs.AddScene("Main");
        obs.AddInput("Main", "Webcam", "dshow_input");
        // Base 2560×1440, output 1920×1080. GetVideoSettingsAsync is expected to report the base
        // width.
        obs.VideoSettings = (2560, 1440, 1920, 1080);
        var settings = Settings(obs, "pw");
        var service = new ObsConnectionService();

        // The calls of the app's video playback, in its order.
        Assert.True(await service.PlayMediaSourceAsync("Main", "Video Player", "/videos/clip.mp4", settings, sceneItemEnabled: false));
        Assert.False(obs.FindSceneItem("Main", "Video Player")!.Value.Enabled);
        Assert.True(await service.SetMonitorAndOutputAsync("Video Player", settings));
        Assert.True(await service.ApplyAudioLevelingFiltersAsync("Video Player", settings));
        Assert.True(await service.SetInputMutedAsync("Video Player", false, settings));
        // A newly created scene item reads back as unlocked.
        Assert.False(await service.GetSceneItemLockedAsync("Main", "Video Player", settings));
        // Index 0 is checked below both in the server's record and through GetSceneItemIndexAsync.
        Assert.True(await service.SetSceneItemIndexAsync("Main", "Video Player", 0, settings));
        Assert.True(await service.SetSceneItemEnabledAsync("Main", "Video Player", true, settings));
        Assert.True(await service.WaitForMediaToStartAsync("Video Player", settings));

        var video = obs.FindInput("Video Player")!;
        Assert.Equal(("/videos/clip.mp4", "OBS_MEDIA_STATE_PLAYING"), (video.Settings["local_file"]!.GetValue<string>(), video.MediaState));
        Assert.Equal((0, true), (obs.FindSceneItem("Main", "Video Player")!.Value.Index, obs.FindSceneItem("Main", "Video Player")!.Value.Enabled));
        Assert.Equal(0, await service.GetSceneItemIndexAsync("Main", "Video Player", settings));
        Assert.Equal(2560, (await service.GetVideoSettingsAsync(settings))!.BaseWidth);

        // The end is signalled before waiting, so WaitForMediaToEndAsync can return true.
        obs.EndMedia("Video Player");
        Assert.True(await service.WaitForMediaToEndAsync("Video Player", settings));
        // Removal must clear the scene item in Main as well as the input itself.
        Assert.True(await service.RemoveInputEverywhereThenRemoveAsync("Video Player", settings));
        Assert.Null(obs.FindInput("Video Player"));
        Assert.Null(obs.FindSceneItem("Main", "Video Player"));
    }
}
