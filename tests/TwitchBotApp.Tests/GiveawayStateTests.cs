using TwitchBotApp.Models;

namespace TwitchBotApp.Tests;

public class GiveawayStateTests
{
    [Fact]
    public void Entries_are_taken_once_per_login_while_open()
    {
        var state = new GiveawayState();
        // A giveaway that has not been started takes no entries.
        Assert.False(state.TryAddEntry("alice", "Alice")); // not started

        state.StartNew("!join");
        Assert.True(state.TryAddEntry("alice", "Alice"));
        Assert.False(state.TryAddEntry("ALICE", "Alice")); // same login, any case
        Assert.False(state.TryAddEntry(" ", "Blank"));
        Assert.True(state.CanDraw);

        // Removing an entry also frees its login, so the same login can enter again while entries
        // are open.
        state.RemoveEntry(state.Entries[0]);
        Assert.True(state.TryAddEntry("alice", "Alice")); // removal frees the login

        state.CloseEntries();
        Assert.False(state.TryAddEntry("bob", "Bob"));
        Assert.Equal(1, state.EntryCount);

        state.WheelVisible = true;
        Assert.False(state.CanDraw); // no second draw while the wheel shows

        // StartNew clears the entries and the last winner.
        state.StartNew("!again");
        Assert.Equal(0, state.EntryCount);
        Assert.Null(state.LastWinner);
    }
}
