// Stand-in for the game's scenes and content, and its entry for the example and the tests: Boot builds a fresh
// scene (a host with one client connected, or that client, which gets the host's spawned objects again under
// the same ids, as replication would), Land and TakeOff call the game's methods in the game's order, and the
// crew's few acts (dropping an item, dying) are here too.
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        private static GameObject _prefabs, _outside;
        private static uint _hash;

        public static SelectableLevel Level(int levelId) => StartOfRound.Instance.levels.First(l => l.levelID == levelId);

        // A game object kept out of the scene, as a prefab is; a network prefab when it has a NetworkObject.
        private static GameObject Prefab(string name, params Type[] parts)
        {
            var go = Child(_prefabs, name, Vector3.zero, parts);
            if (go.GetComponent<NetworkObject>() is NetworkObject n)
            {
                n.GlobalObjectIdHash = ++_hash;
                NetworkManager.Singleton.AddNetworkPrefab(go);
            }
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at, params Type[] parts)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            foreach (var t in parts) go.AddComponent(t);
            return go;
        }

        private static Item AddItem(string name, Type kind, int minValue, int maxValue)
        {
            var item = new Item { name = name, itemName = name, isScrap = maxValue > 0, minValue = minValue, maxValue = maxValue };
            item.spawnPrefab = Prefab(name, typeof(NetworkObject), kind);
            item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
            StartOfRound.Instance.allItemsList.itemsList.Add(item);
            return item;
        }

        private static GameObject TilePrefab(string name, bool start, bool bigDoor, int spawns)
        {
            var tile = Prefab(name, typeof(Tile));
            var floor = tile.AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(DungeonGenerator.TileSize, 1f, DungeonGenerator.TileSize);
            Child(tile, "Door", new Vector3(DungeonGenerator.TileSize / 2f, 0f, 0f), typeof(DoorLock));
            for (int i = 0; i < spawns; i++) Child(tile, "Scrap spawn", new Vector3(-6f + 6f * i, 0f, -5f + 4f * i), typeof(RandomScrapSpawn));
            if (bigDoor) Child(tile, "Big door", new Vector3(0f, 0f, 8f), typeof(TerminalAccessibleObject)).GetComponent<TerminalAccessibleObject>().isBigDoor = true;
            if (start)
            {
                var main = Child(tile, "Main entrance", new Vector3(-8f, 0f, 0f), typeof(EntranceTeleport)).GetComponent<EntranceTeleport>();
                main.entrancePoint = Child(main.gameObject, "Point", new Vector3(1f, 0f, 0f)).transform;
                var lung = Object.Instantiate(StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Apparatus").spawnPrefab, tile.transform, false);
                lung.transform.localPosition = new Vector3(6f, 0f, 6f);
            }
            return tile;
        }

        // A fresh scene and content. clientId 0 is the host, with client 1 connected; any other id starts that
        // client, which spawns again what the host has spawned and is handed what the host sent it.
        public static void Boot(ulong clientId = 0)
        {
            var host = NetworkManager.Singleton;
            var replicate = clientId == 0 || host == null ? new List<(ulong, uint, Vector3, Quaternion)>()
                : host.SpawnManager.SpawnedObjects.Values.Select(o => (o.NetworkObjectId, o.GlobalObjectIdHash, o.transform.position, o.transform.rotation)).ToList();
            if (clientId == 0) CustomMessagingManager.Wire.Clear();
            Engine.Reset();
            _hash = 0;
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);

            var sys = new GameObject("Systems");
            var nm = sys.AddComponent<NetworkManager>();
            // Real Netcode gives IsServer, LocalClientId and ConnectedClientsIds no public
            // setters; they follow from starting a host or a client. Here they are simply
            // assigned, so no transport or connection lies behind them.
            nm.IsServer = clientId == 0;
            nm.LocalClientId = clientId;
            nm.ConnectedClientsIds = clientId == 0 ? new List<ulong> { 0, 1 } : new List<ulong> { clientId };
            var sor = sys.AddComponent<StartOfRound>();
            var rm = sys.AddComponent<RoundManager>();
            sys.AddComponent<GameNetworkManager>();
            sys.AddComponent<TimeOfDay>();
            sys.AddComponent<HUDManager>();
            sys.AddComponent<Terminal>();
            sys.AddComponent<SoundManager>();
            sor.occlusionCuller = sys.AddComponent<AdjacentRoomCulling>();
            sor.outsideShipSpawnPosition = Child(sys, "Ship", new Vector3(0f, 0f, -40f)).transform;
            rm.spawnedScrapContainer = Child(sys, "Scrap", Vector3.zero).transform;
            rm.dungeonGenerator = Child(sys, "Dungeon generator", Vector3.zero, typeof(RuntimeDungeon)).GetComponent<RuntimeDungeon>();
            rm.dungeonGenerator.Generator.Origin = new Vector3(0f, -200f, 0f);

            sor.allPlayerScripts = new[] { "Host", "Client" }.Select((n, i) => Child(sys, n, Vector3.zero, typeof(PlayerControllerB)).GetComponent<PlayerControllerB>()).ToArray();
            for (int i = 0; i < 2; i++) { sor.allPlayerScripts[i].playerUsername = i == 0 ? "Host" : "Client"; sor.allPlayerScripts[i].currentSuitID = 1 - i; }
            sor.localPlayerController = sor.allPlayerScripts[clientId == 0 ? 0 : 1];
            sor.unlockablesList = new UnlockablesList();
            foreach (var suit in new[] { "Orange suit", "Green suit" })
                sor.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suit, suitMaterial = new Material { name = suit } });

            sor.allItemsList = new AllItemsList();
            AddItem("Flashlight", typeof(PhysicsProp), 0, 0).requiresBattery = true;
            AddItem("Large axle", typeof(PhysicsProp), 30, 60);
            AddItem("Brass bell", typeof(PhysicsProp), 40, 80);
            var mug = AddItem("Mug", typeof(PhysicsProp), 20, 40);
            mug.saveItemVariable = true;
            mug.meshVariants = new[] { "Mug", "Mug (cracked)", "Mug (striped)" }.Select(n => new Mesh { name = n }).ToArray();
            mug.spawnPrefab.AddComponent<MeshFilter>().sharedMesh = mug.meshVariants[0];
            mug.spawnPrefab.AddComponent<MeshRenderer>();
            AddItem("Apparatus", typeof(LungProp), 0, 80);
            var body = AddItem("Body", typeof(RagdollGrabbableObject), 0, 0).spawnPrefab;
            body.AddComponent<BoxCollider>().isTrigger = true;
            body.AddComponent<AudioSource>();
            Child(body, "Scan node", Vector3.zero, typeof(ScanNodeProperties));

            // The ragdoll: a hierarchy of named bones, each with a Rigidbody part.
            var ragdoll = Prefab("PlayerRagdoll", typeof(DeadBodyInfo));
            var spine = Child(ragdoll, "spine", new Vector3(0f, 0.3f, 0f), typeof(Rigidbody), typeof(BoxCollider));
            spine.GetComponent<BoxCollider>().isTrigger = true;
            var bones = new[] { spine, Child(spine, "head", new Vector3(0f, 0.3f, 0.6f), typeof(Rigidbody)),
                Child(spine, "arm.L", new Vector3(-0.4f, 0f, 0.3f), typeof(Rigidbody)), Child(spine, "arm.R", new Vector3(0.4f, 0f, 0.3f), typeof(Rigidbody)),
                Child(spine, "leg.L", new Vector3(-0.2f, -0.1f, -0.6f), typeof(Rigidbody)), Child(spine, "leg.R", new Vector3(0.2f, -0.1f, -0.6f), typeof(Rigidbody)) };
            ragdoll.GetComponent<DeadBodyInfo>().bodyParts = bones.Select(b => b.GetComponent<Rigidbody>()).ToArray();
            Child(ragdoll, "mesh", Vector3.zero, typeof(SkinnedMeshRenderer));
            sor.playerRagdolls.Add(ragdoll);

            var mine = Prefab("Landmine", typeof(NetworkObject));
            Child(mine, "Landmine", Vector3.zero, typeof(Landmine));
            rm.landminePrefab = mine;

            rm.dungeonFlowTypes = new[]
            {
                new IndexedDungeonFlow { dungeonFlow = new DungeonFlow { name = "Level1Flow", Tiles = new[] {
                    TilePrefab("Facility start", true, false, 2), TilePrefab("Facility hall", false, false, 3), TilePrefab("Facility vault", false, true, 1) } } },
                new IndexedDungeonFlow { dungeonFlow = new DungeonFlow { name = "Level2Flow", BaseTileCount = 5, Tiles = new[] {
                    TilePrefab("Mansion start", true, false, 1), TilePrefab("Mansion room", false, true, 2) } }, restrictBounds = new Vector3(100f, 30f, 100f) },
            };
            var ambience = new LevelAmbienceLibrary { name = "Moon ambience" };
            sor.levels = new[]
            {
                new SelectableLevel { levelID = 0, PlanetName = "41 Experimentation", levelAmbienceClips = ambience, dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 300 }, new IntWithRarity { id = 1, rarity = 100 } } },
                new SelectableLevel { levelID = 1, PlanetName = "220 Assurance", factorySizeMultiplier = 1.2f, levelAmbienceClips = ambience, dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 100 }, new IntWithRarity { id = 1, rarity = 100, overrideLevelAmbience = new LevelAmbienceLibrary { name = "Mansion ambience" } } } },
                new SelectableLevel { levelID = 3, PlanetName = "71 Gordion", spawnEnemiesAndScrap = false, dungeonFlowTypes = new[] { new IntWithRarity { id = 0, rarity = 1 } } },
            };

            foreach (var (id, hash, pos, rot) in replicate)
                if (NetworkManager.PrefabsByHash.TryGetValue(hash, out var prefab))
                    Object.Instantiate(prefab, pos, rot, rm.spawnedScrapContainer).GetComponent<NetworkObject>().SpawnAs(id);
        }

        // The landing, in the game's order, then the frame loop long enough for what the landing starts.
        public static void Land(int levelId, int seed)
        {
            var sor = StartOfRound.Instance;
            var rm = RoundManager.Instance;
            var server = NetworkManager.Singleton.IsServer;
            sor.randomMapSeed = seed;
            sor.inShipPhase = false;
            _outside = new GameObject("Outside");
            var ground = _outside.AddComponent<BoxCollider>();
            ground.center = new Vector3(0f, -0.5f, 0f);
            ground.size = new Vector3(120f, 1f, 120f);
            var main = Child(_outside, "Main entrance", new Vector3(0f, 0f, 40f), typeof(EntranceTeleport)).GetComponent<EntranceTeleport>();
            main.isEntranceToBuilding = true;
            main.entrancePoint = Child(main.gameObject, "Point", new Vector3(0f, 0f, -1f)).transform;

            rm.LoadNewLevel(seed, Level(levelId));
            rm.dungeonGenerator.Generate();
            foreach (var n in rm.dungeonGenerator.Generator.CurrentDungeon.GetComponentsInChildren<NetworkObject>())
                if (server) { n.Spawn(); rm.spawnedSyncedObjects.Add(n.gameObject); }
                else Object.Destroy(n.gameObject);
            rm.FinishGeneratingLevel();
            if (server && rm.currentLevel.spawnEnemiesAndScrap)
            {
                rm.SpawnScrapInLevel();
                rm.SpawnMapObjects();
            }
            rm.SetLockedDoors();
            rm.SetBigDoorCodes();
            rm.SetSteamValveTimes();
            rm.SetPowerOffAtStart();
            Engine.Run(5f);
            sor.shipHasLanded = true;
            sor.OnShipLandedMiscEvents();
            Engine.Run(20f);
        }

        // The take-off, in the game's order: the moon's scene goes once its props are despawned.
        public static void TakeOff(int playersDead = 0, int bodiesInsured = 0)
        {
            var sor = StartOfRound.Instance;
            sor.ShipHasLeft();
            RoundManager.Instance.DespawnPropsAtEndOfRound(false);
            HUDManager.Instance.ApplyPenalty(playersDead, bodiesInsured);
            Object.Destroy(RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.gameObject);
            Object.Destroy(_outside);
            sor.inShipPhase = true;
            sor.PassTimeToNextDay();
            GameNetworkManager.Instance.SaveGame();
            if (TimeOfDay.Instance.daysUntilDeadline <= 0) TimeOfDay.Instance.SetNewProfitQuota();
            Engine.Run(5f);
        }

        // An item the crew drops where it stands.
        public static GrabbableObject Drop(string itemName, Vector3 at, int value = 0)
        {
            var item = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == itemName);
            var g = Object.Instantiate(item.spawnPrefab, at, Quaternion.Euler(item.restingRotation), RoundManager.Instance.spawnedScrapContainer).GetComponent<GrabbableObject>();
            g.isInFactory = at.y < -100f;
            g.SetScrapValue(value);
            g.NetworkObject.Spawn();
            return g;
        }

        // A player dies: the ragdoll lies where it fell, with its body item.
        public static DeadBodyInfo Kill(int player, Vector3 at, float yaw)
        {
            var sor = StartOfRound.Instance;
            var dbi = Object.Instantiate(sor.playerRagdolls[0], at, Quaternion.Euler(0f, yaw, 0f), null).GetComponent<DeadBodyInfo>();
            dbi.playerScript = sor.allPlayerScripts[player];
            dbi.playerObjectId = player;
            ((RagdollGrabbableObject)Drop("Body", at)).ragdoll = dbi;
            return dbi;
        }
    }
}
