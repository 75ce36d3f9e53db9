/*
 * Checks that a client started after the host's days rebuilds what the host decided: the same
 * facility and doors when a plan exists, its own roll when none does, the restored items' values
 * and states, and the posed remains with their tips. Each test plays host days, captures the
 * host's values, and then boots this process again as client 1. Its assertions compare the
 * client's values with the captured ones and search only the client's part of the log.
 */
using System.Collections;
using HarmonyLib;

namespace Tests;

// The host plays its days, then the game is started again in this process as client 1, which is handed what
// the host sent it.
public class ClientTests : World
{
    private string _hostLog;
    /// <summary>
    /// The host's text, captured in StartClient, is cut off as a prefix, so this holds only while
    /// Log keeps that text at its start.
    /// </summary>
    private string ClientLog => Log.ToString().Substring(_hostLog.Length);

    private void StartClient()
    {
        _hostLog = Log.ToString();
        // The client is another process: it holds no plan of the host's.
        Layout.Current = null;
        // Boot reads the host's spawned objects before it resets, so the client gets them again
        // under the same ids. Start and two seconds of frames then let it handle what the host
        // sent.
        Game.Boot(1);
        StartOfRound.Instance.Start();
        Engine.Run(2f);
    }

    [Fact]
    public void ClientGivenThePlanGeneratesTheHostsFacilityAndSetsItsDoors()
    {
        Day(0, 1, () => Facility.Doors().First(d => !d.isLocked).LockDoor());
        Game.Land(0, 2);
        // The tuple covers the flow, the seed, the length multiplier, the tile count and the
        // encoded doors, so any difference in generation or in door state fails the single
        // equality below.
        var host = (Gen.DungeonFlow.name, Gen.Seed, Gen.LengthMultiplier, Gen.CurrentDungeon.AllTiles.Count, Facility.EncodeDoors(Facility.Doors()));
        StartClient();
        Game.Land(0, 2);
        Assert.Equal(host, (Gen.DungeonFlow.name, Gen.Seed, Gen.LengthMultiplier, Gen.CurrentDungeon.AllTiles.Count, Facility.EncodeDoors(Facility.Doors())));
        Assert.Contains("Host says: same facility (Level1Flow", ClientLog);
    }

    [Fact]
    public void ClientWithNoPlanWarnsAndGeneratesAsUsual()
    {
        string rolled = null;
        Day(0, 77, () =>
        {
            // The doors are encoded before the lock, because a client with no plan can only
            // reproduce what the seed rolls, not the host's later change.
            rolled = Facility.EncodeDoors(Facility.Doors());
            Facility.Doors().First(d => !d.isLocked).LockDoor();
        });
        Game.Land(0, 2);
        StartClient();
        Game.Land(0, 77);
        Assert.Equal("Level2Flow", Gen.DungeonFlow.name);
        Assert.Equal(rolled, Facility.EncodeDoors(Facility.Doors()));
        Assert.Contains("No layout from the host for today", ClientLog);
    }

    [Fact]
    public void ClientSetsTheRestoredItemsFromTheirStatesAndAddsTheTotalOnce()
    {
        Day(0, 1, () =>
        {
            foreach (var g in All<GrabbableObject>()) g.isInShipRoom = true;
            // The axles are worth 1 to 310, which sum to 48205. With the mug's 35, the client's
            // expected total is 48240.
            for (int i = 1; i <= 310; i++) Game.Drop("Large axle", new Vector3(3f, -200f, 3f), i);
            Game.Drop("Flashlight", new Vector3(22f, -200f, 3f)).insertedBattery = new Battery(true, 0.3f);
            var mug = Game.Drop("Mug", new Vector3(25f, -200f, -3f), 35);
            mug.GetComponent<MeshFilter>().sharedMesh = mug.itemProperties.meshVariants[1];
        });
        Game.Land(0, 2);
        var restored = All<GrabbableObject>().Where(g => g.transform.position.y == -199.95f).ToList();
        // The axle worth 7 is despawned before the client starts, so it is missing from the
        // client's values. The total at the client still counts it.
        var gone = restored.First(g => g.scrapValue == 7);
        gone.NetworkObject.Despawn(true);
        var save = GameNetworkManager.Instance.currentSaveFileName;
        StartClient();

        var items = All<GrabbableObject>().Where(g => g.transform.position.y == -199.95f).ToList();
        Assert.Equal(Enumerable.Range(1, 310).Sum() + 35, RoundManager.Instance.totalScrapValueInLevel);
        Assert.Equal(Enumerable.Range(1, 310).Where(v => v != 7), items.Where(g => g.itemProperties.itemName == "Large axle").Select(g => g.scrapValue).OrderBy(v => v));
        var flashlight = items.Single(g => g.itemProperties.itemName == "Flashlight").insertedBattery;
        Assert.Equal((true, 0.3f), (flashlight.empty, flashlight.charge));
        Assert.Equal("Mug (cracked)", items.Single(g => g.itemProperties.itemName == "Mug").GetComponent<MeshFilter>().sharedMesh.name);

        // The private list is read by reflection; one restored state is still waiting at this
        // point.
        var waiting = (IList)AccessTools.Field(typeof(Net), "_pendingItems").GetValue(null);
        Assert.Equal(1, waiting.Count);

        // The client leaves while that state waits; in the next session its states are set again.
        OpenSave(save);
        Game.Land(0, 2);
        StartClient();
        // The mug's value is already set right after the client starts. The frames that follow
        // must empty the waiting list.
        Assert.Equal(35, All<GrabbableObject>().Single(g => g.transform.position.y == -199.95f && g.itemProperties.itemName == "Mug").scrapValue);
        Engine.Run(20f);
        Assert.Equal(0, waiting.Count);
    }

    [Fact]
    public void ClientPosesTheRemainsAndShowsTheSummary()
    {
        Day(0, 1, () => Game.Kill(0, new Vector3(12f, 0f, 10f), 30f), playersDead: 1);
        Game.Land(0, 2);
        // The host's head bone position is the reference for the client's pose of the same
        // remains.
        var head = All<RemainsProp>().Single().GetComponentsInChildren<Transform>(true).Single(t => t.name == "head").position;
        StartClient();
        var prop = All<RemainsProp>().Single();
        Assert.Equal(head, prop.GetComponentsInChildren<Transform>(true).Single(t => t.name == "head").position);
        Assert.Equal("Remains of Host", prop.GetComponentInChildren<ScanNodeProperties>(true).headerText);
        Assert.Contains("[Tip] Persistent Moons: Same facility as day 1 (visit 2)", ClientLog);
    }

    [Fact]
    public void ClientShowsTheRemainsPaidTip()
    {
        Day(0, 1, () => Game.Kill(0, new Vector3(12f, 0f, 10f), 30f), playersDead: 1);
        Day(0, 2, () => All<RemainsProp>().Single().isInShipRoom = true);
        StartClient();
        Engine.Run(3f);
        Assert.Contains("[Tip] Remains recovered: Host +$120", ClientLog);
    }
}
