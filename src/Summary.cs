/*
 * When the ship lands, the host builds a short text from today's moon record and from the list of
 * lost facilities, then clears that list. It shows the text itself and sends it as one named
 * message to each other connected client. OnSummary shows the received text on those clients. On
 * the server it returns at once, since the host has already shown its own copy.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace PersistentMoons;

// When the ship lands, the host tells every player what this moon kept, and which facilities were lost.
[HarmonyPatch]
internal static class Summary
{
    private const string MsgSummary = "zenlebex.persistentmoons.summary";

    internal static void Register(NetworkManager nm)
    {
        // Removing any earlier handler first means that registering again leaves exactly one
        // handler for this name.
        nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgSummary);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgSummary, OnSummary);
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnShipLandedMiscEvents)), HarmonyPostfix]
    private static void LandedPost(StartOfRound __instance)
    {
        var nm = NetworkManager.Singleton;
        if (!Plugin.Active || nm == null || !nm.IsServer || __instance.currentLevel == null) return;
        var lines = new List<string>();
        var rec = State.Find(__instance.currentLevel.levelID);
        // A record that is not replayed today was made today.
        if (rec != null && Layout.ReplayingToday)
            lines.Add($"Same facility as day {rec.firstDay} (visit {rec.visits}): {rec.items?.Count ?? 0} item(s) and {rec.remains?.Count ?? 0} remains kept.");
        else if (rec != null)
            lines.Add($"{rec.levelName}: this facility is remembered until the quota ends.");
        foreach (int id in State.Data.lost)
        {
            var level = __instance.levels.FirstOrDefault(l => l != null && l.levelID == id);
            lines.Add($"{level?.PlanetName ?? "Moon " + id}: its facility was lost (the interior is no longer installed).");
        }
        // Each lost facility is told once.
        State.Data.lost.Clear();
        // With no record for this moon and nothing lost, no tip is shown and no message is sent.
        if (lines.Count == 0) return;
        var text = string.Join("\n", lines);
        Plugin.Log.LogInfo("Summary: " + text.Replace('\n', ' '));
        // The buffer holds two bytes per character plus 64, which is room for the two-byte string
        // and its length prefix. Text longer than that would not fit in this writer.
        using var w = new FastBufferWriter(64 + text.Length * 2, Allocator.Temp);
        w.WriteValueSafe(text, false);
        // The host's own id is skipped because the host shows the text directly below.
        foreach (var cid in nm.ConnectedClientsIds)
            if (cid != NetworkManager.ServerClientId)
                nm.CustomMessagingManager.SendNamedMessage(MsgSummary, cid, w, NetworkDelivery.Reliable);
        Show(text);
    }

    private static void OnSummary(ulong sender, FastBufferReader rd)
    {
        if (NetworkManager.Singleton.IsServer) return;
        rd.ReadValueSafe(out string text, false);
        Show(text);
    }

    private static void Show(string text)
    {
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Persistent Moons", text, false, false, "LC_Tip1");
    }
}
