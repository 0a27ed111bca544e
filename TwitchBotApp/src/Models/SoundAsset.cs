namespace TwitchBotApp.Models;

/// <summary>
/// A sound clip in the profile's sound library; FileName is the file inside the sounds folder.
/// </summary>
public sealed class SoundAsset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;

    public SoundAsset Clone() => new() { Id = Id, Name = Name, FileName = FileName };
}
