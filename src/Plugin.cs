/*
 * BepInEx entry point. Awake binds four config entries, then looks through the loaded plugins for
 * one whose key or name contains "labyrinthian". If one is found, it marks itself disabled and
 * returns before any Harmony patch is applied. Otherwise it patches six classes and hooks into the
 * mod menu when that plugin is loaded. Patched code checks Active at run time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace PersistentMoons;

[BepInPlugin("zenlebex.lethalcompany.persistentmoons", "Persistent Moons", "0.1.2")]
[BepInDependency("zenlebex.lethalcompany.modmenu", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("imabatby.lethallevelloader", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    internal static BepInEx.Logging.ManualLogSource Log;
    internal static bool Disabled;
    internal static string DisabledReason;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<string> FlowBlocklist;
    internal static ConfigEntry<bool> PinMapSeed;
    internal static ConfigEntry<bool> DebugLog;

    private readonly Harmony _harmony = new("zenlebex.lethalcompany.persistentmoons");

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Remember moons until the quota ends (host decides; everyone needs the mod).");
        FlowBlocklist = Config.Bind("General", "FlowBlocklist", "", "Comma-separated dungeon flow names that are never remembered: a moon with one of these interiors starts fresh every day.");
        PinMapSeed = Config.Bind("Advanced", "PinMapSeedDuringGeneration", true,
            "While a remembered interior generates, use the first day's map seed, so interior mods that roll their layout from it (The Complex) come back the same. Scrap, hazards and monsters still roll from the day's own seed.");
        DebugLog = Config.Bind("Advanced", "DebugLog", false, "Extra log lines.");

        // A mod that remembers moons its own way turns this one off; it is
        // matched by its key and by its name.
        foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
        {
            string pn = kv.Value?.Metadata?.Name ?? "";
            // The match is a case-insensitive substring check, so any key or name containing the
            // word turns the mod off.
            if (kv.Key.IndexOf("labyrinthian", StringComparison.OrdinalIgnoreCase) >= 0
                || pn.IndexOf("Labyrinthian", StringComparison.OrdinalIgnoreCase) >= 0)
            { Disabled = true; DisabledReason = $"{pn} ({kv.Key}) is loaded and remembers moons its own way"; }
        }
        if (Disabled) { Log.LogWarning($"Persistent Moons is off: {DisabledReason}."); return; }
        // Switching off in the config still applies the patches. Active reads Enabled.Value on
        // every call, so the patched code follows the current setting.
        if (!Enabled.Value) Log.LogInfo("Persistent Moons is switched off in the config.");
        _harmony.PatchAll(typeof(Layout));
        _harmony.PatchAll(typeof(SaveHooks));
        _harmony.PatchAll(typeof(Items));
        _harmony.PatchAll(typeof(Facility));
        _harmony.PatchAll(typeof(Remains));
        _harmony.PatchAll(typeof(Summary));
        // The menu dependency is soft, so MenuHooks is touched only when that plugin's key is
        // present.
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            MenuHooks.Register();
        Log.LogInfo("Persistent Moons 0.1.2 loaded.");
    }

    internal static bool Active => !Disabled && Enabled.Value;

    /// <summary>
    /// Builds a new case-insensitive set on each call. For " Foo, ,bar ", the blank entry is
    /// dropped and the set is {"Foo", "bar"}.
    /// </summary>
    internal static HashSet<string> Blocked() =>
        new((FlowBlocklist.Value ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Extra log lines go out only while DebugLog is on.
    /// </summary>
    internal static void Debug(string s) { if (DebugLog.Value) Log.LogInfo(s); }
}
