/*
 * Reads and writes a profile's role definitions as a JSON list in roles.json. Before UseProfile is
 * called, the path points at the default profile. Load returns an empty list for a missing or
 * unreadable file, and after reading it gives every role a non-null Members collection so callers
 * can add members directly.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TwitchBotApp.Models;
using System.Collections.ObjectModel;

namespace TwitchBotApp.Services;

public sealed class RoleStorage
{
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _fileName = "roles.json";
    /// <summary>
    /// Starts at the default profile's file; UseProfile changes only the path and keeps the same
    /// file name.
    /// </summary>
    private string _filePath = AppStoragePaths.GetProfileFile("default", "roles.json");

    public void UseProfile(string profileId)
    {
        _filePath = AppStoragePaths.GetProfileFile(profileId, _fileName);
    }

    public List<RoleDefinition> Load()
    {
        if (!File.Exists(_filePath))
            return new List<RoleDefinition>();

        try
        {
            var json = File.ReadAllText(_filePath);
            // A JSON null body gives an empty list and no copy is kept.
            var roles = JsonSerializer.Deserialize<List<RoleDefinition>>(json, _serializerOptions) ?? new List<RoleDefinition>();
            // Ensure Members is non-null for each role
            foreach (var r in roles)
            {
                if (r.Members == null)
                    r.Members = new ObservableCollection<RoleMember>();
            }
            return roles;
        }
        catch
        {
            // An unreadable file is copied aside, and the empty list is returned; the file itself
            // is left until the next Save.
            AppStoragePaths.KeepUnreadableCopy(_filePath);
            return new List<RoleDefinition>();
        }
    }

    public void Save(IEnumerable<RoleDefinition> roles)
    {
        AppStoragePaths.EnsureParentDirectory(_filePath);
        // A null argument writes an empty list, so a later Load returns no roles instead of
        // failing.
        var list = roles is null ? new List<RoleDefinition>() : new List<RoleDefinition>(roles);
        var json = JsonSerializer.Serialize(list, _serializerOptions);
        File.WriteAllText(_filePath, json);
    }
}
