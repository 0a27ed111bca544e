namespace TwitchBotApp.Models;

/// <summary>
/// Property names mirror the snake_case fields of the validate response and match them
/// case-insensitively.
/// </summary>
public sealed class TokenInfo
{
    public string Client_Id   { get; set; } = string.Empty;
    public string Login       { get; set; } = string.Empty;
    public string User_Id     { get; set; } = string.Empty;
    public int    Expires_In  { get; set; }
    public string[]? Scopes   { get; set; }
}
