using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace PersistentMoons
{
    /// <summary>
    /// What stayed on a remembered moon is saved when the ship leaves, and put
    /// back when the moon is generated again. On those days the game's own new
    /// scrap is cut down, and the restored scrap is added to the level's value.
    /// </summary>
    [HarmonyPatch]
    internal static class Items
    {
        /// <summary>
        /// Most items saved per moon, scrap and most valuable first.
        /// </summary>
        internal const int MaxItems = 400;
        /// <summary>Spawned per frame while restoring.</summary>
        internal const int PerFrame = 40;
        /// <summary>Factor on the game's scrap amount on a restored day.</summary>
        internal const float TopUp = 0.25f;

        /// <summary>Items on the ship-leaving moon, taken at take-off time.</summary>
        private static List<ItemRecord> _pending;
        /// <summary>
        /// -1 means no take-off list. DespawnPre uses the list only when this matches the level
        /// being despawned.
        /// </summary>
        private static int _pendingLevel = -1;
        /// <summary>Multiplier in force when a restore started, for its finalizer.</summary>
        private static float _savedMult = -1f;
        /// <summary>Dungeon type to blank during the top-up, for its finalizer.</summary>
        private static int _savedType = int.MinValue;
        /// <summary>
        /// Saving and restoring run on the host only. Clients get item values, batteries and
        /// variants through Net.ItemState.
        /// </summary>
        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        // ----- saving ----------------------------------------------------------

        // The list is taken at take-off, while the moon is still here; by the
        // time the props are despawned part of the moon's scene may be gone.
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void ShipLeftPre(StartOfRound __instance)
        {
            // Cleared first, so a list from an earlier take-off never outlives a skipped or failed
            // collect.
            _pending = null;
            _pendingLevel = -1;
            if (!Plugin.Active || !IsHost) return;
            if (__instance.currentLevel == null || RoundManager.Instance == null) return;
            // If this throws, _pending stays null and DespawnPre collects the items itself.
            try
            {
                _pending = Collect(RoundManager.Instance);
                _pendingLevel = __instance.currentLevel.levelID;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not list the moon's items at take-off: " + e);
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void DespawnPre(RoundManager __instance, bool despawnAllItems)
        {
            // Taken and cleared before any early return, so one take-off list serves at most one
            // despawn.
            var taken = _pending;
            var takenLevel = _pendingLevel;
            _pending = null;
            _pendingLevel = -1;
            // When every item is despawned, nothing is saved and rec.items keeps its previous
            // list.
            if (!Plugin.Active || !IsHost || despawnAllItems) return;

            var level = __instance.currentLevel;
            var rec = level != null ? State.Find(level.levelID) : null;
            // Only remembered moons keep their items.
            if (rec == null) return;
            try
            {
                var fresh = Collect(__instance);
                // The take-off list wins when it belongs to this level, because scene items may
                // already be gone. Example: 12 at take-off and 9 now gives 12 saved.
                if (taken != null && takenLevel == level.levelID)
                {
                    if (fresh.Count != taken.Count)
                        Plugin.Debug($"{taken.Count - fresh.Count} item(s) went with the moon's scene after take-off; saved from the take-off list.");
                    rec.items = taken;
                }
                else
                {
                    rec.items = fresh;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not save the moon's items: " + e);
                // On failure, rec.items keeps what it held before.
                return;
            }
            Plugin.Log.LogInfo($"{rec.levelName}: {rec.items.Count} item(s) left on the moon (~${rec.items.Sum(i => i.value)}).");
        }

        /// <summary>All grabbable items on the moon, to be put back when it is
        /// generated again, with where they are and what they are worth.</summary>
        private static List<ItemRecord> Collect(RoundManager rm)
        {
            var all = StartOfRound.Instance.allItemsList.itemsList;
            var synced = new HashSet<GameObject>(rm.spawnedSyncedObjects.Where(o => o != null));
            var found = new List<ItemRecord>();
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Items that are held, in the ship or in the elevator are not left on the moon.
                if (g == null || g.itemProperties == null || g.isHeld || g.isInShipRoom || g.isInElevator || g.deactivated) continue;
                if (g.NetworkObject == null || !g.NetworkObject.IsSpawned) continue;
                if (g is RagdollGrabbableObject) continue;            // bodies
                if (g is LungProp lp && lp.isLungDocked) continue;    // still docked in the facility
                // Synced objects belong to the level itself; the apparatus is kept.
                if (synced.Contains(g.gameObject) && g is not LungProp) continue;
                // On a vehicle: it goes with the vehicle.
                if (g.GetComponentInParent<VehicleController>() != null) continue;
                if (g.transform.position.y < -1500f) continue;        // below the world
                // Items are stored as an index into allItemsList. One that is not in the list
                // could not be spawned again.
                int idx = all.IndexOf(g.itemProperties);
                if (idx < 0) continue;

                var item = new ItemRecord
                {
                    id = idx,
                    name = g.itemProperties.itemName,
                    ry = g.transform.eulerAngles.y,
                    value = g.itemProperties.isScrap ? g.scrapValue : 0,
                    inside = g.isInFactory
                };
                // Where it lies, not held a moment above the floor. If the fall
                // is still running, the floor target is where it is going.
                Vector3 pos = g.reachedFloorTarget || g.hasHitGround ? g.transform.position : g.targetFloorPosition;
                // A parented item's floor target is in the parent's space, so it is turned into
                // world space here.
                if (g.transform.parent != null && !g.reachedFloorTarget && !g.hasHitGround)
                    pos = g.transform.parent.TransformPoint(g.targetFloorPosition);
                item.x = pos.x; item.y = pos.y; item.z = pos.z;
                if (g.itemProperties.saveItemVariable) { item.hasData = true; item.data = g.GetItemDataToSave(); }
                if (g.itemProperties.requiresBattery && g.insertedBattery != null)
                {
                    item.battery = true; item.charge = g.insertedBattery.charge; item.empty = g.insertedBattery.empty;
                }
                item.mesh = VariantIndex(g, out item.mat);
                found.Add(item);
            }
            // Example: 450 items are cut to 400. With a descending bool, scrap sorts before
            // non-scrap, and higher values come first within each group.
            if (found.Count > MaxItems)
            {
                found = found.OrderByDescending(i => all[i.id].isScrap).ThenByDescending(i => i.value).Take(MaxItems).ToList();
                Plugin.Log.LogWarning($"More than {MaxItems} items on the moon: kept the {MaxItems} most valuable.");
            }
            return found;
        }

        /// <summary>Which mesh/material the item showed when dropped (-1: the default).</summary>
        private static int VariantIndex(GrabbableObject g, out int mat)
        {
            // Either index stays -1 when the component or variants are missing or the shared asset
            // is not in the list. Errors keep whatever was found so far.
            mat = -1;
            int mesh = -1;
            try
            {
                var prop = g.itemProperties;
                var mf = g.GetComponent<MeshFilter>();
                if (mf != null && prop.meshVariants != null && prop.meshVariants.Length > 0)
                    mesh = System.Array.IndexOf(prop.meshVariants, mf.sharedMesh);
                var mr = g.GetComponent<MeshRenderer>();
                if (mr != null && prop.materialVariants != null && prop.materialVariants.Length > 0)
                    mat = System.Array.IndexOf(prop.materialVariants, mr.sharedMaterial);
            }
            catch { }
            return mesh;
        }

        // ----- restoring -------------------------------------------------------

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void SpawnScrapPre(RoundManager __instance)
        {
            // Runs only on a day whose layout is being replayed.
            if (!Plugin.Active || !IsHost || !Layout.ReplayingToday) return;
            var rec = State.Find(__instance.currentLevel.levelID);
            if (rec == null) return;
            // A moon with no saved items still gets the cut on new scrap.
            var saved = rec.items ?? new List<ItemRecord>();

            // Spawn points close to a restored item are marked used, so the
            // game's own scrap does not land on top of it.
            int marked = 0;
            // A squared distance under 2.25 means within 1.5 units of a restored item.
            foreach (var sp in UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>())
            {
                var p = sp.transform.position;
                if (saved.Any(i => (new Vector3(i.x, i.y, i.z) - p).sqrMagnitude < 2.25f))
                {
                    sp.spawnUsed = true;
                    marked++;
                }
            }

            // The game's new scrap is scaled down while it spawns.
            _savedMult = __instance.scrapAmountMultiplier;
            // The original is kept for the finalizer, so it comes back even if the spawn throws.
            // Example: 1.2 becomes 0.3 while scrap spawns.
            __instance.scrapAmountMultiplier *= TopUp;
            // Type 4 is blanked to -1 only for the game's spawn. The finalizer puts it back.
            if (__instance.currentDungeonType == 4)
            {
                _savedType = 4;
                __instance.currentDungeonType = -1;
            }
            Plugin.Log.LogInfo($"{rec.levelName}: restoring {saved.Count} item(s); new scrap cut to {TopUp:P0} ({marked} spawn points kept clear).");
            // The coroutine runs over later frames, after the game's own scrap has spawned in the
            // original method.
            __instance.StartCoroutine(Restore(__instance, saved));
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
        [HarmonyFinalizer]
        private static void SpawnScrapFinal(RoundManager __instance)
        {
            // A finalizer runs even when SpawnScrapInLevel throws. The sentinels -1 and
            // int.MinValue mean nothing to put back, and resetting them stops a second call from
            // reapplying.
            if (_savedMult >= 0f) { __instance.scrapAmountMultiplier = _savedMult; _savedMult = -1f; }
            if (_savedType != int.MinValue) { __instance.currentDungeonType = _savedType; _savedType = int.MinValue; }
        }

        /// <summary>
        /// Spawns the saved items on the host, then sends their states and adds their scrap to the
        /// level's value.
        /// </summary>
        private static IEnumerator Restore(RoundManager rm, List<ItemRecord> items)
        {
            var all = StartOfRound.Instance.allItemsList.itemsList;
            var spawned = new List<(NetworkObject net, ItemRecord rec)>();
            int n = 0, lost = 0, moved = 0;

            foreach (var r in items)
            {
                int idx = r.id;
                // The saved index is trusted only if the name still matches. Otherwise the item is
                // found by name and the record is updated.
                if (idx < 0 || idx >= all.Count || all[idx] == null || all[idx].itemName != r.name)
                {
                    idx = all.FindIndex(i => i != null && i.itemName == r.name);
                    if (idx < 0) { lost++; continue; }
                    r.id = idx;
                }
                var item = all[idx];
                if (item.spawnPrefab == null) { lost++; continue; }

                var pos = new Vector3(r.x, r.y, r.z);
                // The item stays put if there is floor within 3 units. Otherwise it goes to floor
                // within 30 units, and failing that to the main entrance.
                if (!NavMesh.SamplePosition(pos, out var hit, 3f, NavMesh.AllAreas))
                {
                    // Gone from the floor it was left on: a short search
                    // outward, then the main entrance.
                    if (NavMesh.SamplePosition(pos, out hit, 30f, NavMesh.AllAreas))
                        pos = hit.position + Vector3.up * 0.2f;
                    else
                        pos = MainEntrance(r.inside);
                    moved++;
                }

                try
                {
                    // The prefab's resting tilt is kept with the saved yaw, 0.05 units above the
                    // floor.
                    var go = UnityEngine.Object.Instantiate(item.spawnPrefab,
                        pos + Vector3.up * 0.05f,
                        Quaternion.Euler(item.restingRotation.x, r.ry, item.restingRotation.z),
                        rm.spawnedScrapContainer);
                    var g = go.GetComponent<GrabbableObject>();
                    g.fallTime = 0f;
                    g.isInFactory = r.inside;
                    // Only scrap carries a value. Other items were saved with 0.
                    if (item.isScrap) g.SetScrapValue(r.value);
                    if (r.hasData) g.LoadItemSaveData(r.data);
                    if (r.battery) g.insertedBattery = new Battery(r.empty, r.charge);
                    ApplyVariant(g, r.mesh, r.mat);
                    // Mirrors Collect, which skips a docked apparatus, so a restored one is never
                    // treated as docked.
                    if (g is LungProp lp) { lp.isLungDocked = false; lp.isLungPowered = false; }
                    // Fields are set before Spawn for the host. Clients get value, battery and
                    // variant from the states sent later.
                    g.NetworkObject.Spawn();
                    spawned.Add((g.NetworkObject, r));
                }
                catch (Exception e)
                {
                    lost++;
                    Plugin.Log.LogWarning($"Could not restore {r.name}: {e.Message}");
                }
                // Example: 400 items at 40 per frame take 10 frames.
                if (++n % PerFrame == 0) yield return null;
            }
            if (lost > 0 || moved > 0)
                Plugin.Log.LogInfo($"Restore: {lost} item(s) could not come back, {moved} moved to the nearest floor.");

            // The item values go to the group once the items have had time
            // to spawn on every client.
            yield return new WaitForSeconds(13f);
            var states = new List<Net.ItemState>();
            float scrap = 0f;
            foreach (var (net, r) in spawned)
            {
                // Items picked up or despawned during the wait are skipped.
                if (net == null || !net.IsSpawned) continue;
                states.Add(new Net.ItemState { Id = net.NetworkObjectId, Value = r.value, Inside = r.inside,
                    Battery = r.battery, Charge = r.charge, Empty = r.empty, Mesh = r.mesh, Mat = r.mat });
                if (all[r.id].isScrap) scrap += r.value;
            }
            // Only scrap counts toward the level's value. Non-scrap still gets its state sent.
            rm.totalScrapValueInLevel += scrap;
            Net.SendItemStates(states, scrap);
        }

        /// <summary>
        /// Negative or out-of-range indices leave the prefab's default. Errors are swallowed.
        /// </summary>
        internal static void ApplyVariant(GrabbableObject g, int mesh, int mat)
        {
            try
            {
                var prop = g.itemProperties;
                if (mesh >= 0 && prop.meshVariants != null && mesh < prop.meshVariants.Length)
                {
                    var mf = g.GetComponent<MeshFilter>();
                    if (mf != null) mf.mesh = prop.meshVariants[mesh];
                }
                if (mat >= 0 && prop.materialVariants != null && mat < prop.materialVariants.Length)
                {
                    var mr = g.GetComponent<MeshRenderer>();
                    if (mr != null) mr.sharedMaterial = prop.materialVariants[mat];
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs on each client for a restored item. Ids not spawned locally are ignored.
        /// </summary>
        internal static void ApplyState(Net.ItemState s)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(s.Id, out var no)) return;
            var g = no.GetComponent<GrabbableObject>();
            if (g == null) return;
            if (g.itemProperties.isScrap) g.SetScrapValue(s.Value);
            g.isInFactory = s.Inside;
            if (s.Battery) g.insertedBattery = new Battery(s.Empty, s.Charge);
            ApplyVariant(g, s.Mesh, s.Mat);
            if (g is LungProp lp) { lp.isLungDocked = false; lp.isLungPowered = false; }
        }

        /// <summary>The moon's main entrance on the side the item was left on.</summary>
        private static Vector3 MainEntrance(bool inside)
        {
            foreach (var et in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
                if (et.entranceId == 0 && et.isEntranceToBuilding != inside && et.entrancePoint != null)
                    return et.entrancePoint.position;
            // Used when no main entrance with a point on the wanted side is found.
            return StartOfRound.Instance.outsideShipSpawnPosition.position;
        }
    }
}
