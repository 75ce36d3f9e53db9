/*
 * Tests how remembered moons are saved, loaded and cleared, and the tips logged when a remembered
 * moon is replayed or lost.
 */
namespace Tests;

public class SaveTests : World
{
    [Fact]
    public void RememberedMoonIsSavedLoadedBackAndForgottenAtANewQuota()
    {
        Day(0, 1);
        // Empties the in-memory state, so Start must load it from the save.
        State.Data = new State.Saved();
        StartOfRound.Instance.Start();
        Assert.Equal("Level1Flow", State.Find(0).flowName);

        Day(0, 3);
        // By day 5 a new quota has begun: the deadline resets and every record is dropped.
        Day(0, 5);
        Assert.Equal(3, TimeOfDay.Instance.daysUntilDeadline);
        Assert.Empty(State.Data.moons);
    }

    [Fact]
    public void ShipResetForgetsAndAnUnreadableSaveStartsEmpty()
    {
        Day(0, 1);
        StartOfRound.Instance.ResetShip();
        Assert.Empty(State.Data.moons);
        Assert.Contains("Forgot 1 remembered moon(s): ship reset.", Log.ToString());

        // Stores malformed text under the plugin's save key; loading it logs a warning and starts
        // with no records.
        ES3.Save("zenlebex.persistentmoons.state", "{not json", GameNetworkManager.Instance.currentSaveFileName);
        StartOfRound.Instance.Start();
        Assert.Empty(State.Data.moons);
        Assert.Contains("Could not read the remembered moons", Log.ToString());
    }
}

public class SummaryTests : World
{
    [Fact]
    public void ReplayedDayTellsWhatTheMoonKept()
    {
        Day(0, 1, () => Game.Kill(0, new Vector3(5f, 0f, 5f), 0f), playersDead: 1);
        Game.Land(0, 2);
        // The item count comes from the saved record, and the one body counts as one remains.
        Assert.Contains($"[Tip] Persistent Moons: Same facility as day 1 (visit 2): {State.Find(0).items.Count} item(s) and 1 remains kept.", Log.ToString());
    }

    [Fact]
    public void LostFacilityIsToldOnce()
    {
        Day(0, 1);
        // Renaming the flow loses moon 0 at the next landing; the tip appears once on a later
        // landing, and the lost list is then emptied.
        RoundManager.Instance.dungeonFlowTypes[0].dungeonFlow.name = "Level1Flow v2";
        Game.Land(0, 3);
        Game.TakeOff();
        Game.Land(1, 5);
        var told = Log.ToString().Split('\n').Where(l => l.StartsWith("[Tip]") && l.Contains("41 Experimentation: its facility was lost")).ToList();
        Assert.Single(told);
        Assert.Empty(State.Data.lost);
    }
}
