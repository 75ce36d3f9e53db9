// The start: the host's part, no more. The loader starts the plugin and the menu mod, the game boots as a host
// with one client connected and opens the save, and the crew plays days on one moon until the quota ends.
// Usage: dotnet run --project example -- [save name]
using System;
using System.Linq;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

string save = args.Length > 0 ? args[0] : "LCSaveFile1";
const int Moon = 0;

Chainloader.Start(typeof(PersistentMoons.Plugin), typeof(ModMenu.ModMenuPlugin));
Game.Boot();
GameNetworkManager.Instance.currentSaveFileName = save;
GameNetworkManager.Instance.Start();
StartOfRound.Instance.Start();

void Say(string text) => Console.WriteLine("-- " + text);

void Day(int levelId, int seed, Action onTheMoon = null, int playersDead = 0)
{
    var level = Game.Level(levelId);
    Say($"Day {TimeOfDay.Instance.quotaVariables.deadlineDaysAmount - TimeOfDay.Instance.daysUntilDeadline + 1} of the quota: landing on {level.PlanetName} (seed {seed}).");
    Game.Land(levelId, seed);
    Say($"Landed: {RoundManager.Instance.dungeonGenerator.Generator.DungeonFlow.name}, seed {RoundManager.Instance.dungeonGenerator.Generator.Seed}, " +
        $"{RoundManager.Instance.dungeonGenerator.Generator.CurrentDungeon.AllTiles.Count} tiles, scrap worth {RoundManager.Instance.totalScrapValueInLevel}, " +
        $"power {(RoundManager.Instance.powerOn ? "on" : "off")}, {Object.FindObjectsOfType<Landmine>().Length} mine(s).");
    onTheMoon?.Invoke();
    Say($"Taking off; {Object.FindObjectOfType<Terminal>().groupCredits} credits.");
    Game.TakeOff(playersDead);
    Say($"In orbit; {Object.FindObjectOfType<Terminal>().groupCredits} credits.");
}

// Day 1: the crew leaves things behind.
Day(Moon, 1001, () =>
{
    var scrap = Object.FindObjectsOfType<PhysicsProp>().Where(g => g.itemProperties.isScrap).ToList();
    foreach (var carried in scrap.Take(scrap.Count / 2)) carried.isInShipRoom = true;
    var falling = scrap.Last();
    falling.targetFloorPosition = falling.transform.position;
    falling.transform.position += Vector3.up * 2f;
    falling.reachedFloorTarget = falling.hasHitGround = false;
    Game.Drop("Flashlight", new Vector3(22f, -200f, 3f)).insertedBattery = new Battery(false, 0.4f);
    var mug = Game.Drop("Mug", new Vector3(25f, -200f, -3f), 35);
    mug.GetComponent<MeshFilter>().sharedMesh = mug.itemProperties.meshVariants[2];
    mug.LoadItemSaveData(7);
    Game.Kill(1, new Vector3(12f, 0f, 10f), 30f);
    Object.FindObjectsOfType<DoorLock>().First(d => !d.isLocked).LockDoor();
    Object.FindObjectsOfType<TerminalAccessibleObject>().First(t => t.isBigDoor).SetDoorOpenServerRpc(true);
    Object.FindObjectsOfType<Landmine>().First().hasExploded = true;
    var lung = Object.FindObjectOfType<LungProp>();
    lung.isLungDocked = false;
    lung.transform.position = new Vector3(4f, -200f, 2f);
    RoundManager.Instance.SwitchPower(false);
    RoundManager.Instance.powerOffPermanently = true;
    Say($"The crew left {scrap.Count - scrap.Count / 2} scrap (one still falling), a flashlight at 40%, a striped mug, Client's body, a locked door, an open big door, a spent mine and the pulled apparatus.");
}, playersDead: 1);

// Day 2: the same moon; the crew carries the remains back to the ship.
Day(Moon, 2002, () =>
{
    foreach (var remains in Object.FindObjectsOfType<PersistentMoons.RemainsProp>()) remains.isInShipRoom = true;
    Say($"The crew carried {Object.FindObjectsOfType<PersistentMoons.RemainsProp>().Length} remains back to the ship.");
});

// Day 3: the deadline, at the company; a new quota begins.
Day(3, 3003);

// In orbit, a player opens the menu and presses Forget.
Say("Menu, Forget: " + ModMenu.MenuApi.Press("Persistent Moons", "Forget remembered moons"));

// Day 4: the moon once more, fresh in the new quota.
Day(Moon, 4004);
