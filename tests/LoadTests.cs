/*
 * Tests plugin start-up: the config file it writes, the single prefix it puts on LoadNewLevel, and
 * that it stays off when another interior-remembering plugin is loaded.
 */
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace Tests;

/// <summary>
/// A plugin with the GUID someone.LABYRINTHIAN, whose presence turns Persistent Moons off in the
/// test below.
/// </summary>
[BepInPlugin("someone.LABYRINTHIAN", "Interiors", "1.0.0")]
public class LabyrinthLike : BaseUnityPlugin { }

public class LoadTests : World
{
    /// <summary>
    /// Counts the prefixes on LoadNewLevel that are owned by the plugin's Harmony id.
    /// </summary>
    private static int PluginPrefixes() =>
        Harmony.GetPatchInfo(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))).Prefixes.Count(p => p.owner == "zenlebex.lethalcompany.persistentmoons");

    [Fact]
    public void LoaderStartsThePluginWithItsSettingsAndPatches()
    {
        Assert.Contains("[Info:Persistent Moons] Persistent Moons 0.1.2 loaded.", LoadLog.ToString());
        Assert.True(Plugin.DebugLog.Value);
        var cfg = File.ReadAllText("BepInEx/config/zenlebex.lethalcompany.persistentmoons.cfg");
        Assert.Contains("Enabled = true", cfg);
        Assert.Contains("FlowBlocklist = ", cfg);
        Assert.Contains("PinMapSeedDuringGeneration = true", cfg);
        Assert.Equal(1, PluginPrefixes());
    }

    [Fact]
    public void AnotherMoonRememberingPluginTurnsItOffWithNoPatches()
    {
        // Keeps the config entries so the finally block can restore them.
        var settings = (Plugin.Enabled, Plugin.FlowBlocklist, Plugin.PinMapSeed, Plugin.DebugLog);
        try
        {
            Chainloader.Start(typeof(LabyrinthLike), typeof(Plugin));
            Assert.False(Plugin.Active);
            // Starting again while inactive adds no second prefix.
            Assert.Equal(1, PluginPrefixes());
            Assert.Contains("Persistent Moons is off: Interiors (someone.LABYRINTHIAN) is loaded", Log.ToString());
        }
        finally
        {
            // Unregisters the other plugin and clears the disabled flag, so later tests run with
            // the plugin on.
            Chainloader.PluginInfos.Remove("someone.LABYRINTHIAN");
            Plugin.Disabled = false;
            (Plugin.Enabled, Plugin.FlowBlocklist, Plugin.PinMapSeed, Plugin.DebugLog) = settings;
        }
    }

    [Fact]
    public void SwitchedOffInTheConfigRemembersNothing()
    {
        // The Enabled setting is written back to the config file, as the last assertion checks.
        Plugin.Enabled.Value = false;
        Day(0, 1);
        Assert.Empty(State.Data.moons);
        Assert.Contains("Enabled = false", File.ReadAllText("BepInEx/config/zenlebex.lethalcompany.persistentmoons.cfg"));
    }
}
