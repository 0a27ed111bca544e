using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TwitchBotApp.Models;

namespace TwitchBotApp.Services;

/// <summary>
/// Licence state with an encrypted local cache. The public checks always report a valid,
/// unrestricted licence.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Used only by CanUseGracePeriod, which limits how old the last successful check may be.
    /// </summary>
    private static readonly TimeSpan LicenseGracePeriod = TimeSpan.FromHours(48);
    private const string UnrestrictedOwner = "Unrestricted";

    private readonly HttpClient _httpClient;
    private readonly LicensingSettings _settings;
    private readonly string _cachePath;
    private readonly JsonSerializerOptions _serializerOptions = new() { WriteIndented = true };
    private readonly string _machineId;
    private const string LicensePrefix = "enc:";
    private LicenseCache _cache = new();

    public LicenseService(HttpClient httpClient, LicensingSettings settings)
    {
        _httpClient = httpClient;
        _settings = settings;
        _cachePath = AppStoragePaths.GetDataFile("license.json");
        _machineId = ComputeMachineId();
        LoadCache();
    }

    /// <summary>
    /// Both flags are fixed, so callers never gate features on the cache contents.
    /// </summary>
    public bool EnforcementEnabled => false;

    public bool HasValidLicense => true;

    public string CurrentLicenseKey => _cache.LicenseKey ?? string.Empty;

    /// <summary>
    /// Rewrites the cache to the unrestricted state and saves it before reporting it valid.
    /// </summary>
    public Task<LicenseValidationResult> ValidateCachedLicenseAsync()
    {
        EnsureUnrestrictedCacheState();
        return Task.FromResult(LicenseValidationResult.Valid(_cache.Owner));
    }

    /// <summary>
    /// The key is stored trimmed, or empty if null, without any server call, and the result is
    /// always valid.
    /// </summary>
    public Task<LicenseValidationResult> ActivateAsync(string licenseKey)
    {
        _cache.LicenseKey = licenseKey?.Trim() ?? string.Empty;
        EnsureUnrestrictedCacheState();
        return Task.FromResult(LicenseValidationResult.Valid(_cache.Owner));
    }

    /// <summary>
    /// Keeps an existing owner and otherwise sets the placeholder. Expiry becomes the maximum date,
    /// and the cache takes this machine's id.
    /// </summary>
    private void EnsureUnrestrictedCacheState()
    {
        _cache.Owner = string.IsNullOrWhiteSpace(_cache.Owner) ? UnrestrictedOwner : _cache.Owner;
        _cache.ValidUntil = DateTimeOffset.MaxValue;
        _cache.LastChecked = DateTimeOffset.UtcNow;
        _cache.LastReason = null;
        _cache.MachineId = _machineId;
        SaveCache();
    }

    /// <summary>
    /// Posts the key and machine id to the configured server and mirrors the answer into the cache.
    /// </summary>
    private async Task<LicenseValidationResult> VerifyAsync(string licenseKey)
    {
        var normalizedKey = licenseKey.Trim();

        try
        {
            // The trailing slash is trimmed so the joined URL does not get a double slash.
            var baseUrl = _settings.ApiUrl.TrimEnd('/');
            var response = await _httpClient.PostAsJsonAsync(
                $"{baseUrl}/api/licenses/verify",
                new LicenseVerifyRequest(normalizedKey, _machineId));

            if (!response.IsSuccessStatusCode)
            {
                return LicenseValidationResult.Invalid($"Licensing server error ({response.StatusCode}).");
            }

            var result = await response.Content.ReadFromJsonAsync<LicenseVerifyResponse>();
            if (result is null)
            {
                return LicenseValidationResult.Invalid("Licensing server returned an empty response.");
            }

            // A rejected key is still cached, with owner and expiry cleared and the translated
            // reason kept.
            if (!result.Valid)
            {
                var message = TranslateReason(result.Reason);
                _cache.LicenseKey = normalizedKey;
                _cache.Owner = null;
                _cache.ValidUntil = null;
                _cache.LastChecked = DateTimeOffset.UtcNow;
                _cache.LastReason = message;
                _cache.MachineId = _machineId;
                SaveCache();
                return LicenseValidationResult.Invalid(message);
            }

            _cache.LicenseKey = normalizedKey;
            _cache.Owner = result.Owner;
            // If the server gives no expiry, the cache stays valid for seven days from now.
            _cache.ValidUntil = result.ExpiresAt ?? DateTimeOffset.UtcNow.AddDays(7);
            _cache.LastChecked = DateTimeOffset.UtcNow;
            _cache.LastReason = null;
            _cache.MachineId = _machineId;
            SaveCache();
            return LicenseValidationResult.Valid(result.Owner);
        }
        catch (Exception ex)
        {
            if (CanUseGracePeriod())
            {
                return LicenseValidationResult.Valid(_cache.Owner);
            }

            return LicenseValidationResult.Invalid($"Unable to reach licensing server: {ex.Message}");
        }
    }

    /// <summary>
    /// Maps known server reason codes to messages. A blank reason gets a generic message, and
    /// unknown codes pass through unchanged.
    /// </summary>
    private static string TranslateReason(string? reason)
    {
        return reason switch
        {
            "license-not-found" => "License key was not found.",
            "license-disabled" => "This license has been disabled.",
            "license-expired" => "This license has expired.",
            "machine-limit-reached" => "License is already activated on the maximum number of machines.",
            _ when string.IsNullOrWhiteSpace(reason) => "License validation failed.",
            _ => reason!
        };
    }

    /// <summary>
    /// The offline fallback needs all of these: a cached key, the same machine id, an unexpired
    /// ValidUntil, and a recorded check no older than 48 hours.
    /// </summary>
    private bool CanUseGracePeriod()
    {
        if (string.IsNullOrWhiteSpace(_cache.LicenseKey))
        {
            return false;
        }

        if (!string.Equals(_cache.MachineId, _machineId, StringComparison.Ordinal))
        {
            return false;
        }

        if (_cache.ValidUntil is null || _cache.ValidUntil <= DateTimeOffset.UtcNow)
        {
            return false;
        }

        if (_cache.LastChecked == default)
        {
            return false;
        }

        return (DateTimeOffset.UtcNow - _cache.LastChecked) <= LicenseGracePeriod;
    }

    /// <summary>
    /// A missing file leaves a fresh empty cache. Any read or parse error also resets to an empty
    /// cache.
    /// </summary>
    private void LoadCache()
    {
        if (!File.Exists(_cachePath))
        {
            return;
        }

        try
        {
            var json = File.ReadAllText(_cachePath);
            // Files are read first in the protected format. A blank MachineId is replaced with the
            // current machine's id.
            var protectedCache = JsonSerializer.Deserialize<LicenseCacheDto>(json);
            if (protectedCache is not null)
            {
                _cache = new LicenseCache
                {
                    LicenseKey = UnprotectLicenseKey(protectedCache.LicenseKey),
                    MachineId = string.IsNullOrWhiteSpace(protectedCache.MachineId) ? _machineId : protectedCache.MachineId,
                    Owner = protectedCache.Owner,
                    ValidUntil = protectedCache.ValidUntil,
                    LastChecked = protectedCache.LastChecked,
                    LastReason = protectedCache.LastReason
                };
                return;
            }

            // Only reached when the first parse gives null, which here means the JSON literal
            // null.
            var legacy = JsonSerializer.Deserialize<LicenseCache>(json);
            if (legacy is not null)
            {
                if (string.IsNullOrWhiteSpace(legacy.MachineId))
                {
                    legacy.MachineId = _machineId;
                }

                _cache = legacy;
            }
        }
        catch
        {
            _cache = new LicenseCache();
        }
    }

    /// <summary>
    /// Every failure while saving is swallowed, so the in-memory state can differ from the file.
    /// </summary>
    private void SaveCache()
    {
        try
        {
            AppStoragePaths.EnsureParentDirectory(_cachePath);
            var payload = new LicenseCacheDto
            {
                LicenseKey = ProtectLicenseKey(_cache.LicenseKey),
                MachineId = _cache.MachineId,
                Owner = _cache.Owner,
                ValidUntil = _cache.ValidUntil,
                LastChecked = _cache.LastChecked,
                LastReason = _cache.LastReason
            };

            var json = JsonSerializer.Serialize(payload, _serializerOptions);
            File.WriteAllText(_cachePath, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The machine id is a SHA-256 hex of machine name, user name and OS version. An OS update or
    /// another user account gives a different id.
    /// </summary>
    private static string ComputeMachineId()
    {
        var raw = new StringBuilder();
        raw.Append(Environment.MachineName);
        raw.Append('|');
        raw.Append(Environment.UserName);
        raw.Append('|');
        raw.Append(Environment.OSVersion.VersionString);

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw.ToString()));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// A blank key is stored as empty. Otherwise the key is encrypted for the current Windows user
    /// and marked with the prefix.
    /// </summary>
    private static string ProtectLicenseKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        var cipher = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
        return LicensePrefix + Convert.ToBase64String(cipher);
    }

    /// <summary>
    /// A value without the prefix is treated as plain text. Decryption fails for another user, and
    /// bad Base64 or failed decryption gives an empty key.
    /// </summary>
    private static string UnprotectLicenseKey(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!value.StartsWith(LicensePrefix, StringComparison.Ordinal))
        {
            return value;
        }

        try
        {
            var bytes = Convert.FromBase64String(value[LicensePrefix.Length..]);
            var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return string.Empty;
        }
    }

    private sealed record LicenseVerifyRequest(string LicenseKey, string MachineId);

    private sealed class LicenseVerifyResponse
    {
        [JsonPropertyName("valid")]
        public bool Valid { get; set; }

        [JsonPropertyName("reason")]
        public string? Reason { get; set; }

        [JsonPropertyName("owner")]
        public string? Owner { get; set; }

        [JsonPropertyName("expiresAt")]
        public DateTimeOffset? ExpiresAt { get; set; }
    }

    private sealed class LicenseCacheDto
    {
        public string LicenseKey { get; set; } = string.Empty;

        public string MachineId { get; set; } = string.Empty;

        public string? Owner { get; set; }

        public DateTimeOffset? ValidUntil { get; set; }

        public DateTimeOffset LastChecked { get; set; }

        public string? LastReason { get; set; }
    }
}
