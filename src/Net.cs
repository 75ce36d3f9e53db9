/*
 * Carries the host's facility plan and the state of restored items to clients as named custom
 * messages. EnsureRegistered installs the handlers, and those of Remains and Summary, once per
 * listening NetworkManager, and each send calls it first. SendLayout and OnLayout write and read
 * the same fields in the same order, and the Replay flag decides whether the facility fields
 * follow. SendItemStates sends items in batches of up to 300. OnItems queues each received state
 * with a twenty-second deadline and starts Pump, which applies a state once its networked object
 * has spawned here.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PersistentMoons;

// Host-to-client messages: the day's facility plan, and the state of the
// items the host restored.
internal static class Net
{
    private const string MsgLayout = "zenlebex.persistentmoons.layout";
    private const string MsgItems = "zenlebex.persistentmoons.items";
    private static NetworkManager _registeredOn;

    internal static void EnsureRegistered()
    {
        var m = NetworkManager.Singleton;
        // Clearing _registeredOn while no session is listening makes the next call register again,
        // even if the same NetworkManager is reused for a new session.
        if (m == null || !m.IsListening || m.CustomMessagingManager == null) { _registeredOn = null; return; }
        if (_registeredOn == m) return;
        // Unregistering first lets a new registration replace any handler left from an earlier
        // session under the same name.
        m.CustomMessagingManager.UnregisterNamedMessageHandler(MsgLayout);
        m.CustomMessagingManager.RegisterNamedMessageHandler(MsgLayout, OnLayout);
        m.CustomMessagingManager.UnregisterNamedMessageHandler(MsgItems);
        m.CustomMessagingManager.RegisterNamedMessageHandler(MsgItems, OnItems);
        Remains.Register(m);
        Summary.Register(m);
        _registeredOn = m;
        Plugin.Debug($"Net: handlers registered ({(m.IsServer ? "host" : "client")}).");
    }

    internal static void SendLayout(Layout.Plan p)
    {
        EnsureRegistered();
        var m = NetworkManager.Singleton;
        if (m == null || !m.IsServer || m.CustomMessagingManager == null) return;
        using var w = new FastBufferWriter(256, Allocator.Temp, 4096);
        // OnLayout must read these fields in exactly this order. The five facility fields are
        // written only when Replay is true, and the reader checks the same flag to know whether
        // they follow.
        w.WriteValueSafe(p.Day);
        w.WriteValueSafe(p.Replay);
        if (p.Replay)
        {
            // A null Flow or Doors goes out as an empty string. The true argument writes one byte
            // per character, so OnLayout must read it with true as well.
            w.WriteValueSafe(p.Flow ?? "", true);
            w.WriteValueSafe(p.DunSeed);
            w.WriteValueSafe(p.Length);
            w.WriteValueSafe(p.MapSeed);
            w.WriteValueSafe(p.Doors ?? "", true);
        }
        // The host skips itself because it already holds the plan, and OnLayout ignores the
        // message on a server anyway.
        foreach (var id in m.ConnectedClientsIds)
            if (id != NetworkManager.ServerClientId)
                m.CustomMessagingManager.SendNamedMessage(MsgLayout, id, w);
    }

    private static void OnLayout(ulong sender, FastBufferReader r)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) return;
        var p = new Layout.Plan();
        r.ReadValueSafe(out p.Day);
        r.ReadValueSafe(out p.Replay);
        if (p.Replay)
        {
            r.ReadValueSafe(out p.Flow, true);
            r.ReadValueSafe(out p.DunSeed);
            r.ReadValueSafe(out p.Length);
            r.ReadValueSafe(out p.MapSeed);
            r.ReadValueSafe(out p.Doors, true);
        }
        // The whole plan is replaced. On a fresh day the facility fields keep their defaults.
        Layout.Current = p;
        Plugin.Log.LogInfo(p.Replay ? $"Host says: same facility ({p.Flow}, seed {p.DunSeed}, length {p.Length})." : "Host says: fresh facility today.");
    }


    // ---- items ----------------------------------------------------------
    internal struct ItemState
    {
        /// <summary>
        /// Id is the NetworkObjectId that Pump looks up among the spawned objects.
        /// </summary>
        public ulong Id;
        public int Value, Mesh, Mat;
        public bool Inside, Battery, Empty;
        public float Charge;
    }

    internal static void SendItemStates(List<ItemState> items, float total)
    {
        EnsureRegistered();
        var m = NetworkManager.Singleton;
        if (m == null || !m.IsServer || m.CustomMessagingManager == null) return;
        // An empty list still goes out once.
        for (int i = 0; i < items.Count || i == 0; i += 300)
        {
            // With 650 items the batches start at 0, 300 and 600 and carry 300, 300 and 50 states.
            // An empty list gives one batch with n = 0, which the break below ends.
            int n = Mathf.Min(300, items.Count - i);
            using var w = new FastBufferWriter(64 + n * 32, Allocator.Temp, -1);
            // Only the first batch carries the total, so OnItems adds it to the level's scrap
            // value once.
            float t = i == 0 ? total : 0f;
            w.WriteValueSafe(t);
            w.WriteValueSafe(n);
            for (int k = i; k < i + n; k++)
            {
                var s = items[k];
                w.WriteValueSafe(s.Id);
                w.WriteValueSafe(s.Value);
                w.WriteValueSafe(s.Inside);
                w.WriteValueSafe(s.Battery);
                w.WriteValueSafe(s.Charge);
                w.WriteValueSafe(s.Empty);
                w.WriteValueSafe(s.Mesh);
                w.WriteValueSafe(s.Mat);
            }
            foreach (var id in m.ConnectedClientsIds)
                if (id != NetworkManager.ServerClientId)
                    m.CustomMessagingManager.SendNamedMessage(MsgItems, id, w, NetworkDelivery.ReliableFragmentedSequenced);
            if (items.Count == 0) break;
        }
    }

    private static readonly List<(ItemState s, float t)> _pendingItems = new();
    // The StartOfRound that runs Pump. Leaving the game destroys it and stops Pump midway, so a
    // later StartOfRound starts another.
    private static StartOfRound _pumpHost;

    private static void OnItems(ulong sender, FastBufferReader r)
    {
        if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) return;
        r.ReadValueSafe(out float total);
        r.ReadValueSafe(out int n);
        // Later batches carry 0, and only a positive total is added, so the sum is not counted
        // twice.
        if (total > 0f && RoundManager.Instance != null) RoundManager.Instance.totalScrapValueInLevel += total;
        for (int i = 0; i < n; i++)
        {
            ItemState s = default;
            r.ReadValueSafe(out s.Id);
            r.ReadValueSafe(out s.Value);
            r.ReadValueSafe(out s.Inside);
            r.ReadValueSafe(out s.Battery);
            r.ReadValueSafe(out s.Charge);
            r.ReadValueSafe(out s.Empty);
            r.ReadValueSafe(out s.Mesh);
            r.ReadValueSafe(out s.Mat);
            // The give-up time is measured in real seconds, twenty from arrival.
            _pendingItems.Add((s, Time.realtimeSinceStartup + 20f));
        }
        Plugin.Debug($"Host restored {n} item(s) here.");
        // A pump already running under the current StartOfRound picks up the new entries. Pump
        // sets _pumpHost to null when it finishes, so the next batch starts a new one.
        if (_pumpHost != StartOfRound.Instance && StartOfRound.Instance != null)
            StartOfRound.Instance.StartCoroutine(Pump());
    }

    // States whose objects have not spawned here yet wait up to twenty
    // seconds for them.
    private static IEnumerator Pump()
    {
        _pumpHost = StartOfRound.Instance;
        while (_pendingItems.Count > 0)
        {
            var sm = NetworkManager.Singleton?.SpawnManager;
            // Walking backwards keeps RemoveAt from skipping the entry that moves into the removed
            // slot.
            for (int i = _pendingItems.Count - 1; i >= 0; i--)
            {
                var (s, t) = _pendingItems[i];
                if (sm != null && sm.SpawnedObjects.ContainsKey(s.Id))
                {
                    Items.ApplyState(s);
                    _pendingItems.RemoveAt(i);
                }
                else if (Time.realtimeSinceStartup > t)
                    _pendingItems.RemoveAt(i);
            }
            // Real-time waits keep the polling interval and the deadlines independent of the
            // game's time scale.
            yield return new WaitForSecondsRealtime(0.5f);
        }
        _pumpHost = null;
    }

}
