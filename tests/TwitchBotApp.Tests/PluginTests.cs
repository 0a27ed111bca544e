using TwitchBotApp.Models;
using TwitchBotApp.PluginSdk;
using TwitchBotApp.Services;

namespace TwitchBotApp.Tests;

[Collection(DataFolderCollection.Name)]
public class PluginTests
{
    /// <summary>
    /// The example plugin's build output (examples/ExamplePlugin), in the same configuration as
    /// this test assembly.
    /// </summary>
    private static string ExamplePluginDirectory()
    {
        // With the trailing separator trimmed, Name is the framework folder and Parent is the
        // configuration folder.
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Five levels up from tests/TwitchBotApp.Tests/bin/<config>/<framework> is the repository
        // root.
        var repoRoot = testBin.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        // The plugin is read from the same <config>/<framework> folders as this test build.
        return Path.Combine(repoRoot, "examples", "ExamplePlugin", "bin", testBin.Parent!.Name, testBin.Name);
    }

    private static TwitchChatMessage Chat(string text) =>
        new() { DisplayName = "Alice", Login = "alice", Message = text, IsModerator = true };

    [Fact]
    public async Task Example_plugin_loads_registers_its_command_and_answers_through_the_host()
    {
        using var data = new DataFolder();
        var directory = ExamplePluginDirectory();
        var installation = new PluginInstallation(directory, Path.Combine(directory, "manifest.json"));
        installation.LoadManifest();
        Assert.Equal("example.hello", installation.Id);

        var loadContext = new PluginLoadContext(Path.Combine(directory, installation.Manifest!.EntryAssembly));
        var assembly = loadContext.LoadFromAssemblyPath(Path.Combine(directory, installation.Manifest.EntryAssembly));
        // throwOnError makes a wrong EntryType in the manifest fail here instead of returning
        // null.
        var plugin = (IDalbeRioPlugin)Activator.CreateInstance(assembly.GetType(installation.Manifest.EntryType, throwOnError: true)!)!;

        var router = new PluginCommandRouter();
        var logger = new RecordingLogger();
        var obs = new ObsConnectionService();
        var context = new PluginContext(
            installation.ToInfo(), directory, CancellationToken.None, logger,
            new PluginNavigationRegistry(installation.Id, _ => { }, (_, _) => { }),
            new PluginObsService(obs, () => new ObsSettings()),
            new PluginObsAudioService(obs, () => new ObsSettings()),
            new PluginHotkeyService((_, _) => (true, ""), _ => { }),
            new PluginCommandRegistry(installation.Id, router),
            new PluginTwitchPredictionsService(new HttpClient(), "cid", () => null, () => null),
            new PluginCustomCommandAdminService(() => [], _ => { }),
            new PluginProfileSyncService(() => "default", () => { }),
            new PluginChatService(() => null),
            new PluginTwitchEventSimulatorService((_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask),
            new PluginTwitchEventFeedService());

        plugin.Initialize(context);
        plugin.Start();
        var routerLog = new List<PluginLogEntry>();

        // The command token matches regardless of case. The argument text keeps its inner double
        // space in the reply.
        await router.TryHandleAsync(Chat("!HELLO   good  morning"), routerLog.Add);
        Assert.Contains(logger.Entries, e => e == "info: !HELLO from alice");
        // With no chat connection the host's chat service refuses, and the plugin says what it
        // would have sent.
        Assert.Contains(logger.Entries, e => e == "warn: Reply not sent (chat not connected): Hello Alice! You said: good  morning");
        // The router log only receives handler failures, so a successful command leaves it empty.
        Assert.Empty(routerLog);

        logger.Entries.Clear();
        await router.TryHandleAsync(Chat("hello"), routerLog.Add); // bare word: not registered with "~"
        await router.TryHandleAsync(Chat("!bye"), routerLog.Add);
        Assert.Empty(logger.Entries);

        plugin.Stop(); // disposes the registration
        // After Stop the command is no longer routed, so the plugin logs nothing.
        await router.TryHandleAsync(Chat("!hello"), routerLog.Add);
        Assert.Empty(logger.Entries);
        // The key is free again for another plugin.
        using var other = router.Register("other", "hello", _ => Task.CompletedTask);
        // The other registration is a using declaration, so it is disposed at the end of the test,
        // after the plugin.
        plugin.Dispose();
    }

    [Fact]
    public async Task Router_keys_bare_tokens_and_handler_errors_follow_the_registration_rules()
    {
        var router = new PluginCommandRouter();
        var calls = new List<string>();
        var log = new List<PluginLogEntry>();
        // "~" also allows the bare word. Keys match without "!" and regardless of case, so "!GG"
        // below collides with this one.
        router.Register("p1", "~!gg", ctx => { calls.Add(ctx.Command); return Task.CompletedTask; });
        Assert.Throws<InvalidOperationException>(() => router.Register("p2", "!GG", _ => Task.CompletedTask));
        // A key left empty after stripping "~", "!" and spaces is rejected.
        Assert.Throws<ArgumentException>(() => router.Register("p2", " ~! ", _ => Task.CompletedTask));
        // A key registered without "!" still answers "!boom".
        router.Register("p2", "boom", _ => throw new InvalidOperationException("bad plugin"));

        await router.TryHandleAsync(Chat("GG"), log.Add); // bare word allowed by "~"
        await router.TryHandleAsync(Chat("gg wp"), log.Add); // bare text with a space is chat
        await router.TryHandleAsync(Chat("!boom"), log.Add);
        Assert.Equal(["GG"], calls);
        // A throwing handler is caught. It produces one "error" entry tagged with that plugin's
        // id.
        var error = Assert.Single(log);
        Assert.Equal(("p2", "error"), (error.PluginId, error.Level));
        Assert.Contains("bad plugin", error.Message);
    }

    private sealed class RecordingLogger : IPluginLogger
    {
        public List<string> Entries { get; } = [];
        public void Info(string message) => Entries.Add("info: " + message);
        public void Warn(string message) => Entries.Add("warn: " + message);
        public void Error(string message) => Entries.Add("error: " + message);
        /// <summary>
        /// This overload records only the message, not the exception.
        /// </summary>
        public void Error(string message, Exception exception) => Entries.Add("error: " + message);
    }
}
