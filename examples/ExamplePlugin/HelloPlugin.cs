using TwitchBotApp.PluginSdk;

namespace ExamplePlugin;

/// <summary>
/// Registers the chat command !hello and answers it in chat with the caller's name and whatever
/// followed the command.
/// </summary>
public sealed class HelloPlugin : IDalbeRioPlugin
{
    private IPluginContext? _context;
    private IPluginRegistration? _command;

    public void Initialize(IPluginContext context) => _context = context;

    public void Start()
    {
        // Hosts without IPluginContextV2 load the plugin but register no command.
        if (_context is IPluginContextV2 v2)
            _command = v2.Commands.RegisterCommand("!hello", OnHelloAsync);
    }

    public void Stop()
    {
        _command?.Dispose();
        _command = null;
    }

    public void Dispose() => Stop();

    private async Task OnHelloAsync(ChatCommandContext command)
    {
        var reply = command.Arguments.Length > 0
            ? $"Hello {command.Message.DisplayName}! You said: {command.Arguments}"
            : $"Hello {command.Message.DisplayName}!";
        // Safe to dereference: the handler is registered only in Start, after Initialize has set
        // the context.
        _context!.Logger.Info($"!{command.Command} from {command.Message.Login}");
        // Without IPluginContextV4, sent stays false and the reply is only logged.
        var sent = _context is IPluginContextV4 v4 && await v4.Chat.TrySendMessageAsync(reply, _context.ShutdownToken);
        if (!sent)
            _context.Logger.Warn($"Reply not sent (chat not connected): {reply}");
    }
}
