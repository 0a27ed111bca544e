// STAND-IN: a small obs-websocket v5 server replacing OBS Studio for the tests. It is not OBS:
// it speaks the protocol's handshake (Hello, Identify with optional password authentication,
// Identified) and answers every request type ObsConnectionService sends (scenes, inputs, scene
// items, audio, filters, media playback, video settings) from in-memory state, on a local
// WebSocket (127.0.0.1, a free port). Nothing plays: a media input's state follows the actions it
// is sent, and EndMedia stands for a file reaching its end.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObsStandIn;

public sealed class ObsWebSocketStandIn : IDisposable
{
    private sealed class SceneItem(int id, string sourceName)
    {
        public int Id { get; } = id;
        public string SourceName { get; set; } = sourceName;
        public bool Enabled { get; set; } = true;
        public bool Locked { get; set; }
        public JsonObject Transform { get; } = new()
        {
            ["positionX"] = 0.0, ["positionY"] = 0.0, ["rotation"] = 0.0, ["scaleX"] = 1.0, ["scaleY"] = 1.0,
            ["alignment"] = 5, ["boundsType"] = "OBS_BOUNDS_NONE", ["boundsAlignment"] = 0, ["boundsWidth"] = 0.0,
            ["boundsHeight"] = 0.0, ["cropLeft"] = 0, ["cropTop"] = 0, ["cropRight"] = 0, ["cropBottom"] = 0,
            ["sourceWidth"] = 0.0, ["sourceHeight"] = 0.0
        };
    }

    private sealed record Input(string Kind, JsonObject Settings)
    {
        public bool Muted { get; set; }
        public double VolumeMul { get; set; } = 1.0;
        public string MonitorType { get; set; } = "OBS_MONITORING_TYPE_NONE";
        public string MediaState { get; set; } = "OBS_MEDIA_STATE_NONE";
    }

    private sealed record Filter(string Kind, JsonObject Settings)
    {
        public bool Enabled { get; set; } = true;
    }

    /// <summary>An input as a test reads it: its kind, a copy of its settings, audio and media state.</summary>
    public sealed record InputState(string Kind, JsonObject Settings, bool Muted, double VolumeMul, string MonitorType, string MediaState);

    private readonly object _sync = new();
    private readonly Dictionary<string, List<SceneItem>> _scenes = new();
    private readonly Dictionary<string, Input> _inputs = new();
    private readonly Dictionary<(string Source, string Filter), Filter> _filters = new();
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stop = new();
    private readonly string? _password;
    /// <summary>
    /// Scene item ids come from one counter shared by all scenes, so an id never repeats across
    /// scenes. OBS numbers scene items per scene, where the same id can appear in two scenes.
    /// </summary>
    private int _nextSceneItemId;

    public ObsWebSocketStandIn(string? password = null)
    {
        _password = password;
        _listener.Start();
        _ = AcceptLoopAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public string CurrentProgramScene { get; private set; } = string.Empty;

    /// <summary>Canvas (base) and output resolution that GetVideoSettings reports; set by the test.</summary>
    public (int BaseWidth, int BaseHeight, int OutputWidth, int OutputHeight) VideoSettings { get; set; }

    /// <summary>Identify messages refused for a wrong password.</summary>
    public int RejectedIdentifies { get; private set; }

    public void AddScene(string sceneName)
    {
        lock (_sync)
        {
            _scenes.TryAdd(sceneName, []);
            if (CurrentProgramScene.Length == 0)
                CurrentProgramScene = sceneName;
        }
    }

    public void AddInput(string sceneName, string inputName, string inputKind)
    {
        lock (_sync)
        {
            _inputs[inputName] = new Input(inputKind, []);
            _scenes[sceneName].Add(new SceneItem(++_nextSceneItemId, inputName));
        }
    }

    /// <summary>The input's state, or null when it does not exist.</summary>
    public InputState? FindInput(string inputName)
    {
        lock (_sync)
            return _inputs.TryGetValue(inputName, out var input)
                ? new InputState(input.Kind, (JsonObject)input.Settings.DeepClone(), input.Muted, input.VolumeMul, input.MonitorType, input.MediaState)
                : null;
    }

    /// <summary>The scene item showing the source, with its index and a copy of its transform, or null.</summary>
    public (int Id, int Index, bool Enabled, JsonObject Transform)? FindSceneItem(string sceneName, string sourceName)
    {
        lock (_sync)
        {
            var items = _scenes.GetValueOrDefault(sceneName);
            var item = items?.FirstOrDefault(i => i.SourceName == sourceName);
            return item is null ? null : (item.Id, items!.IndexOf(item), item.Enabled, (JsonObject)item.Transform.DeepClone());
        }
    }

    /// <summary>Whether the source's filter is enabled, or null when it does not exist.</summary>
    public bool? IsFilterEnabled(string sourceName, string filterName)
    {
        lock (_sync)
            return _filters.GetValueOrDefault((sourceName, filterName))?.Enabled;
    }

    /// <summary>A copy of the filter's settings, or null when it does not exist.</summary>
    public JsonObject? FilterSettings(string sourceName, string filterName)
    {
        lock (_sync)
            return _filters.GetValueOrDefault((sourceName, filterName))?.Settings.DeepClone() as JsonObject;
    }

    /// <summary>The media input's file reaches its end, as OBS reports after playing it.</summary>
    public void EndMedia(string inputName)
    {
        lock (_sync)
            _inputs[inputName].MediaState = "OBS_MEDIA_STATE_ENDED";
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient tcp;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception)
            {
                return;
            }

            _ = ServeAsync(tcp);
        }
    }

    private async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        try
        {
            var stream = tcp.GetStream();
            if (!await UpgradeAsync(stream))
                return;
            using var socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            var hello = new JsonObject { ["obsWebSocketVersion"] = "5.0.0", ["rpcVersion"] = 1 };
            if (_password is not null)
                hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
            await SendAsync(socket, 0, hello);

            var identify = await ReceiveAsync(socket);
            if (identify?["op"]?.GetValue<int>() != 1)
                return;
            if (_password is not null && identify["d"]?["authentication"]?.GetValue<string>() != Sha256Base64(Sha256Base64(_password + salt) + challenge))
            {
                lock (_sync)
                    RejectedIdentifies++;
                await socket.CloseAsync((WebSocketCloseStatus)4009, "Authentication failed.", CancellationToken.None);
                return;
            }

            await SendAsync(socket, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
            while (await ReceiveAsync(socket) is { } message)
            {
                // Only requests (op 6) get an answer. Reidentify (op 3) and request batches (op
                // 8), which obs-websocket answers, are dropped here, and no event (op 5) is ever
                // sent.
                if (message["op"]?.GetValue<int>() != 6)
                    continue;
                var d = message["d"]!;
                var (ok, code, comment, data) = Handle(d["requestType"]!.GetValue<string>(), d["requestData"] as JsonObject ?? []);
                var response = new JsonObject
                {
                    ["requestType"] = d["requestType"]!.GetValue<string>(),
                    ["requestId"] = d["requestId"]!.GetValue<string>(),
                    ["requestStatus"] = new JsonObject { ["result"] = ok, ["code"] = code, ["comment"] = comment }
                };
                if (data is not null)
                    response["responseData"] = data;
                await SendAsync(socket, 7, response);
            }
        }
        catch (Exception)
        {
            // A client that goes away mid-conversation ends only its own connection.
        }
    }

    private (bool Ok, int Code, string? Comment, JsonObject? Data) Handle(string type, JsonObject r)
    {
        static (bool, int, string?, JsonObject?) Ok(JsonObject? data = null) => (true, 100, null, data);
        static (bool, int, string?, JsonObject?) Missing(string what) => (false, 600, $"No {what} was found.", null);

        lock (_sync)
        {
            string Str(string name) => r[name]?.GetValue<string>() ?? string.Empty;
            List<SceneItem>? Scene() => _scenes.GetValueOrDefault(Str("sceneName"));
            SceneItem? ItemById() => Scene()?.FirstOrDefault(i => i.Id == r["sceneItemId"]?.GetValue<int>());
            Input? InputByName() => _inputs.GetValueOrDefault(Str("inputName"));
            Filter? FilterByName() => _filters.GetValueOrDefault((Str("sourceName"), Str("filterName")));
            // Copies the request's object field into the target; overlay = false empties the target first.
            (bool, int, string?, JsonObject?) Merge(JsonObject target, string field)
            {
                if (r["overlay"]?.GetValue<bool>() == false) target.Clear();
                foreach (var (key, value) in r[field] as JsonObject ?? [])
                    target[key] = value?.DeepClone();
                return Ok();
            }

            switch (type)
            {
                case "GetSceneList":
                    return Ok(new JsonObject
                    {
                        ["currentProgramSceneName"] = CurrentProgramScene,
                        ["scenes"] = new JsonArray(_scenes.Keys.Select((n, i) => (JsonNode)new JsonObject { ["sceneName"] = n, ["sceneIndex"] = i }).ToArray())
                    });
                case "GetCurrentProgramScene":
                    return Ok(new JsonObject { ["currentProgramSceneName"] = CurrentProgramScene });
                case "SetCurrentProgramScene":
                    if (Scene() is null) return Missing("scene");
                    CurrentProgramScene = Str("sceneName");
                    return Ok();
                case "CreateScene":
                    return _scenes.TryAdd(Str("sceneName"), []) ? Ok() : (false, 601, "A scene by that name already exists.", null);
                case "GetInputSettings":
                    return _inputs.TryGetValue(Str("inputName"), out var found)
                        ? Ok(new JsonObject { ["inputKind"] = found.Kind, ["inputSettings"] = found.Settings.DeepClone() })
                        : Missing("input");
                case "CreateInput":
                {
                    // Only input names are checked for a clash. In OBS a scene by the same name
                    // also makes CreateInput fail.
                    if (_inputs.ContainsKey(Str("inputName"))) return (false, 601, "An input by that name already exists.", null);
                    if (Scene() is not { } scene) return Missing("scene");
                    _inputs[Str("inputName")] = new Input(Str("inputKind"), r["inputSettings"]?.DeepClone() as JsonObject ?? []);
                    var item = new SceneItem(++_nextSceneItemId, Str("inputName")) { Enabled = r["sceneItemEnabled"]?.GetValue<bool>() ?? true };
                    scene.Add(item);
                    return Ok(new JsonObject { ["sceneItemId"] = item.Id });
                }
                case "SetInputSettings":
                    return InputByName() is { } input ? Merge(input.Settings, "inputSettings") : Missing("input");
                case "RemoveInput":
                    if (!_inputs.Remove(Str("inputName"))) return Missing("input");
                    foreach (var items in _scenes.Values)
                        items.RemoveAll(i => i.SourceName == Str("inputName"));
                    foreach (var key in _filters.Keys.Where(k => k.Source == Str("inputName")).ToList())
                        _filters.Remove(key);
                    return Ok();
                case "GetSceneItemId":
                {
                    var item = Scene()?.FirstOrDefault(i => i.SourceName == Str("sourceName"));
                    return item is null ? Missing("scene item") : Ok(new JsonObject { ["sceneItemId"] = item.Id });
                }
                case "CreateSceneItem":
                {
                    // The source may be an input or another scene, nested as a scene item.
                    if (Scene() is not { } scene || !_inputs.ContainsKey(Str("sourceName")) && !_scenes.ContainsKey(Str("sourceName")))
                        return Missing("scene or source");
                    var item = new SceneItem(++_nextSceneItemId, Str("sourceName")) { Enabled = r["sceneItemEnabled"]?.GetValue<bool>() ?? true };
                    scene.Add(item);
                    return Ok(new JsonObject { ["sceneItemId"] = item.Id });
                }
                case "GetSceneItemList":
                    return Scene() is { } listed
                        ? Ok(new JsonObject
                        {
                            ["sceneItems"] = new JsonArray(listed.Select((i, index) => (JsonNode)new JsonObject
                            {
                                // An item here carries fewer fields than in obs-websocket, which
                                // also reports each item's source type, lock state, transform and
                                // blend mode.
                                ["sceneItemId"] = i.Id, ["sceneItemIndex"] = index, ["sourceName"] = i.SourceName, ["sceneItemEnabled"] = i.Enabled,
                                ["inputKind"] = _inputs.GetValueOrDefault(i.SourceName)?.Kind, ["isGroup"] = false
                            }).ToArray())
                        })
                        : Missing("scene");
                case "SetSceneItemEnabled":
                    if (ItemById() is not { } shown) return Missing("scene item");
                    shown.Enabled = r["sceneItemEnabled"]!.GetValue<bool>();
                    return Ok();
                case "GetSceneItemTransform":
                    return ItemById() is { } read ? Ok(new JsonObject { ["sceneItemTransform"] = read.Transform.DeepClone() }) : Missing("scene item");
                case "SetSceneItemTransform":
                    return ItemById() is { } moved ? Merge(moved.Transform, "sceneItemTransform") : Missing("scene item");
                case "GetGroupSceneItemList":
                    // Nothing the service sends creates a group, so no name is one.
                    return Missing("group");
                case "RemoveSceneItem":
                    if (ItemById() is not { } removed) return Missing("scene item");
                    Scene()!.Remove(removed);
                    return Ok();
                case "SetSceneItemIndex":
                {
                    if (ItemById() is not { } reordered) return Missing("scene item");
                    var items = Scene()!;
                    items.Remove(reordered);
                    items.Insert(Math.Clamp(r["sceneItemIndex"]!.GetValue<int>(), 0, items.Count), reordered);
                    return Ok();
                }
                case "GetSceneItemLocked":
                    return ItemById() is { } locked ? Ok(new JsonObject { ["sceneItemLocked"] = locked.Locked }) : Missing("scene item");
                case "SetSceneItemLocked":
                    if (ItemById() is not { } locking) return Missing("scene item");
                    locking.Locked = r["sceneItemLocked"]!.GetValue<bool>();
                    return Ok();
                case "GetInputList":
                    return Ok(new JsonObject
                    {
                        ["inputs"] = new JsonArray(_inputs.Select(i => (JsonNode)new JsonObject { ["inputName"] = i.Key, ["inputKind"] = i.Value.Kind }).ToArray())
                    });
                case "SetInputName":
                {
                    if (!_inputs.Remove(Str("inputName"), out var renamed)) return Missing("input");
                    if (!_inputs.TryAdd(Str("newInputName"), renamed))
                    {
                        _inputs[Str("inputName")] = renamed;
                        return (false, 601, "A source by that name already exists.", null);
                    }

                    foreach (var item in _scenes.Values.SelectMany(items => items).Where(i => i.SourceName == Str("inputName")))
                        item.SourceName = Str("newInputName");
                    foreach (var key in _filters.Keys.Where(k => k.Source == Str("inputName")).ToList())
                    {
                        _filters.Remove(key, out var kept);
                        _filters[(Str("newInputName"), key.Filter)] = kept!;
                    }
                    return Ok();
                }
                case "PressInputPropertiesButton":
                    // The propertyName field is ignored and nothing is pressed. obs-websocket
                    // fails the request when the input has no such button property.
                    return InputByName() is null ? Missing("input") : Ok();
                case "SetInputMute":
                    if (InputByName() is not { } muting) return Missing("input");
                    muting.Muted = r["inputMuted"]!.GetValue<bool>();
                    return Ok();
                case "SetInputVolume":
                    // Either a multiplier or decibels, as obs-websocket takes them.
                    if (InputByName() is not { } leveled) return Missing("input");
                    leveled.VolumeMul = r["inputVolumeMul"]?.GetValue<double>() ?? Math.Pow(10, r["inputVolumeDb"]!.GetValue<double>() / 20);
                    return Ok();
                case "SetInputAudioMonitorType":
                    if (InputByName() is not { } monitored) return Missing("input");
                    monitored.MonitorType = Str("monitorType");
                    return Ok();
                case "TriggerMediaInputAction":
                {
                    if (InputByName() is not { } media) return Missing("input");
                    media.MediaState = Str("mediaAction") switch
                    {
                        "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_PLAY" or "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART" => "OBS_MEDIA_STATE_PLAYING",
                        "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_PAUSE" => "OBS_MEDIA_STATE_PAUSED",
                        "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_STOP" => "OBS_MEDIA_STATE_STOPPED",
                        _ => media.MediaState
                    };
                    return Ok();
                }
                case "GetMediaInputStatus":
                    // Only mediaState is reported; obs-websocket also returns mediaDuration and
                    // mediaCursor.
                    return InputByName() is { } status ? Ok(new JsonObject { ["mediaState"] = status.MediaState }) : Missing("input");
                case "CreateSourceFilter":
                    if (!_inputs.ContainsKey(Str("sourceName")) && !_scenes.ContainsKey(Str("sourceName"))) return Missing("source");
                    return _filters.TryAdd((Str("sourceName"), Str("filterName")), new Filter(Str("filterKind"), r["filterSettings"]?.DeepClone() as JsonObject ?? []))
                        ? Ok()
                        : (false, 601, "A filter by that name already exists on the source.", null);
                case "GetSourceFilter":
                    return FilterByName() is { } filter
                        ? Ok(new JsonObject { ["filterEnabled"] = filter.Enabled, ["filterKind"] = filter.Kind, ["filterSettings"] = filter.Settings.DeepClone() })
                        : Missing("filter");
                case "SetSourceFilterSettings":
                    return FilterByName() is { } tuned ? Merge(tuned.Settings, "filterSettings") : Missing("filter");
                case "SetSourceFilterEnabled":
                    if (FilterByName() is not { } toggled) return Missing("filter");
                    toggled.Enabled = r["filterEnabled"]!.GetValue<bool>();
                    return Ok();
                case "GetVideoSettings":
                    return Ok(new JsonObject
                    {
                        ["baseWidth"] = VideoSettings.BaseWidth, ["baseHeight"] = VideoSettings.BaseHeight,
                        ["outputWidth"] = VideoSettings.OutputWidth, ["outputHeight"] = VideoSettings.OutputHeight
                    });
                default:
                    return (false, 204, $"Request type '{type}' is not handled by the stand-in.", null);
            }
        }
    }

    private static async Task<bool> UpgradeAsync(NetworkStream stream)
    {
        var header = new StringBuilder();
        var buffer = new byte[1];
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(buffer) == 0)
                return false;
            header.Append((char)buffer[0]);
        }

        var key = header.ToString().Split("\r\n")
            .FirstOrDefault(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))?["Sec-WebSocket-Key:".Length..].Trim();
        if (key is null)
            return false;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
        return true;
    }

    private static Task SendAsync(WebSocket socket, int op, JsonObject d) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonNode?> ReceiveAsync(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[4096];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Answer the client's close so its CloseAsync completes.
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }

            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return JsonNode.Parse(message.ToArray());
    }

    private static string Sha256Base64(string input) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
}
