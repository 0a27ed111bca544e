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
        Assert.False(await service.ExecuteActionAsync(new ObsAction { ActionType = ObsActionType.SwitchScene, SceneName = "Nope" }, settings));

        Assert.True(await service.ExecuteActionAsync(new ObsAction
        {
            ActionType = ObsActionType.SetSourceVisibility, SceneName = "Main", SourceName = "Webcam", SourceVisible = false
        }, settings));
        Assert.False(obs.FindSceneItem("Main", "Webcam")!.Value.Enabled);

        var asset = new BrowserSourceAsset { SceneName = "Main", SourceName = "Alerts", PathOrUrl = "https://example.invalid/alerts", Width = 800, Height = 600 };
        Assert.True(await service.ShowBrowserSourceAsync(asset, settings));
        var (kind, inputSettings) = obs.FindInput("Alerts")!.Value;
        Assert.Equal("browser_source", kind);
        Assert.Equal(("https://example.invalid/alerts", 800, 600),
            (inputSettings["url"]!.GetValue<string>(), inputSettings["width"]!.GetValue<int>(), inputSettings["height"]!.GetValue<int>()));
        Assert.True(obs.FindSceneItem("Main", "Alerts")!.Value.Enabled);
        // Shown again, the existing input is updated rather than duplicated.
        asset.Width = 1024;
        Assert.True(await service.ShowBrowserSourceAsync(asset, settings));
        Assert.Equal(1024, obs.FindInput("Alerts")!.Value.Settings["width"]!.GetValue<int>());

        await service.SetSceneItemTransformAsync("Main", "Alerts",
            new ObsSceneItemTransform { PositionX = 120, PositionY = 40, ScaleX = 0.5, ScaleY = 0, Alignment = 5 }, settings);
        var stored = obs.FindSceneItem("Main", "Alerts")!.Value.Transform;
        Assert.Equal((120.0, 0.5, 1.0), (stored["positionX"]!.GetValue<double>(), stored["scaleX"]!.GetValue<double>(), stored["scaleY"]!.GetValue<double>()));
        var read = await service.GetSceneItemTransformAsync("Main", "Alerts", settings);
        Assert.Equal((120.0, 40.0, 0.5, "OBS_BOUNDS_NONE"), (read!.PositionX, read.PositionY, read.ScaleX, read.BoundsType));

        // A plugin sets a text source's text through the host.
        obs.AddInput("Main", "Title", "text_gdiplus_v3");
        var pluginObs = new PluginObsService(service, () => settings);
        Assert.True(await pluginObs.SetTextSourceTextAsync("Title", "Now playing: chess"));
        Assert.Equal("Now playing: chess", obs.FindInput("Title")!.Value.Settings["text"]!.GetValue<string>());

        Assert.True(await service.RemoveInputAsync("Alerts", settings));
        Assert.Null(obs.FindInput("Alerts"));
        Assert.Null(obs.FindSceneItem("Main", "Alerts"));
        Assert.False(await service.RemoveInputAsync("Alerts", settings));
    }
}
