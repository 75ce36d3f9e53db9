using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PersistentMoons
{
    /// <summary>
    /// Registers PersistentMoons' controls with Mod Menu, in a tab of its own.
    ///
    /// Mod Menu is not a hard dependency: the calls into it are kept in
    /// methods that are not inlined, so this class is only loaded when it is
    /// reached.
    ///
    /// Every control maps onto an existing setting in Plugin.cs: enabling the
    /// mod, the facilities a blocklist refuses, pinning the map seed and the
    /// debug log, plus a button that forgets every remembered moon.
    /// </summary>
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "modmaker.lethalcompany.modmenu";
        private const string Tab = "Persistent Moons";

        /// <summary>
        /// Not inlined, so Mod Menu's types are only resolved when Register itself runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            ModMenu.MenuApi.Button(Tab, "Forget remembered moons", Forget, server: true, executable: true,
                disabled: () =>
                {
                    var sor = StartOfRound.Instance;
                    if (sor == null || sor.localPlayerController == null) return "not in a game";
                    // Only in the ship phase, between landings.
                    if (!sor.inShipPhase) return "in orbit only";
                    // null leaves the button enabled.
                    return State.Data.moons.Count == 0 ? "no moons remembered yet" : null;
                },
                tooltip: "every moon this quota is fresh again, as after a new quota");
            ModMenu.MenuApi.Toggle(Tab, "Remember moons",
                getter: () => Plugin.Enabled.Value,
                setter: on => { Plugin.Enabled.Value = on; return on ? "moons are remembered until the quota ends" : "moons are fresh every day"; },
                server: true, executable: false,
                tooltip: "host: General > Enabled, from the next landing");

            // The settings rows have a try of their own, so an older Mod Menu without them still
            // keeps the button and toggle.
            try { RegisterSettings(); }
            catch (Exception e) { Plugin.Log.LogInfo("Persistent Moons: settings rows need Mod Menu 0.3.6 or later (" + e.GetType().Name + ")"); }
        }

        /// <summary>
        /// Not inlined, so a missing Setting API fails when this is called, inside Register's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RegisterSettings()
        {
            ModMenu.MenuApi.Setting(Tab, Plugin.FlowBlocklist, "Never remember interiors", server: true,
                tooltip: "host: dungeon flow names, comma-separated; a moon with one of these starts fresh every day (Enter on nothing clears it)");
            ModMenu.MenuApi.Setting(Tab, Plugin.PinMapSeed, "Pin the map seed", server: true,
                tooltip: "host: a remembered interior generates from the first day's seed, so layout mods like The Complex come back the same");
            ModMenu.MenuApi.Setting(Tab, Plugin.DebugLog, "Debug log", server: false, tooltip: "extra log lines, on your game");
        }

        /// <summary>Forgets every remembered moon and, when a save file is
        /// open, writes it.</summary>
        private static string Forget()
        {
            int n = State.Data.moons.Count;
            State.Clear("Mod Menu");
            // With no save file name, the moons are forgotten in memory only.
            string name = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
            if (!string.IsNullOrEmpty(name)) State.Save(name);
            // Example: "forgot 1 remembered moon", "forgot 3 remembered moons".
            return $"forgot {n} remembered moon{(n == 1 ? "" : "s")}";
        }
    }
}
