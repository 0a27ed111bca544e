/*
 * Describes a browser source: scene and source names, a path or URL, size, and enabled and audio
 * flags. GetResolvedUrl yields the URL to use, and Clone copies each field.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace TwitchBotApp.Models;

public sealed class BrowserSourceAsset
{
    public string Name { get; set; } = string.Empty;

    public string SceneName { get; set; } = string.Empty;

    public string SourceName { get; set; } = string.Empty;

    public string PathOrUrl { get; set; } = string.Empty;

    public bool UseLocalFile { get; set; }

    public int Width { get; set; } = 1280;

    public int Height { get; set; } = 720;

    public bool Enabled { get; set; } = true;

    public bool EnableAudio { get; set; }

    public string GetResolvedUrl()
    {
        if (!UseLocalFile)
        {
            return PathOrUrl;
        }

        try
        {
            return new Uri(Path.GetFullPath(PathOrUrl)).AbsoluteUri;
        }
        catch
        {
            return PathOrUrl;
        }
    }

    public BrowserSourceAsset Clone()
    {
        return new BrowserSourceAsset
        {
            Name = Name,
            SceneName = SceneName,
            SourceName = SourceName,
            PathOrUrl = PathOrUrl,
            UseLocalFile = UseLocalFile,
            Width = Width,
            Height = Height,
            Enabled = Enabled,
            EnableAudio = EnableAudio
        };
    }
}
