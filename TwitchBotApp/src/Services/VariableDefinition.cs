namespace TwitchBotApp.Services;

/// <summary>
/// One template variable as shown to users: its token, what it means and a sample.
/// </summary>
public sealed record VariableDefinition(string Token, string Description, string Example);
