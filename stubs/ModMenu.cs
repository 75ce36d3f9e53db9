// Stand-in for the menu mod: its plugin, so the loader lists it, and MenuApi, which keeps the controls it is
// given, per tab, and lets its user press a button, flip a toggle and enter a setting's text.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ModMenu
{
    [BepInPlugin("zenlebex.lethalcompany.modmenu", "Mod Menu", "0.3.6")]
    public class ModMenuPlugin : BaseUnityPlugin { }

    public static class MenuApi
    {
        private sealed class Control
        {
            public Func<string> Action, Disabled;
            public Func<bool> Getter;
            public Func<bool, string> Setter;
            public ConfigEntryBase Entry;
        }

        private static readonly Dictionary<string, Dictionary<string, Control>> Tabs = new();

        private static void Add(string tab, string label, Control c)
        {
            if (!Tabs.TryGetValue(tab, out var controls)) Tabs[tab] = controls = new Dictionary<string, Control>();
            controls[label] = c;
        }

        public static void Button(string tab, string label, Func<string> action, bool server = false, bool executable = true, Func<string> disabled = null, string tooltip = null) =>
            Add(tab, label, new Control { Action = action, Disabled = disabled });

        public static void Toggle(string tab, string label, Func<bool> getter, Func<bool, string> setter, bool server = false, bool executable = true, string tooltip = null) =>
            Add(tab, label, new Control { Getter = getter, Setter = setter });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool server = false, string tooltip = null) =>
            Add(tab, label, new Control { Entry = entry });

        // The user's side. A button answers why it is disabled, or runs and answers its text.
        public static string Press(string tab, string label)
        {
            var c = Tabs[tab][label];
            return c.Disabled?.Invoke() ?? c.Action();
        }

        public static string Flip(string tab, string label)
        {
            var c = Tabs[tab][label];
            return c.Setter(!c.Getter());
        }

        public static string Enter(string tab, string label, string text)
        {
            var c = Tabs[tab][label];
            try { c.Entry.SetSerializedValue(text); }
            catch (FormatException) { return $"\"{text}\" is not a {c.Entry.SettingType.Name}"; }
            return c.Entry.GetSerializedValue();
        }
    }
}
