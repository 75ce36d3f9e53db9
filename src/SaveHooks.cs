using HarmonyLib;
using Unity.Netcode;

namespace PersistentMoons;

// The remembered moons live with the save: loaded when the host opens it, written when the game saves, and
// forgotten when the quota ends or the ship is reset.
[HarmonyPatch]
internal static class SaveHooks
{
    private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    // Every player registers its message handlers here, so the host's plan and states reach a client.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start)), HarmonyPostfix]
    private static void StartPost()
    {
        Net.EnsureRegistered();
        if (IsHost) State.Load(GameNetworkManager.Instance.currentSaveFileName);
    }

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SaveGame)), HarmonyPostfix]
    private static void SavePost()
    {
        if (IsHost) State.Save(GameNetworkManager.Instance.currentSaveFileName);
    }

    [HarmonyPatch(typeof(TimeOfDay), nameof(TimeOfDay.SetNewProfitQuota)), HarmonyPostfix]
    private static void NewQuotaPost()
    {
        if (IsHost) State.Clear("new quota");
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ResetShip)), HarmonyPostfix]
    private static void ResetShipPost()
    {
        if (IsHost) State.Clear("ship reset");
    }
}
