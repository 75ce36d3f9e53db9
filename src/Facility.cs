using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PersistentMoons;

// Doors, big doors, mines and the apparatus as the crew left them.
//
// The state is read as the ship lifts, while everything is still where it was
// left, and saved for the moon once the round despawns its props. When a saved day
// is replayed, the map rolls use the day's seed, and the saved state is put back
// afterwards: locked doors are locked again, big doors opened or shut, spent mines
// removed, and the power left off if the apparatus was pulled.
[HarmonyPatch]
internal static class Facility
{
    /// <summary>
    /// Only the host reads, saves and restores facility state; clients return early from every
    /// patch that checks this.
    /// </summary>
    private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    // All the doors the facility has.
    internal static List<DoorLock> Doors() => ByPosition(Object.FindObjectsOfType<DoorLock>(), d => d.transform.position);

    // The big doors a terminal opens.
    internal static List<TerminalAccessibleObject> BigDoors() =>
        ByPosition(Object.FindObjectsOfType<TerminalAccessibleObject>().Where(t => t.isBigDoor), t => t.transform.position);

    // Objects of one type in a stable order, by position rounded to a tenth.
    internal static List<T> ByPosition<T>(IEnumerable<T> items, System.Func<T, Vector3> pos) =>
        items.Select(o => (o, p: pos(o)))
             .OrderBy(e => Mathf.RoundToInt(e.p.x * 10f)).ThenBy(e => Mathf.RoundToInt(e.p.y * 10f))
             .ThenBy(e => Mathf.RoundToInt(e.p.z * 10f)).Select(e => e.o).ToList();

    /// <summary>
    /// Position as tenths, so that (1.23, 0, -4.56) becomes "12,0,-46". This is the same rounding
    /// that ByPosition sorts by.
    /// </summary>
    private static string Dm(Vector3 p) =>
        $"{Mathf.RoundToInt(p.x * 10f)},{Mathf.RoundToInt(p.y * 10f)},{Mathf.RoundToInt(p.z * 10f)}";

    // How many doors the facility had and where the locked ones are. Locked doors
    // are few, so the encoding is the list of where they are, not a string with a
    // mark for every door in the facility.
    internal static string EncodeDoors(List<DoorLock> doors) =>
        doors.Count + "|" + string.Join(";", doors.Where(d => d.isLocked).Select(d => Dm(d.transform.position)));

    /// <summary>
    /// False on null, empty, no '|', a bad count or any malformed spot. "12|" is valid: twelve
    /// doors, none locked.
    /// </summary>
    internal static bool DecodeDoors(string s, out int count, out List<Vector3> locked)
    {
        count = 0;
        locked = new List<Vector3>();
        if (string.IsNullOrEmpty(s)) return false;
        int bar = s.IndexOf('|');
        if (bar < 0 || !int.TryParse(s.Substring(0, bar), out count)) return false;
        foreach (string t in s.Substring(bar + 1).Split(new char[]{ ';' }, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] c = t.Split(',');
            if (c.Length != 3 || !int.TryParse(c[0], out int x) || !int.TryParse(c[1], out int y) || !int.TryParse(c[2], out int z)) return false;
            // A decoded spot lies within 0.05 of the saved door on each axis, well inside
            // DoorMatch.
            locked.Add(new Vector3(x / 10f, y / 10f, z / 10f));
        }
        return true;
    }

    // The nearest door of the facility to each saved spot, and only when they all
    // have one and no two land on the same door.
    private static HashSet<DoorLock> MatchLocked(List<DoorLock> doors, List<Vector3> spots)
    {
        // Null means the restore is skipped. An empty spot list gives an empty set, so every door
        // ends up unlocked.
        var set = new HashSet<DoorLock>();
        foreach (Vector3 s in spots)
        {
            DoorLock best = doors.OrderBy(o => (o.transform.position - s).sqrMagnitude).FirstOrDefault();
            if (best == null || (best.transform.position - s).sqrMagnitude > DoorMatch * DoorMatch) return null;
            // Two saved spots landing on one door would lose a lock, so this also gives up.
            if (!set.Add(best)) return null;
        }
        return set;
    }

    private static string Pattern(List<DoorLock> doors) => new string(doors.Select(d => d.isLocked ? 'L' : 'U').ToArray());

    /// <summary>
    /// Metres; compared against squared distances.
    /// </summary>
    private const float DoorMatch = 2f;
    // The doors and the mines as the last crew left them, taken as the ship lifts.
    private static Snapshot pending;

    private class Snapshot
    {
        public int levelID;
        public string doors, bigDoors;
        public int doorCount, lockedCount, bigCount;
        public List<Spot> spent;
        public bool powerOff;
    }

    private static readonly FieldInfo BigDoorOpen = AccessTools.Field(typeof(TerminalAccessibleObject), "isDoorOpen");

    [HarmonyPatch(typeof(StartOfRound), "ShipHasLeft")]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void ShipLeftPre(StartOfRound __instance)
    {
        // Cleared first, so an early return or a failed read can never leave an older round's
        // snapshot for DespawnPre to save.
        pending = null;

        if (!Plugin.Active || !IsHost || __instance.currentLevel == null) return;
        try
        {
            List<DoorLock> doors = Doors();
            List<TerminalAccessibleObject> big = BigDoors();
            pending = new Snapshot
            {
                levelID = __instance.currentLevel.levelID,
                doors = EncodeDoors(doors),
                bigDoors = new string(big.Select(b => (bool)BigDoorOpen.GetValue(b) ? 'O' : 'C').ToArray()),
                doorCount = doors.Count,
                lockedCount = doors.Count(d => d.isLocked),
                bigCount = big.Count,
                spent = Object.FindObjectsOfType<Landmine>().Where(m => m.hasExploded)
                              .Select(m => new Spot(m.transform.position)).ToList(),
                powerOff = RoundManager.Instance != null && RoundManager.Instance.powerOffPermanently
            };
        }
        catch (System.Exception e) { Plugin.Log.LogError("Could not read the facility state: " + e); }
    }

    [HarmonyPatch(typeof(RoundManager), "DespawnPropsAtEndOfRound")]
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void DespawnPre(RoundManager __instance, bool despawnAllItems)
    {
        // Taken and cleared together, so a snapshot is saved at most once.
        Snapshot s = pending;
        pending = null;

        // When despawnAllItems is set, the moon's saved state is left untouched.
        if (!Plugin.Active || !IsHost || despawnAllItems) return;
        MoonRecord m = __instance.currentLevel != null ? State.Find(__instance.currentLevel.levelID) : null;
        if (m == null) return;

        if (s == null || s.levelID != __instance.currentLevel.levelID)
        {
            // No snapshot that belongs to this level: keeping the state that was
            // saved before is the least wrong answer.
            Plugin.Log.LogWarning($"{m.levelName}: no facility snapshot from take-off; doors and mines kept as they were saved before.");
            return;
        }

        try
        {
            m.doors = s.doors;
            m.bigDoors = s.bigDoors;
            // Spent mines add up over days instead of being replaced.
            m.spentMines = (m.spentMines ?? new List<Spot>()).Concat(s.spent).ToList();
            // Once pulled, the apparatus stays pulled. The power flag at despawn counts as well as
            // the one read at take-off.
            m.apparatusPulled |= s.powerOff || __instance.powerOffPermanently;
            Plugin.Log.LogInfo($"{m.levelName}: doors {m.doors}, {s.lockedCount}/{s.doorCount} locked, {m.bigDoors.Count(c => c == 'O')}/{s.bigCount} big doors open, {m.spentMines.Count} mine(s) spent{(m.apparatusPulled ? ", apparatus pulled" : "")}.");
        }
        catch (System.Exception e) { Plugin.Log.LogError("Could not save the facility state: " + e); }
    }

    // While a saved day is replayed, the round's map rolls use the seed of the
    // replayed day, and the round's own seed is put back after each roll.
    private static int _daySeed = int.MinValue;
    private static void Pin()
    {
        Layout.Plan p = Layout.Current;
        StartOfRound sr = StartOfRound.Instance;
        // Pins only on a replayed day whose round seed equals the plan's day, and never twice: a
        // second Pin would overwrite the round's own seed with the day seed.
        if (!Plugin.Active || p == null || !p.Replay || sr == null || p.Day != sr.randomMapSeed || _daySeed != int.MinValue) return;
        _daySeed = sr.randomMapSeed;
        sr.randomMapSeed = p.MapSeed;
    }
    private static void Unpin()
    {
        // A no-op when Pin did not pin, so every finalizer can call it unconditionally.
        if (_daySeed == int.MinValue) return;
        StartOfRound.Instance.randomMapSeed = _daySeed;
        _daySeed = int.MinValue;
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
    [HarmonyPrefix]
    private static void MapObjectsPre() => Pin();

    /// <summary>
    /// A finalizer runs even when the game method throws, so the round's seed is always put back.
    /// Spent mines can only be removed once they have been spawned.
    /// </summary>
    [HarmonyPatch(typeof(RoundManager), "SpawnMapObjects")]
    [HarmonyFinalizer]
    private static void MapObjectsFin()
    {
        Unpin();
        RemoveSpentMines();
    }

    [HarmonyPatch(typeof(RoundManager), "SetBigDoorCodes")]
    [HarmonyPrefix]
    private static void BigCodesPre() => Pin();

    [HarmonyPatch(typeof(RoundManager), "SetBigDoorCodes")]
    [HarmonyFinalizer]
    private static void BigCodesFin()
    {
        Unpin();
        // Big doors are set only after their codes are assigned.
        ApplyBigDoorsLater();
    }

    [HarmonyPatch(typeof(RoundManager), "SetSteamValveTimes")]
    [HarmonyPrefix]
    private static void ValvesPre() => Pin();

    [HarmonyPatch(typeof(RoundManager), "SetSteamValveTimes")]
    [HarmonyFinalizer]
    private static void ValvesFin() => Unpin();

    [HarmonyPatch(typeof(RoundManager), "SetPowerOffAtStart")]
    [HarmonyPrefix]
    private static void PowerPre() => Pin();

    [HarmonyPatch(typeof(RoundManager), "SetPowerOffAtStart")]
    [HarmonyFinalizer]
    private static void PowerFin()
    {
        Unpin();
        // Runs after the game has decided the start-of-round power, so the saved power-off wins.
        ApplyApparatus();
    }

    // The doors the day rolled are set to the saved ones, locked or unlocked.
    [HarmonyPatch(typeof(RoundManager), "SetLockedDoors")]
    [HarmonyPostfix]
    private static void LockedDoorsPost()
    {
        Layout.Plan p = Layout.Current;
        // There is no host check here: door locks are set wherever the plan is today's replay.
        if (!Plugin.Active || p == null || !p.Replay || string.IsNullOrEmpty(p.Doors) || p.Day != StartOfRound.Instance?.randomMapSeed) return;
        try
        {
            List<DoorLock> doors = Doors();
            if (!DecodeDoors(p.Doors, out int count, out List<Vector3> spots))
            {
                Plugin.Log.LogWarning($"Door save \"{p.Doors}\" is in an old or unknown format: door locks left as rolled today.");
                return;
            }
            // A different door count means today's facility is not the saved one, so locks would
            // land on the wrong doors.
            if (doors.Count != count)
            {
                Plugin.Log.LogWarning($"Door count {doors.Count}, saved {count}: door locks left as rolled today.");
                return;
            }
            HashSet<DoorLock> want = MatchLocked(doors, spots);
            if (want == null)
            {
                Plugin.Log.LogWarning($"A saved locked door has no door of its own within {DoorMatch} m: door locks left as rolled today.");
                return;
            }
            int locked = 0, unlocked = 0;
            foreach (DoorLock d in doors)
            {
                bool lockIt = want.Contains(d);
                // Only doors whose state differs are touched.
                if (lockIt == d.isLocked) continue;
                if (lockIt)
                {
                    d.LockDoor(30f);
                    locked++;
                }
                else
                {
                    d.UnlockDoor();
                    unlocked++;
                }
            }
            Plugin.Log.LogInfo($"Doors set as left: {locked} locked, {unlocked} unlocked; saved {p.Doors}, now {EncodeDoors(doors)} ({Pattern(doors)}).");
            // Only the host starts the later check.
            if (IsHost && RoundManager.Instance != null)
                RoundManager.Instance.StartCoroutine(CheckDoorsLater(spots));
        }
        catch (System.Exception e) { Plugin.Log.LogError("Could not set the doors: " + e); }
    }

    // Once the ship has landed, whether the doors are still as they were set.
    private static IEnumerator CheckDoorsLater(List<Vector3> spots)
    {
        StartOfRound sor = StartOfRound.Instance;
        float t0 = Time.realtimeSinceStartup;
        while (sor != null && !sor.shipHasLanded && Time.realtimeSinceStartup - t0 < 120f) yield return null;
        yield return new WaitForSeconds(2f);
        List<DoorLock> doors = Doors();
        HashSet<DoorLock> want = MatchLocked(doors, spots);
        if (want != null && doors.All(d => d.isLocked == want.Contains(d)))
            Plugin.Log.LogInfo($"Doors after landing as left ({EncodeDoors(doors)}).");
        else
            Plugin.Log.LogWarning($"Doors after landing {EncodeDoors(doors)} ({Pattern(doors)}), left {spots.Count} locked at "
                                  + string.Join(";", spots.Select(Dm)) + ": changed after the restore.");
    }

    private static void ApplyBigDoorsLater()
    {
        Layout.Plan p = Layout.Current;
        if (!Plugin.Active || !IsHost || p == null || !p.Replay) return;
        MoonRecord m = State.Find(RoundManager.Instance.currentLevel.levelID);
        if (m == null || string.IsNullOrEmpty(m.bigDoors)) return;
        RoundManager.Instance.StartCoroutine(BigDoorsAfter(m.bigDoors));
    }

    private static IEnumerator BigDoorsAfter(string want)
    {
        yield return new WaitForSeconds(1f);
        List<TerminalAccessibleObject> big = BigDoors();
        // Saved states pair with doors by index, which is only meaningful when the counts match.
        if (big.Count != want.Length)
        {
            Plugin.Log.LogWarning($"Big door count {big.Count}, saved {want.Length}: left as rolled today.");
            yield break;
        }
        int changed = 0;
        for (int i = 0; i < big.Count; i++)
        {
            bool open = want[i] == 'O';
            if ((bool)BigDoorOpen.GetValue(big[i]) != open)
            {
                // Only doors whose state differs are sent through the server RPC.
                big[i].SetDoorOpenServerRpc(open);
                changed++;
            }
        }
        Plugin.Debug($"Big doors set as left ({changed} changed).");
    }

    // Mines that went off on an earlier day stay gone.
    private static void RemoveSpentMines()
    {
        if (!Plugin.Active || !IsHost || !Layout.ReplayingToday) return;
        MoonRecord m = State.Find(RoundManager.Instance.currentLevel.levelID);
        if (m?.spentMines == null || m.spentMines.Count == 0) return;
        int removed = 0;
        foreach (Landmine mine in Object.FindObjectsOfType<Landmine>())
        {
            // A squared distance under 0.25 means within 0.5 m of a saved spent mine.
            if (!m.spentMines.Any(s => (s.V - mine.transform.position).sqrMagnitude < 0.25f)) continue;
            // The NetworkObject may sit on a parent; only spawned ones can be despawned.
            NetworkObject n = mine.GetComponentInParent<NetworkObject>();
            if (n != null && n.IsSpawned)
            {
                n.Despawn(true);
                removed++;
            }
        }
        Plugin.Log.LogInfo($"{m.levelName}: {removed} spent mine(s) stay gone.");
    }

    // An apparatus pulled on an earlier day is gone, and the power stays off.
    private static void ApplyApparatus()
    {
        if (!Plugin.Active || !IsHost || !Layout.ReplayingToday) return;
        RoundManager rm = RoundManager.Instance;
        MoonRecord m = State.Find(rm.currentLevel.levelID);
        if (m == null || !m.apparatusPulled) return;
        foreach (LungProp lung in Object.FindObjectsOfType<LungProp>())
            if (lung.isLungDocked && lung.NetworkObject != null && lung.NetworkObject.IsSpawned)
                lung.NetworkObject.Despawn(true);
        rm.SwitchPower(false);
        rm.powerOffPermanently = true;
        Plugin.Log.LogInfo($"{m.levelName}: the apparatus was pulled on an earlier day; the power stays off.");
    }
}
