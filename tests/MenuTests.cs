/*
 * Tests the mod menu tab. Press, Flip and Enter return the status text a row shows, and each row
 * changes the plugin's state or its config.
 */
using static ModMenu.MenuApi;

namespace Tests;

public class MenuTests : World
{
    private const string Tab = "Persistent Moons";

    [Fact]
    public void ForgetSaysWhyItIsDisabledAndHowManyItForgot()
    {
        var player = StartOfRound.Instance.localPlayerController;
        StartOfRound.Instance.localPlayerController = null;
        // Forgetting needs a local player, at least one record and the ship in orbit, and each
        // missing condition has its own message.
        Assert.Equal("not in a game", Press(Tab, "Forget remembered moons"));
        StartOfRound.Instance.localPlayerController = player;
        Assert.Equal("no moons remembered yet", Press(Tab, "Forget remembered moons"));
        Game.Land(0, 1);
        Assert.Equal("in orbit only", Press(Tab, "Forget remembered moons"));
        Game.TakeOff();
        Assert.Equal("forgot 1 remembered moon", Press(Tab, "Forget remembered moons"));
        // Start reloads the saved state, which shows that forgetting was saved.
        StartOfRound.Instance.Start();
        Assert.Empty(State.Data.moons);

        State.Data.moons.AddRange(new[] { new MoonRecord { levelId = 0 }, new MoonRecord { levelId = 1 }, new MoonRecord { levelId = 3 } });
        // The message is pluralised from the count.
        Assert.Equal("forgot 3 remembered moons", Press(Tab, "Forget remembered moons"));
    }

    [Fact]
    public void ToggleAndSettingsRowSetTheConfig()
    {
        Assert.Equal("moons are fresh every day", Flip(Tab, "Remember moons"));
        Assert.False(Plugin.Enabled.Value);
        Assert.Equal("moons are remembered until the quota ends", Flip(Tab, "Remember moons"));

        // The entered text becomes FlowBlocklist, so day 1 on moon 0 is not remembered; an empty
        // entry clears the list.
        Assert.Equal("Level1Flow", Enter(Tab, "Never remember interiors", "Level1Flow"));
        Day(0, 1);
        Assert.Empty(State.Data.moons);
        Assert.Equal("", Enter(Tab, "Never remember interiors", ""));
        Assert.Empty(Plugin.Blocked());
    }
}
