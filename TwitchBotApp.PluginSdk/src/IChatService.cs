/*
 * Two contracts: one sends a chat line, the other lists, saves or deletes custom command
 * definitions.
 */
namespace TwitchBotApp.PluginSdk;

public interface IChatService
{
    Task<bool> TrySendMessageAsync(string message, CancellationToken cancellationToken = default);
}

public interface ICustomCommandAdminService
{
    Task<IReadOnlyList<CustomCommandDefinition>> GetCustomCommandsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Definitions are immutable records, so an edit passes a copy made with a with-expression.
    /// </summary>
    Task<CustomCommandDefinition> UpsertCustomCommandAsync(CustomCommandDefinition command, CancellationToken cancellationToken = default);
    Task<bool> DeleteCustomCommandAsync(string commandId, CancellationToken cancellationToken = default);
}
