global using System.Linq;
global using PersistentMoons;
global using StandIn;
global using UnityEngine;
global using Xunit;
global using Object = UnityEngine.Object;
using System;
using System.IO;
using BepInEx.Bootstrap;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The plugin is loaded once per run, as the loader starts it, from a .cfg that sets DebugLog; every test gets
// a fresh stand-in world (a host with one client), a save of its own and the settings at their defaults.
public abstract class World
{
    protected static readonly StringWriter LoadLog = new();
    protected readonly StringWriter Log = new();

    static World()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("moons").FullName);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/zenlebex.lethalcompany.persistentmoons.cfg", "[Advanced]\nDebugLog = true\n");
        Console.SetOut(LoadLog);
        Chainloader.Start(typeof(Plugin), typeof(ModMenu.ModMenuPlugin));
    }

    protected World()
    {
        Console.SetOut(Log);
        Plugin.Enabled.Value = true;
        Plugin.FlowBlocklist.Value = "";
        OpenSave("Save" + Guid.NewGuid().ToString("N"));
    }

    // The game boots as the host and opens the save.
    protected static void OpenSave(string save)
    {
        Game.Boot();
        GameNetworkManager.Instance.currentSaveFileName = save;
        GameNetworkManager.Instance.Start();
        StartOfRound.Instance.Start();
    }

    protected static DunGen.DungeonGenerator Gen => RoundManager.Instance.dungeonGenerator.Generator;
    protected static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();

    // A day on the moon: land, let the crew act, take off.
    protected static void Day(int levelId, int seed, Action crew = null, int playersDead = 0)
    {
        Game.Land(levelId, seed);
        crew?.Invoke();
        Game.TakeOff(playersDead);
    }
}
