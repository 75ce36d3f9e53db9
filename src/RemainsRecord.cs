/*
 * Serializable records let JsonUtility copy a left-behind body and send it as text. BonePose holds
 * one transform's path under the ragdoll root, with its position and rotation relative to the
 * floor anchor and the body's yaw. RemainsRecord holds the player, suit, ragdoll prefab name,
 * anchor, yaw, refund and the list of poses. RemainsProp is the carryable object that builds its
 * model from such a record.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PersistentMoons;

[Serializable]
public class BonePose
{
    public string p;
    public float x, y, z;
    public float qx, qy, qz, qw;
}

[Serializable]
public class RemainsRecord
{
    public string player;
    public int playerId;
    public int suit;
    public string ragdoll;
    public float x, y, z;
    public float ry;
    public bool inside;
    public int refund;
    public int day;
    public List<BonePose> pose = new();
}

// A player's remains, which can be carried back to the ship.
public class RemainsProp : PhysicsProp
{
    public RemainsRecord Rec;
    /// <summary>
    /// The model is built only on the first Build. Later calls only replace Rec and refresh the
    /// scan text.
    /// </summary>
    private bool _built;

    public void Build(RemainsRecord rec)
    {
        Rec = rec;
        if (!_built)
        {
            _built = true;
            try { Remains.BuildVisual(this, rec); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not build the remains model: " + e.Message); }
        }
        UpdateScan();
    }

    private void UpdateScan()
    {
        var sn = GetComponentInChildren<ScanNodeProperties>(true);
        if (sn == null || Rec == null) return;
        sn.headerText = "Remains of " + Rec.player;
        // A record with refund 150 shows "Bring to ship: +$150". A refund of zero shows no amount.
        sn.subText = Rec.refund > 0 ? $"Bring to ship: +${Rec.refund}" : "Bring to ship";
    }
}
