using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PersistentMoons;

// Bodies left on the surface when the ship leaves are stored with the moon and come back as a
// carryable prop the next time the moon is visited. The prop copies the ragdoll's pose and suit.
// Bringing it back to the ship refunds what that body's death cost at the deadline penalty.
//
// The server decides for everyone and tells the clients how to pose each prop.
[HarmonyPatch]
internal static class Remains
{
    internal const string ItemName = "Remains";

    private const string MsgRemains = "moddev.persistentmoons.remains"; // server -> clients: build this prop
    private const string MsgPaid = "moddev.persistentmoons.remainspaid"; // server -> clients: what refunds were sent home

    private static GameObject _prefab;
    private static Item _item;

    private static readonly List<RemainsRecord> _newToday = new();
    private static readonly List<RemainsRecord> _paying = new();
    private static readonly List<RemainsRecord> _bodies = new(); // bodies that were left behind, not yet stored
    private static int _creditsBefore = -1;
    private static float _penaltyShare = 0.2f; // the share of credits charged per casualty

    private static float _insuredDivisor = 2.5f;

    // ---------------------------------------------------------------- the item

    private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start)), HarmonyPostfix]
    private static void GnmStart()
    {
        try { BuildPrefab(); }
        catch (Exception e) { Plugin.Log.LogError("Remains prefab: " + e); }
    }

    private static void BuildPrefab()
    {
        // GameNetworkManager.Start may run more than once; the prefab is built and registered only
        // once.
        if (_prefab != null) return; // already built
        var nm = NetworkManager.Singleton;
        if (nm == null) return;

        // the vanilla body item, from the registered network prefabs
        var body = nm.NetworkConfig.Prefabs.Prefabs.Select(p =>
            p.Prefab != null ? p.Prefab.GetComponent<RagdollGrabbableObject>() : null)
            .FirstOrDefault(g => g != null);
        if (body == null || body.itemProperties == null)
        {
            Plugin.Log.LogError("No vanilla body item to base the remains on: remains are off.");
            return;
        }

        // An inactive parent keeps the prefab itself out of the scene.
        var sandbox = new GameObject("PersistentMoons.Prefabs");
        // The inactive, hidden parent survives scene loads and keeps the template from ever
        // running.
        sandbox.SetActive(false);
        sandbox.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(sandbox);

        var root = new GameObject("PersistentMoons.Remains");
        root.transform.SetParent(sandbox.transform, false);
        root.layer = body.gameObject.layer;
        root.tag = body.gameObject.tag;

        // A fixed hash, so host and clients agree on the prefab whatever else is registered.
        var netObj = root.AddComponent<NetworkObject>();
        netObj.AutoObjectParentSync = false;
        // Set before AddNetworkPrefab. Host and clients must use the same string, since another
        // string gives another hash.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").SetValue(netObj, StableHash("moddev.lethalcompany.persistentmoons.Remains"));

        var vanillaAudio = body.GetComponent<AudioSource>();
        var audio = root.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        if (vanillaAudio != null)
        {
            // the same audio settings as the vanilla body
            audio.outputAudioMixerGroup = vanillaAudio.outputAudioMixerGroup;
            audio.spatialBlend = vanillaAudio.spatialBlend;
            audio.rolloffMode = vanillaAudio.rolloffMode;
            audio.minDistance = vanillaAudio.minDistance;
            audio.maxDistance = vanillaAudio.maxDistance;
            if (vanillaAudio.rolloffMode == AudioRolloffMode.Custom)
                audio.SetCustomCurve(AudioSourceCurveType.CustomRolloff, vanillaAudio.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
        }

        var col = root.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.2f, 0f);
        col.size = new Vector3(0.8f, 0.4f, 0.8f);
        var vanillaCol = body.GetComponent<Collider>();
        // The collider's trigger setting follows the vanilla body; with no collider there, it is
        // solid.
        col.isTrigger = vanillaCol != null && vanillaCol.isTrigger;

        // a copy of the vanilla body's scan node, or else the first one any grabbable prefab has
        var scanSrc = body.GetComponentInChildren<ScanNodeProperties>(true)
                      ?? nm.NetworkConfig.Prefabs.Prefabs.Select(p =>
                                p.Prefab != null && p.Prefab.GetComponent<GrabbableObject>() != null
                                    ? p.Prefab.GetComponentInChildren<ScanNodeProperties>(true) : null)
                                .FirstOrDefault(s => s != null);
        if (scanSrc != null)
        {
            var node = UnityEngine.Object.Instantiate(scanSrc.gameObject, root.transform, false).GetComponent<ScanNodeProperties>();
            // The scan node sits at the collider's centre.
            node.transform.localPosition = col.center;
            node.headerText = ItemName;
            node.subText = "Bring to ship";
            node.scrapValue = 0;
            node.nodeType = 0;
        }

        // The item properties are a CLONE of the body's, not the asset itself.
        var item = UnityEngine.Object.Instantiate(body.itemProperties);
        item.name = "PersistentMoonsRemains";
        item.itemName = ItemName;
        item.spawnPrefab = root;
        item.isScrap = false;
        item.twoHanded = true;
        item.twoHandedAnimation = true;
        item.itemSpawnsOnGround = true;
        item.saveItemVariable = false;
        item.requiresBattery = false;
        item.meshVariants = Array.Empty<Mesh>();
        item.materialVariants = Array.Empty<Material>();
        item.restingRotation = Vector3.zero;
        item.floorYOffset = 0;
        item.verticalOffset = 0.02f;
        // An empty list means no spawn position type is ever matched for this item.
        item.spawnPositionTypes = new List<ItemGroup>();

        var prop = root.AddComponent<RemainsProp>();
        prop.itemProperties = item;
        prop.grabbable = true;
        prop.grabbableToEnemies = true;
        prop.isInFactory = true;

        _prefab = root;
        _item = item;
        nm.AddNetworkPrefab(root);
        Plugin.Log.LogInfo($"Remains item built from \"{body.itemProperties.itemName}\" (weight {item.weight:F2}).");
    }

    // Before the game despawns the round's props: remains brought to the ship are queued for a
    // refund and despawned, the ones still on the moon are stored with it together with the
    // bodies left behind today.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.DespawnPropsAtEndOfRound)), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static void DespawnPre(RoundManager __instance, bool despawnAllItems)
    {
        // Cleared on every call, so only bodies recorded at this despawn can receive a refund.
        _newToday.Clear();
        if (!Plugin.Active || !IsHost || despawnAllItems)
        {
            _bodies.Clear();
            return;
        }
        try
        {
            // remains on board are paid for and removed
            foreach (var p in UnityEngine.Object.FindObjectsOfType<RemainsProp>())
            {
                if (p == null || p.Rec == null || p.NetworkObject == null || !p.NetworkObject.IsSpawned) continue;
                if (!p.isInShipRoom && !p.isInElevator) continue;
                _paying.Add(p.Rec);
                p.NetworkObject.Despawn(true);
            }

            var level = __instance.currentLevel;
            var rec = level != null ? State.Find(level.levelID) : null;
            if (rec == null) return;

            var kept = new List<RemainsRecord>();
            foreach (var p in UnityEngine.Object.FindObjectsOfType<RemainsProp>())
            {
                if (p == null || p.Rec == null) continue;
                // Props despawned by the first loop may still be found here until destroyed; the
                // on-board and IsSpawned checks skip them. Held remains are neither paid nor
                // stored.
                if (p.isHeld || p.isInShipRoom || p.isInElevator) continue;
                if (p.NetworkObject == null || !p.NetworkObject.IsSpawned) continue;

                // A deep copy through JSON, so the stored record does not share its pose list with
                // the live prop. The pose stays relative, so only the anchor and yaw follow the
                // prop.
                var copy = JsonUtility.FromJson<RemainsRecord>(JsonUtility.ToJson(p.Rec));
                var foot = FloorPos(p);
                copy.x = foot.x; copy.y = foot.y; copy.z = foot.z;
                copy.ry = p.transform.eulerAngles.y;
                copy.inside = p.isInFactory;
                kept.Add(copy);
            }
            foreach (var b in _bodies)
            {
                b.day = rec.visits;
                kept.Add(b);
                // These are the same objects as in rec.remains, so refunds that PenaltyPost writes
                // later are stored with the moon. This hook must run before ApplyPenalty, or
                // _newToday is empty and no refund is set.
                _newToday.Add(b);
            }
            _bodies.Clear();
            // Replaces the stored list as a whole.
            rec.remains = kept;
            if (kept.Count > 0) Plugin.Log.LogInfo($"{rec.levelName}: {kept.Count} remains left ({_newToday.Count} new today).");
        }
        catch (Exception e) { Plugin.Log.LogError("Could not save the remains: " + e); }
    }

    // When the ship leaves, every body that lies on the moon, not held and not on board, is recorded.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipHasLeft)), HarmonyPrefix]
    private static void ShipLeftPre()
    {
        // Cleared first, so bodies from an earlier departure never carry over.
        _bodies.Clear();
        if (!Plugin.Active || !IsHost) return;
        try
        {
            foreach (var g in UnityEngine.Object.FindObjectsOfType<RagdollGrabbableObject>())
            {
                if (g == null || g.isHeld || g.isInShipRoom || g.isInElevator) continue;
                if (g.ragdoll == null || !g.ragdoll.gameObject.activeInHierarchy) continue;
                var ragdoll = g.ragdoll;
                // Only bodies that belong to a player and are not already in the ship count.
                if (ragdoll.isInShip || ragdoll.playerScript == null) continue;

                var record = Record(ragdoll);
                if (record == null) continue;

                record.inside = g.isInFactory;
                _bodies.Add(record);
            }
            if (_bodies.Count > 0)
                Plugin.Log.LogInfo($"Ship left: {_bodies.Count} body(ies) left behind ({string.Join(", ", _bodies.Select(r => $"{r.player} at {r.x:F1},{r.y:F1},{r.z:F1}"))}).");
        }
        catch (Exception e) { Plugin.Log.LogError("Could not snapshot the bodies: " + e); }
    }

    // Where a prop will rest: while it is still falling, its target floor position.
    private static Vector3 FloorPos(GrabbableObject g)
    {
        if (g.reachedFloorTarget || g.hasHitGround) return g.transform.position;
        var parent = g.transform.parent;
        // targetFloorPosition is in the parent's local space.
        return parent != null ? parent.TransformPoint(g.targetFloorPosition) : g.targetFloorPosition;
    }

    // The body's pose, relative to the floor point below its parts' centroid and its own yaw.
    private static RemainsRecord Record(DeadBodyInfo dbi)
    {
        var parts = dbi.bodyParts?.Where(p => p != null).ToArray();
        if (parts == null || parts.Length == 0) return null;

        var centre = Vector3.zero;
        foreach (var p in parts) centre += p.position;
        centre /= parts.Length;

        var anchor = centre;
        // The anchor is the ground up to 5.7 below the centroid, or the centroid itself when
        // nothing is hit.
        if (Physics.Raycast(centre + Vector3.up * 0.3f, Vector3.down, out var hit, 6f,
                StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
            anchor = hit.point;

        var yaw = dbi.transform.eulerAngles.y;
        // Bones are stored in a frame at the anchor turned back by the body's yaw. Apply undoes
        // this with the prop's transform, which is spawned at the anchor with that yaw.
        var inv = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));
        var rec = new RemainsRecord
        {
            player = dbi.playerScript.playerUsername,
            playerId = dbi.playerObjectId,
            suit = dbi.playerScript.currentSuitID,
            ragdoll = dbi.gameObject.name.Replace("(Clone)", "").Trim(),
            x = anchor.x, y = anchor.y, z = anchor.z,
            ry = yaw
        };

        var root = dbi.transform;
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
            rec.pose.Add(Pose(Path(root, t), t, anchor, inv));
        // A detached head that is still under the root already has a path, so "#head" is added
        // only when it lies elsewhere.
        if (dbi.detachedHead && dbi.detachedHeadObject != null && !dbi.detachedHeadObject.IsChildOf(root))
            rec.pose.Add(Pose("#head", dbi.detachedHeadObject, anchor, inv));
        return rec;
    }

    private static BonePose Pose(string path, Transform t, Vector3 anchor, Quaternion inv)
    {
        var pos = inv * (t.position - anchor);
        var rot = inv * t.rotation;
        return new BonePose { p = path, x = pos.x, y = pos.y, z = pos.z, qx = rot.x, qy = rot.y, qz = rot.z, qw = rot.w };
    }

    private static string Path(Transform root, Transform t)
    {
        // The root maps to "" and a child to "Parent/Child", the same keys BuildVisual looks up.
        if (t == root) return "";
        var sb = new System.Text.StringBuilder(t.name);
        for (var c = t.parent; c != null && c != root; c = c.parent)
            sb.Insert(0, c.name + "/");
        return sb.ToString();
    }

    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty)), HarmonyPrefix]
    private static void PenaltyPre()
    {
        var t = UnityEngine.Object.FindObjectOfType<Terminal>();
        _creditsBefore = t != null ? t.groupCredits : -1;
    }

    // After the deadline penalty: each new body left behind today gets as refund what its death
    // was charged beyond the insured rate, computed again from the credits before the penalty.
    [HarmonyPatch(typeof(HUDManager), nameof(HUDManager.ApplyPenalty)), HarmonyPostfix]
    private static void PenaltyPost(int playersDead, int bodiesInsured)
    {
        // _creditsBefore is -1 when the prefix found no terminal; every path resets it, so a stale
        // value never reaches the next penalty.
        if (!IsHost || _creditsBefore < 0 || _newToday.Count == 0) { _creditsBefore = -1; return; }
        var before = _creditsBefore;
        var value = before;
        var floor = Mathf.Min(before, 60);
        // _penaltyShare / _insuredDivisor is 0.08, so perBody is 8% of the credits before the
        // penalty.
        var chargedBodies = playersDead - Mathf.Max(bodiesInsured, 0);
        // one insured body's charge
        var perBody = (int)(before * (_penaltyShare / _insuredDivisor));
        for (var i = 0; i < chargedBodies; i++)
        {
            var previous = value;
            // Each charged body lowers the credits by a fifth of the credits before the penalty,
            // never below the floor, and its refund is that drop minus perBody. With 1000 before
            // and two charged bodies, perBody is 80, each drop is 200 and each refund is 120. With
            // 100 before, the floor is 60, so the first two drops are 20 (refunds 12) and a third
            // body drops nothing and gets 0.
            value = Mathf.Clamp(value - (int)(before * _penaltyShare), floor, 10000000);
            // Refunds go to today's new bodies in list order. Entries past chargedBodies are not
            // set here, and none are set when chargedBodies is zero or less.
            if (i < _newToday.Count) _newToday[i].refund = Mathf.Max(0, previous - value - perBody);
        }
        Plugin.Log.LogInfo("Remains refunds: " + string.Join(", ", _newToday.Select(r => $"{r.player} ${r.refund}")));
        _newToday.Clear();
        _creditsBefore = -1;
    }

    // Refunds for remains brought back are paid out at the start of the next day.
    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.PassTimeToNextDay)), HarmonyPrefix]
    private static void PassDayPre()
    {
        if (!IsHost || _paying.Count == 0) return;
        // Cleared before paying, so each record is paid once. The message is sent even when the
        // total is 0.
        var list = _paying.ToList();
        _paying.Clear();
        var total = list.Sum(r => r.refund);
        var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        if (terminal != null && total > 0)
        {
            terminal.groupCredits += total;
            // Clients get the new balance here; the server change alone is not seen by them.
            terminal.SyncGroupCreditsClientRpc(terminal.groupCredits, terminal.numberOfItemsInDropship);
        }
        var text = string.Join("\n", list.Select(r => $"{r.player} +${r.refund}"));
        Plugin.Log.LogInfo($"Remains recovered: {text.Replace('\n', ',')} (total ${total}).");
        SendPaid(text);
        StartOfRound.Instance.StartCoroutine(ShowPaid(text));
    }

    private static IEnumerator ShowPaid(string text)
    {
        // Both host and clients wait 2.5 seconds before showing the tip.
        yield return new WaitForSeconds(2.5f);
        if (HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Remains recovered", text, false, false, "LC_Tip1");
    }

    // ---------------------------------------------------------------- the prop

    // On a replayed day the stored remains are spawned again when the level's scrap is.
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)), HarmonyPrefix]
    private static void SpawnScrapPre(RoundManager __instance)
    {
        if (!Plugin.Active || !IsHost || !Layout.ReplayingToday || _prefab == null) return;
        var rec = State.Find(__instance.currentLevel.levelID);
        if (rec?.remains == null || rec.remains.Count == 0) return;
        // A copy, since DespawnPre replaces rec.remains later in the day.
        __instance.StartCoroutine(Restore(__instance, rec.remains.ToList()));
    }

    private static IEnumerator Restore(RoundManager rm, List<RemainsRecord> list)
    {
        var spawned = new List<(NetworkObject, RemainsRecord)>();
        foreach (var rec in list)
        {
            try
            {
                // Placed slightly above the stored floor point, with no fall.
                var go = UnityEngine.Object.Instantiate(_prefab, new Vector3(rec.x, rec.y + 0.05f, rec.z), Quaternion.Euler(0f, rec.ry, 0f), rm.spawnedScrapContainer);
                var prop = go.GetComponent<RemainsProp>();
                prop.fallTime = 0f;
                prop.isInFactory = rec.inside;
                prop.NetworkObject.Spawn();
                prop.Build(rec);
                spawned.Add((prop.NetworkObject, rec));
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not restore the remains of {rec.player}: {e.Message}"); }
            // One prop per frame, and a failed record does not stop the rest.
            yield return null;
        }
        Plugin.Log.LogInfo($"Restored {spawned.Count} remains.");
        // a little later, so the clients have the spawned objects before the pose arrives
        yield return new WaitForSeconds(1f);
        foreach (var (netObj, rec) in spawned)
            if (netObj != null && netObj.IsSpawned) SendRemains(netObj.NetworkObjectId, rec);
    }

    // one body, by its transform paths: the ragdoll prefab names the parts deterministically
    internal static void BuildVisual(RemainsProp prop, RemainsRecord rec)
    {
        var sor = StartOfRound.Instance;
        // The clone name was stored with "(Clone)" removed to match the prefab's name; an unknown
        // name falls back to the first ragdoll.
        var source = sor.playerRagdolls.FirstOrDefault(g => g != null && g.name == rec.ragdoll) ?? sor.playerRagdolls[0];
        var ragdoll = UnityEngine.Object.Instantiate(source, prop.transform, false);
        ragdoll.name = "Pose";

        var dbi = ragdoll.GetComponent<DeadBodyInfo>();
        // a body that fell apart keeps its head in detachedHeadObject
        var head = dbi != null && dbi.detachedHead ? dbi.detachedHeadObject : null;

        // nothing physical and no event source
        foreach (var j in ragdoll.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(j);
        foreach (var r in ragdoll.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(r);
        foreach (var c in ragdoll.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var m in ragdoll.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(m);
        foreach (var a in ragdoll.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
        foreach (var ps in ragdoll.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false);

        // ToDictionary throws on a repeated key, so bone paths must be unique within the ragdoll.
        var byPath = rec.pose.ToDictionary(b => b.p, b => b);
        var frame = prop.transform;
        var posed = 0;
        foreach (var t in ragdoll.GetComponentsInChildren<Transform>(true))
        {
            if (byPath.TryGetValue(Path(ragdoll.transform, t), out var b)) { Apply(t, b, frame); posed++; }
        }
        if (head != null && byPath.TryGetValue("#head", out var hb)) { Apply(head, hb, frame); posed++; }

        var meshes = ragdoll.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // The posed bones may lie outside the meshes' bounds, so they are never culled offscreen.
        foreach (var mr in meshes) { mr.updateWhenOffscreen = true; mr.renderingLayerMask = 0x201; }

        // the suit that was being worn, on the first skinned renderer
        if (rec.suit > 0 && rec.suit < sor.unlockablesList.unlockables.Count && meshes.Length > 0)
        {
            var m = sor.unlockablesList.unlockables[rec.suit].suitMaterial;
            if (m != null) meshes[0].sharedMaterial = m;
        }
        Plugin.Debug($"Remains of {rec.player}: {posed}/{rec.pose.Count} bones posed ({rec.ragdoll}).");
    }

    private static void Apply(Transform t, BonePose b, Transform frame)
    {
        t.position = frame.TransformPoint(new Vector3(b.x, b.y, b.z));
        t.rotation = frame.rotation * new Quaternion(b.qx, b.qy, b.qz, b.qw);
    }

    // ---------------------------------------------------------------- messages

    internal static void Register(NetworkManager nm)
    {
        // Unregistering first lets Register be called again without a duplicate-handler error.
        nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgRemains);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgRemains, OnRemains);
        nm.CustomMessagingManager.UnregisterNamedMessageHandler(MsgPaid);
        nm.CustomMessagingManager.RegisterNamedMessageHandler(MsgPaid, OnPaid);
    }

    private static void SendRemains(ulong id, RemainsRecord r)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
        var json = JsonUtility.ToJson(r);
        // Two bytes per character for the JSON plus room for the id and the length header.
        using var w = new FastBufferWriter(64 + json.Length * 2, Allocator.Temp);
        w.WriteValueSafe(id);
        w.WriteValueSafe(json, false);
        foreach (var cid in nm.ConnectedClientsIds)
            if (cid != NetworkManager.ServerClientId)
                nm.CustomMessagingManager.SendNamedMessage(MsgRemains, cid, w, NetworkDelivery.ReliableFragmentedSequenced);
    }

    private static void SendPaid(string text)
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;
        using var w = new FastBufferWriter(64 + text.Length * 2, Allocator.Temp);
        w.WriteValueSafe(text, false);
        foreach (var cid in nm.ConnectedClientsIds)
            if (cid != NetworkManager.ServerClientId)
                nm.CustomMessagingManager.SendNamedMessage(MsgPaid, cid, w, NetworkDelivery.Reliable);
    }

    private static readonly List<(ulong, RemainsRecord, float)> _pending = new(); // id, record, give-up time
    private static StartOfRound _pumpHost; // runs Pump; a new one after leaving the game starts another

    private static void OnRemains(ulong sender, FastBufferReader rd)
    {
        if (NetworkManager.Singleton.IsServer) return;
        rd.ReadValueSafe(out ulong id);
        rd.ReadValueSafe(out string json, false);
        RemainsRecord r;
        try { r = JsonUtility.FromJson<RemainsRecord>(json); }
        catch { return; }
        if (r == null) return;
        _pending.Add((id, r, Time.realtimeSinceStartup + 20f));
        // _pumpHost keeps to one pump at a time. Without a StartOfRound the entry waits until a
        // later message starts the pump.
        if (_pumpHost != StartOfRound.Instance && StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(Pump());
    }

    private static IEnumerator Pump()
    {
        _pumpHost = StartOfRound.Instance;
        while (_pending.Count > 0)
        {
            var sm = NetworkManager.Singleton?.SpawnManager;
            // Walks backwards so RemoveAt does not skip an entry. A pose whose object has not
            // spawned is retried every half second for up to 20 seconds, then dropped.
            for (var i = _pending.Count - 1; i >= 0; i--)
            {
                var (id, rec, until) = _pending[i];
                if (sm != null && sm.SpawnedObjects.TryGetValue(id, out var netObj))
                {
                    var prop = netObj.GetComponent<RemainsProp>();
                    if (prop != null) prop.Build(rec);
                    _pending.RemoveAt(i);
                }
                else if (Time.realtimeSinceStartup > until)
                    _pending.RemoveAt(i);
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        _pumpHost = null;
    }

    private static void OnPaid(ulong sender, FastBufferReader rd)
    {
        if (NetworkManager.Singleton.IsServer) return;
        rd.ReadValueSafe(out string text, false);
        if (StartOfRound.Instance != null) StartOfRound.Instance.StartCoroutine(ShowPaid(text));
    }

    // The same hash everywhere for a given name.
    private static uint StableHash(string s)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        // The first four bytes of the MD5 digest, so the result depends only on the name.
        return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
    }
}
