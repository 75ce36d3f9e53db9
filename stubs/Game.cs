// Stand-in for the game's own classes: plain fields, and methods that do only what the plugin reads back.
// The rolls use StartOfRound.randomMapSeed. Patched methods are not inlined, so Harmony's patches are always
// reached, and keep the parameter names that the patches bind.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public int currentSuitID;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public bool inShipPhase = true, shipHasLanded, isChallengeFile;
    public int randomMapSeed;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels;
    public AdjacentRoomCulling occlusionCuller;
    public AllItemsList allItemsList;
    public int collidersAndRoomMaskAndDefault = 2305;
    public List<GameObject> playerRagdolls = new();
    public UnlockablesList unlockablesList;
    public Transform outsideShipSpawnPosition;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ShipHasLeft() => shipHasLanded = false;
    [MethodImpl(MethodImplOptions.NoInlining)] public void PassTimeToNextDay() => TimeOfDay.Instance.daysUntilDeadline--;
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnShipLandedMiscEvents() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ResetShip() { }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public RuntimeDungeon dungeonGenerator;
    public SelectableLevel currentLevel;
    public IndexedDungeonFlow[] dungeonFlowTypes;
    public int currentDungeonType = -1;
    public List<GameObject> spawnedSyncedObjects = new();
    public float scrapAmountMultiplier = 1f, totalScrapValueInLevel;
    public Transform spawnedScrapContainer;
    public bool powerOffPermanently, powerOn = true;
    public GameObject landminePrefab;

    private void Awake() => Instance = this;
    private System.Random Roll() => new(StartOfRound.Instance.randomMapSeed);

    // The interior is picked by the level's rarities, from the seed; the generator gets its flow, seed and length.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        // Unlike the game's LoadNewLevel, this one does not go on to generate the interior; it
        // only gives the generator its inputs.
        currentLevel = newLevel;
        StartOfRound.Instance.currentLevel = newLevel;
        totalScrapValueInLevel = 0f;
        powerOffPermanently = false;
        SwitchPower(true);
        var rng = new System.Random(randomSeed);
        int roll = rng.Next(newLevel.dungeonFlowTypes.Sum(t => t.rarity));
        currentDungeonType = newLevel.dungeonFlowTypes.First(t => (roll -= t.rarity) < 0).id;
        var g = dungeonGenerator.Generator;
        g.DungeonFlow = dungeonFlowTypes[currentDungeonType].dungeonFlow;
        g.ShouldRandomizeSeed = false;
        g.Seed = rng.Next();
        g.LengthMultiplier = newLevel.factorySizeMultiplier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void FinishGeneratingLevel() { }

    // Scrap on the unused spawn points, as many as the multiplier allows, worth what the roll gives.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var rng = Roll();
        var free = FindObjectsOfType<RandomScrapSpawn>().Where(s => !s.spawnUsed).OrderBy(s => s.transform.position.x).ToList();
        var scrap = StartOfRound.Instance.allItemsList.itemsList.Where(i => i.isScrap && i.minValue > 0).ToList();
        int n = Math.Min(free.Count, (int)Math.Round(free.Count * scrapAmountMultiplier));
        for (int i = 0; i < n; i++)
        {
            var spot = free[rng.Next(free.Count)];
            free.Remove(spot);
            spot.spawnUsed = true;
            // Each scrap item is picked with equal odds, whereas the game weights the level's own
            // scrap list by rarity.
            var item = scrap[rng.Next(scrap.Count)];
            var g = Instantiate(item.spawnPrefab, spot.transform.position, Quaternion.identity, spawnedScrapContainer).GetComponent<GrabbableObject>();
            g.isInFactory = true;
            g.SetScrapValue(rng.Next(item.minValue, item.maxValue));
            totalScrapValueInLevel += g.scrapValue;
            g.NetworkObject.Spawn();
        }
    }

    // A mine on about every third tile.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnMapObjects()
    {
        var rng = Roll();
        foreach (var tile in dungeonGenerator.Generator.CurrentDungeon.AllTiles)
            if (rng.Next(3) == 0)
                Instantiate(landminePrefab, tile.transform.position + new Vector3(rng.Next(-4, 5), 0f, rng.Next(-4, 5)), Quaternion.identity, tile.transform)
                    .GetComponent<NetworkObject>().Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLockedDoors()
    {
        var rng = Roll();
        foreach (var d in FindObjectsOfType<DoorLock>().OrderBy(d => d.transform.position.x))
            if (rng.Next(3) == 0) d.LockDoor();
    }

    // Every big door gets a code and starts shut.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBigDoorCodes()
    {
        var rng = Roll();
        foreach (var t in FindObjectsOfType<TerminalAccessibleObject>().Where(t => t.isBigDoor).OrderBy(t => t.transform.position.x))
        {
            t.objectCode = $"{(char)('a' + rng.Next(26))}{rng.Next(10)}";
            t.SetDoorOpenServerRpc(false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSteamValveTimes() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPowerOffAtStart()
    {
        if (Roll().Next(10) == 0) SwitchPower(false);
    }

    /// <summary>
    /// Only sets the flag, whereas the game also tells the clients and switches the lights.
    /// </summary>
    public void SwitchPower(bool on) => powerOn = on;

    // Everything not in the ship goes; with despawnAllItems, everything.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DespawnPropsAtEndOfRound(bool despawnAllItems = false)
    {
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (despawnAllItems || !g.isInShipRoom)
            {
                if (g.NetworkObject != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
                else Destroy(g.gameObject);
            }
        foreach (var body in FindObjectsOfType<DeadBodyInfo>()) Destroy(body.gameObject);
        spawnedSyncedObjects.Clear();
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName = "LCSaveFile1";
    private void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
    /// <summary>
    /// Writes nothing, whereas the game's SaveGame stores the save through ES3.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveGame() { }
}

public class QuotaSettings { public int deadlineDaysAmount = 3; }

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public QuotaSettings quotaVariables = new();
    public int daysUntilDeadline = 3;
    private void Awake() => Instance = this;
    /// <summary>
    /// Only resets the days, whereas the game's version also raises the quota and resets its
    /// fulfilled amount and the time until the deadline.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetNewProfitQuota() => daysUntilDeadline = quotaVariables.deadlineDaysAmount;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    private void Awake() => Instance = this;

    // Each dead body costs a fifth of the credits before, a recovered (insured) one less; never below 60.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyPenalty(int playersDead, int bodiesInsured)
    {
        var t = FindObjectOfType<Terminal>();
        int before = t.groupCredits, floor = Math.Min(before, 60);
        for (int i = 0; i < playersDead; i++)
            t.groupCredits = Math.Max(floor, t.groupCredits - (int)(before * (i < bodiesInsured ? 0.08f : 0.2f)));
    }

    /// <summary>
    /// Prints the tip to the console with each line break shown as a bar, whereas the game shows it
    /// on the HUD.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") =>
        Console.WriteLine($"[Tip] {headerText}: {bodyText.Replace("\n", " | ")}");
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits = 1000, numberOfItemsInDropship;

    /// <summary>
    /// A plain method in this stub: it changes only this terminal, not every client's terminal as
    /// the game's client RPC does.
    /// </summary>
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public LevelAmbienceLibrary currentLevelAmbience;
    private void Awake() => Instance = this;
}

public class LevelAmbienceLibrary : ScriptableObject { }
public class ItemGroup : ScriptableObject { }
public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }
public class UnlockableItem { public string unlockableName; public Material suitMaterial; }
public class UnlockablesList : ScriptableObject { public List<UnlockableItem> unlockables = new(); }
public class IntWithRarity { public int id, rarity; public LevelAmbienceLibrary overrideLevelAmbience; }
public class IndexedDungeonFlow { public DungeonFlow dungeonFlow; public Vector3 restrictBounds; public int cullingTileDepth = 4; }

public class SelectableLevel : ScriptableObject
{
    public int levelID;
    public string PlanetName;
    public bool spawnEnemiesAndScrap = true;
    public IntWithRarity[] dungeonFlowTypes;
    public float factorySizeMultiplier = 1f;
    public LevelAmbienceLibrary levelAmbienceClips;
}

public class Item : ScriptableObject
{
    public string itemName;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, itemSpawnsOnGround = true, saveItemVariable, requiresBattery;
    public int minValue, maxValue, floorYOffset;
    public float weight = 1f, verticalOffset;
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public Material[] materialVariants = Array.Empty<Material>();
    public Vector3 restingRotation;
    public List<ItemGroup> spawnPositionTypes = new();
}

public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, isHeld, isInShipRoom, isInElevator, isInFactory, deactivated;
    public bool reachedFloorTarget = true, hasHitGround = true;
    public Vector3 targetFloorPosition;
    public float fallTime = 1f;
    public int scrapValue;
    public Battery insertedBattery;
    private int _saveData;

    /// <summary>
    /// The game also updates the item's scan node text; this stub changes only the field.
    /// </summary>
    public void SetScrapValue(int setValueTo) => scrapValue = setValueTo;
    /// <summary>
    /// In this stub the base class keeps and returns the loaded value, whereas in the game the base
    /// returns 0 and its LoadItemSaveData keeps nothing.
    /// </summary>
    public virtual int GetItemDataToSave() => _saveData;
    public virtual void LoadItemSaveData(int saveData) => _saveData = saveData;
}

public class PhysicsProp : GrabbableObject { }
public class RagdollGrabbableObject : GrabbableObject { public DeadBodyInfo ragdoll; }
public class LungProp : GrabbableObject { public bool isLungDocked = true, isLungPowered = true; }
public class VehicleController : NetworkBehaviour { }

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public bool isInShip, detachedHead;
    public Transform detachedHeadObject;
    public Rigidbody[] bodyParts;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    /// <summary>
    /// The lock-pick time is ignored here, whereas the game keeps it as the time left to pick the
    /// lock.
    /// </summary>
    public void LockDoor(float timeToLockPick = 30f) => isLocked = true;
    public void UnlockDoor() => isLocked = false;
}

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
    public string objectCode;
    private bool isDoorOpen;
    /// <summary>
    /// Sets the state at once and moves nothing, whereas in the game this is a server RPC that
    /// opens or shuts the door on every client.
    /// </summary>
    public void SetDoorOpenServerRpc(bool open) => isDoorOpen = open;
}

public class Landmine : NetworkBehaviour { public bool hasExploded; }
public class RandomScrapSpawn : MonoBehaviour { public bool spawnUsed; }
public class EntranceTeleport : NetworkBehaviour { public int entranceId; public bool isEntranceToBuilding; public Transform entrancePoint; }
public class ScanNodeProperties : MonoBehaviour { public string headerText, subText; public int scrapValue, nodeType; }
