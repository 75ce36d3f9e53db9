using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace PersistentMoons
{
    /// <summary>
    /// Generates each moon's interior once per quota and plays the same layout
    /// back on remembered days.
    ///
    /// The host sends a plan for the day (flow, DunGen seed, length) before the
    /// level loads. On a fresh day the generator runs as usual and its inputs
    /// are recorded; on a remembered day the same inputs are written back
    /// before the generator runs. If the replayed facility comes out with a
    /// different tile count, a warning is logged.
    /// </summary>
    [HarmonyPatch]
    internal static class Layout
    {
        /// <summary>
        /// Matched against the day's map seed in GeneratePre, so a plan made for another day is
        /// ignored.
        /// </summary>
        internal static Plan Current;
        internal static bool ReplayingToday;
        /// <summary>
        /// int.MinValue means there is no day seed to put back.
        /// </summary>
        private static int _restoreSeed = int.MinValue;

        private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        // ----- host: plan the day ---------------------------------------------

        /// <summary>
        /// Before the host loads the level, send a plan to every client. On a
        /// fresh day the plan carries only the day; on a remembered day it
        /// names the flow, the seed and the length to replay.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        [HarmonyPrefix]
        private static void LoadNewLevelPre(int randomSeed, SelectableLevel newLevel)
        {
            if (!Plugin.Active || !IsHost) return;
            // Reset on every level load, so nothing from an earlier day carries over.
            Current = null;
            _pending = null;
            _replaying = null;
            ReplayingToday = false;

            // Day is the level's random seed. Clients compare it with randomMapSeed.
            var plan = new Plan { Day = randomSeed };
            var sor = StartOfRound.Instance;
            // Only moons with enemies and scrap, outside challenge files, are replayed.
            if (newLevel != null && newLevel.spawnEnemiesAndScrap && sor != null && !sor.isChallengeFile)
            {
                var rec = State.Find(newLevel.levelID);
                if (rec != null)
                {
                    // A facility on the blocklist is left as the game makes
                    // it and forgotten.
                    if (Plugin.Blocked().Contains(rec.flowName))
                    {
                        Plugin.Log.LogInfo($"{rec.levelName}: {rec.flowName} is on the blocklist; starting fresh.");
                        State.Data.moons.Remove(rec);
                    }
                    else if (FlowIndex(rec.flowName) < 0)
                    {
                        // Its flow is no longer installed: forget it and say so.
                        Plugin.Log.LogWarning($"{rec.levelName}: FACILITY LOST, {rec.flowName} is no longer installed; starting fresh.");
                        State.Data.moons.Remove(rec);
                        // Each lost level is listed once.
                        if (!State.Data.lost.Contains(rec.levelId)) State.Data.lost.Add(rec.levelId);
                    }
                    else
                    {
                        plan.Replay = true;
                        plan.Flow = rec.flowName;
                        plan.DunSeed = rec.dunSeed;
                        plan.Length = rec.length;
                        plan.MapSeed = rec.mapSeed;
                        // A record without doors sends an empty string.
                        plan.Doors = rec.doors ?? "";
                        _replaying = rec;
                    }
                }
            }
            Current = plan;
            ReplayingToday = plan.Replay;
            // Sent before the level loads, so clients have the plan when their generator runs.
            Net.SendLayout(plan);
            Plugin.Log.LogInfo(plan.Replay
                ? $"{newLevel?.PlanetName}: same facility as day {_replaying.firstDay} ({plan.Flow}, seed {plan.DunSeed}, length {plan.Length})."
                : $"{newLevel?.PlanetName}: fresh facility today.");
        }

        // ----- every player: the generation itself -----------------------------

        /// <summary>
        /// Runs just before the dungeon generator. On a remembered day the
        /// planned flow, seed and length are written into the generator; on a
        /// fresh day the host records what the generator is about to use.
        /// </summary>
        [HarmonyPatch(typeof(DunGen.RuntimeDungeon), nameof(DunGen.RuntimeDungeon.Generate))]
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void GeneratePre(DunGen.RuntimeDungeon __instance)
        {
            if (!Plugin.Active) return;
            var rm = RoundManager.Instance;
            var sor = StartOfRound.Instance;
            // Only the round manager's own generator is touched. Other RuntimeDungeon instances
            // generate as usual.
            if (rm == null || sor == null || rm.dungeonGenerator != __instance || rm.currentLevel == null) return;
            var gen = __instance.Generator;

            var plan = Current;
            if (plan == null || plan.Day != sor.randomMapSeed)
            {
                // No plan today (host without the mod, or a plan that did not
                // arrive in time): generate as usual and say why.
                if (!IsHost)
                    Plugin.Log.LogWarning("No layout from the host for today (host without Persistent Moons, or it came late): generating as usual.");
                plan = null;
            }

            if (plan != null && plan.Replay)
            {
                int idx = FlowIndex(plan.Flow);
                if (idx < 0)
                {
                    // The host has a facility this client lacks.
                    Plugin.Log.LogError($"Flow {plan.Flow} not found on this client; generating as usual (the building will not match).");
                    return;
                }
                // This prefix has Priority.Last, so the replayed values are written after other
                // mods' prefixes and are what the generator sees.
                Apply(rm, gen, idx, plan);
                return;
            }

            // Fresh day, on the host: remember what the game makes.
            if (IsHost && gen.DungeonFlow != null && rm.currentLevel.spawnEnemiesAndScrap && !sor.isChallengeFile)
            {
                // Recorded last among prefixes, so the seed and flow are the ones the generator
                // will actually use.
                _pending = new Pending
                {
                    LevelId = rm.currentLevel.levelID,
                    LevelName = rm.currentLevel.PlanetName,
                    Flow = gen.DungeonFlow.name,
                    DunSeed = gen.Seed,
                    Length = gen.LengthMultiplier,
                    MapSeed = sor.randomMapSeed,
                };
                Plugin.Debug($"Recording {_pending.LevelName}: {_pending.Flow}, seed {_pending.DunSeed}, length {_pending.Length}.");
            }
        }

        private static Pending _pending;
        private static MoonRecord _replaying;

        private static void Apply(RoundManager rm, DunGen.DungeonGenerator g, int idx, Plan plan)
        {
            // idx comes from FlowIndex over this same array, so the entry is the recorded flow.
            var flow = rm.dungeonFlowTypes[idx];
            g.DungeonFlow = flow.dungeonFlow;
            rm.currentDungeonType = idx;
            // Without this, the generator would replace the seed written below.
            g.ShouldRandomizeSeed = false;
            g.Seed = plan.DunSeed;
            g.LengthMultiplier = plan.Length;
            // Bounds and the occlusion culler's depth come from the flow.
            if (flow.restrictBounds == Vector3.zero)
            {
                g.RestrictDungeonToBounds = false;
            }
            else
            {
                g.RestrictDungeonToBounds = true;
                // restrictBounds is half the extent. Example: (50,20,50) × 2 × 1.2 gives a box of
                // 120×48×120.
                g.TilePlacementBounds = new Bounds(Vector3.zero, flow.restrictBounds * 2f * rm.currentLevel.factorySizeMultiplier);
            }
            if (StartOfRound.Instance.occlusionCuller != null)
                StartOfRound.Instance.occlusionCuller.AdjacentTileDepth = flow.cullingTileDepth;
            // The flow's ambience where the moon gives it one, the moon's otherwise.
            try
            {
                // The moon's entry whose id matches the flow index, if any, may override the
                // ambience.
                IntWithRarity rarity = null;
                var types = rm.currentLevel.dungeonFlowTypes;
                if (types != null)
                    foreach (var t in types)
                        if (t != null && t.id == idx) { rarity = t; break; }
                if (rarity != null && rarity.overrideLevelAmbience != null)
                    SoundManager.Instance.currentLevelAmbience = rarity.overrideLevelAmbience;
                else if (rm.currentLevel.levelAmbienceClips != null)
                    SoundManager.Instance.currentLevelAmbience = rm.currentLevel.levelAmbienceClips;
            }
            catch (System.Exception e) {
                // An ambience failure is only logged and does not stop the replay.
                Plugin.Debug("ambience: " + e.Message);
            }

            var sor = StartOfRound.Instance;
            // Swapped only when pinning is on and the seeds differ. The day's seed is kept in
            // _restoreSeed.
            if (Plugin.PinMapSeed.Value && sor.randomMapSeed != plan.MapSeed)
            {
                // The first day's map seed is used while the level generates.
                _restoreSeed = sor.randomMapSeed;
                sor.randomMapSeed = plan.MapSeed;
            }
            Plugin.Log.LogInfo($"Replaying {plan.Flow}: seed {plan.DunSeed}, length {plan.Length}{(_restoreSeed != int.MinValue ? $", map seed {plan.MapSeed} while it generates" : "")}.");
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        [HarmonyPostfix, HarmonyPriority(Priority.First)]
        private static void FinishGeneratingPost(RoundManager __instance)
        {
            // Generation is done: the day's own map seed comes back.
            RestoreSeed();
            // The seed is put back before this check, so clients and a disabled mod still get the
            // day's own seed.
            if (!Plugin.Active || !IsHost) return;
            var dungeon = __instance.dungeonGenerator?.Generator?.CurrentDungeon;
            // -1 when there is no dungeon, which never matches a record and is never remembered.
            var tiles = dungeon != null ? dungeon.AllTiles.Count : -1;
            if (_replaying != null)
            {
                _replaying.visits++;
                // A mismatch is only warned about. The replay stands.
                if (tiles != _replaying.tiles)
                    Plugin.Log.LogWarning($"{_replaying.levelName}: the facility came out with {tiles} tiles, {_replaying.tiles} on day {_replaying.firstDay}. An interior mod may have changed.");
                _replaying = null;
                return;
            }
            var p = _pending;
            _pending = null;
            // Nothing is remembered on a replay day, on a client, or without tiles.
            if (p == null || tiles <= 0) return;
            if (Plugin.Blocked().Contains(p.Flow))
            {
                Plugin.Log.LogInfo($"{p.LevelName}: {p.Flow} is on the blocklist; not remembered.");
                return;
            }
            // At most one record per level.
            State.Data.moons.RemoveAll(m => m.levelId == p.LevelId);
            State.Data.moons.Add(new MoonRecord
            {
                levelId = p.LevelId, levelName = p.LevelName, flowName = p.Flow,
                dunSeed = p.DunSeed, length = p.Length, mapSeed = p.MapSeed,
                tiles = tiles, firstDay = DayNumber(), visits = 1,
            });
            Plugin.Log.LogInfo($"{p.LevelName}: remembering {p.Flow} ({tiles} tiles) until the quota ends.");
        }

        internal static void RestoreSeed()
        {
            // Safe to call repeatedly: after the first call it does nothing.
            if (_restoreSeed == int.MinValue) return;
            StartOfRound.Instance.randomMapSeed = _restoreSeed;
            _restoreSeed = int.MinValue;
        }

        internal static int FlowIndex(string name)
        {
            var rm = RoundManager.Instance;
            // -1 when there is no round manager or flow list, or the name is empty.
            if (rm == null || rm.dungeonFlowTypes == null || string.IsNullOrEmpty(name)) return -1;
            return System.Array.FindIndex(rm.dungeonFlowTypes,
                t => t != null && t.dungeonFlow != null && t.dungeonFlow.name == name);
        }

        internal static int DayNumber()
        {
            var tod = TimeOfDay.Instance;
            if (tod == null) return 0;
            int total = tod.quotaVariables.deadlineDaysAmount;
            // Example: with a 3-day deadline, 3 days left gives day 1. 0 left would give 4, which
            // is clamped to 3.
            return Mathf.Clamp(total - tod.daysUntilDeadline + 1, 1, total);
        }

        /// <summary>
        /// What the host wants the group to generate: which interior flow, and
        /// the seed and length the generator should use.
        /// </summary>
        internal sealed class Plan
        {
            /// <summary>
            /// The map seed of the day this plan was made for.
            /// </summary>
            public int Day;
            public bool Replay;
            public string Flow;
            public int DunSeed;
            public float Length;
            public int MapSeed;
            public string Doors;
        }

        /// <summary>A fresh day's generator inputs, kept until the level is done.</summary>
        private sealed class Pending
        {
            public int LevelId;
            public string LevelName;
            public string Flow;
            public int DunSeed;
            public float Length;
            public int MapSeed;
        }
    }
}
