using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// The update server's manifest: the newest version, its notes, and where its installer is.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}

/// <summary>
/// Checks the manifest named by appsettings.json (Updates:ManifestUrl), downloads and verifies the
/// installer into the updates folder, and starts it.
/// </summary>
public sealed class UpdateService(HttpClient httpClient, UpdateSettings? settings = null)
{
    private readonly UpdateSettings _settings = settings ?? UpdateSettings.Load();

    public Version CurrentVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0, 0);

    public bool UpdatesEnabled =>
        _settings.Enabled
        && Uri.TryCreate(_settings.ManifestUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public string InstallerFileName => _settings.InstallerFileName;

    /// <summary>
    /// The manifest, or null when updates are off or the server can't be reached or read.
    /// </summary>
    public async Task<UpdateManifest?> GetLatestManifestAsync(CancellationToken cancellationToken)
    {
        if (!UpdatesEnabled)
            return null;
        try
        {
            return await httpClient.GetFromJsonAsync<UpdateManifest>(_settings.ManifestUrl, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException or NotSupportedException)
        {
            return null;
        }
    }

    public bool IsNewerVersion(string manifestVersion, out Version? latestVersion)
    {
        latestVersion = Version.TryParse(manifestVersion?.Trim().TrimStart('v', 'V'), out var parsed) ? parsed : null;
        return latestVersion is not null && Normalize(latestVersion) > Normalize(CurrentVersion);
    }

    /// <summary>
    /// Accepts an absolute http(s) URL, or one relative to the manifest's address.
    /// </summary>
    public bool TryGetInstallerUri(string url, out Uri? installerUri)
    {
        installerUri = null;
        if (string.IsNullOrWhiteSpace(url))
            return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out installerUri)
            && Uri.TryCreate(_settings.ManifestUrl, UriKind.Absolute, out var manifestUri))
            Uri.TryCreate(manifestUri, url, out installerUri);
        return installerUri is not null && (installerUri.Scheme == Uri.UriSchemeHttp || installerUri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// The downloaded installer's path, or null when the download fails or its SHA-256 does not
    /// match the manifest's (a mismatching file is deleted).
    /// </summary>
    public async Task<string?> DownloadInstallerAsync(Uri installerUri, string? sha256)
    {
        var path = Path.Combine(AppStoragePaths.GetUpdatesDirectory(), InstallerFileName);
        try
        {
            var bytes = await httpClient.GetByteArrayAsync(installerUri).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(sha256)
                && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes older downloads and starts the installer; false when it can't be started.
    /// </summary>
    public bool QueueInstallerAndCleanup(string installerPath)
    {
        try
        {
            foreach (var old in Directory.EnumerateFiles(AppStoragePaths.GetUpdatesDirectory()))
            {
                if (!string.Equals(Path.GetFullPath(old), Path.GetFullPath(installerPath), StringComparison.OrdinalIgnoreCase))
                    File.Delete(old);
            }

            return Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true }) is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
