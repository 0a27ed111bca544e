/*
 * Defines a named role with members and a deep copy of it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace TwitchBotApp.Models;

public sealed class RoleDefinition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New role";
    public ObservableCollection<RoleMember> Members { get; set; } = new();

    /// <summary>
    /// Keeps the same Id while cloning every member into a new collection, so edits to the copy's
    /// members leave the original's untouched.
    /// </summary>
    public RoleDefinition Clone()
    {
        return new RoleDefinition
        {
            Id = this.Id,
            Name = this.Name,
            Members = new ObservableCollection<RoleMember>(this.Members.Select(m => m.Clone()))
        };
    }
}
