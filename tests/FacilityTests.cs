/*
 * Tests that a replayed day puts back door locks, big-door states, unexploded mines, the apparatus
 * and the power-off flag, and that door saves which do not fit the rolled facility are ignored.
 * Each test either changes the world inside Day and lands again with Game.Land, comparing
 * snapshots from Locks and Mines, or feeds hand-built door strings to Facility.DecodeDoors and
 * SetLockedDoors.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Tests;

public class FacilityTests : World
{
    /// <summary>
    /// A private field, read through reflection so the big-door check can see each door's open
    /// state.
    /// </summary>
    private static readonly FieldInfo DoorOpen = AccessTools.Field(typeof(TerminalAccessibleObject), "isDoorOpen");
    /// <summary>
    /// One character per door, L for locked and U for unlocked, in the order Facility.Doors
    /// returns, so two snapshots compare position by position.
    /// </summary>
    private static string Locks() => string.Concat(Facility.Doors().Select(d => d.isLocked ? 'L' : 'U'));
    /// <summary>
    /// Mine positions in Facility.ByPosition order, so the list is in the same order on both
    /// landings.
    /// </summary>
    private static List<Vector3> Mines() => Facility.ByPosition(All<Landmine>(), m => m.transform.position).Select(m => m.transform.position).ToList();

    [Fact]
    public void ReplayPutsDoorsMinesAndTheApparatusBackAsLeft()
    {
        string locks = null;
        List<Vector3> mines = null;
        Day(0, 1, () =>
        {
            Facility.Doors().First(d => !d.isLocked).LockDoor();
            Facility.Doors().Last(d => d.isLocked).UnlockDoor();
            Facility.BigDoors()[1].SetDoorOpenServerRpc(true);
            mines = Mines();
            // Marks the first mine in that order as exploded, so after the replay the expected
            // list is mines.Skip(1).
            All<Landmine>().First(m => m.transform.position == mines[0]).hasExploded = true;
            var lung = All<LungProp>().Single();
            lung.isLungDocked = false;
            lung.isInShipRoom = true;
            RoundManager.Instance.powerOffPermanently = true;
            locks = Locks();
        });
        Game.Land(0, 2);
        Assert.Equal(locks, Locks());
        // Only the big door at index 1 was opened, so only the second value should read true.
        Assert.Equal(new[] { false, true, false, false }, Facility.BigDoors().Select(b => (bool)DoorOpen.GetValue(b)));
        Assert.Equal(mines.Skip(1), Mines());
        Assert.DoesNotContain(All<LungProp>(), l => l.isLungDocked);
        Assert.False(RoundManager.Instance.powerOn);
        Assert.True(RoundManager.Instance.powerOffPermanently);
        Assert.Contains("Doors after landing as left", Log.ToString());
    }

    [Fact]
    public void DoorSaveThatDoesNotFitLeavesTheDoorsAsRolled()
    {
        // A count with its separator and no positions is valid; a partial coordinate, a
        // non-numeric count or a missing separator must each be rejected.
        Assert.True(Facility.DecodeDoors("12|", out int count, out var none) && count == 12 && none.Count == 0);
        Assert.False(Facility.DecodeDoors("12|1,2", out _, out _));
        Assert.False(Facility.DecodeDoors("x|", out _, out _));
        Assert.False(Facility.DecodeDoors("12", out _, out _));

        Game.Land(0, 1);
        // The door's position is written as tenths of a metre joined by commas, the form a door
        // entry takes here.
        string rolled = Locks(), n = Facility.Doors().Count + "|", at = string.Join(",", Facility.Doors()[0].transform.position is var p ? new[] { p.x * 10, p.y * 10, p.z * 10 } : null);
        foreach (var (doors, warning) in new[]
        {
            ("12", "is in an old or unknown format"),
            ("99|", "Door count"),
            (n + "9990,0,0", "has no door of its own within 2 m"),
            (n + at + ";" + at.Replace(",", "1,"), "has no door of its own within 2 m"),
        })
        {
            // Each case replays day 1 with a door string that does not fit, and SetLockedDoors
            // must keep the rolled locks.
            Layout.Current = new Layout.Plan { Day = 1, Replay = true, Doors = doors };
            RoundManager.Instance.SetLockedDoors();
            Assert.Equal(rolled, Locks());
            // Reads only the last non-empty log line, so each case is matched against its own
            // warning.
            Assert.Contains(warning, Log.ToString().Split('\n').Last(l => l.Length > 0));
        }
    }
}
