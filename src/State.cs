/*
 * Keeps the remembered moons and the lost facility ids in one Saved object, stored as a single
 * JSON string under one key of the save file. Load and Clear both swap in a new Saved rather than
 * emptying the lists. A missing key or an unreadable value therefore leaves the state empty, and
 * code still holding the old object sees its old contents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PersistentMoons;

/// <summary>
/// The moons remembered this quota, kept in the host's save file.
/// </summary>
internal static class State
{
    private const string SaveKey = "zenlebex.persistentmoons.state";

    [Serializable]
    public class Saved
    {
        public List<MoonRecord> moons = new();
        /// <summary>Level ids whose facility was lost, until the landing summary has told them.</summary>
        public List<int> lost = new();
    }

    internal static Saved Data = new();

    /// <summary>
    /// Gives the first record with that level id, or null when the moon is not remembered.
    /// </summary>
    internal static MoonRecord Find(int levelId) => Data.moons.Find(m => m.levelId == levelId);

    internal static void Clear(string why)
    {
        int n = Data.moons.Count;
        Data = new Saved();
        Plugin.Log.LogInfo($"Forgot {n} remembered moon(s): {why}.");
    }

    internal static void Save(string saveFileName) => ES3.Save(SaveKey, JsonUtility.ToJson(Data), saveFileName);

    internal static void Load(string saveFileName)
    {
        Data = new Saved();
        if (!ES3.KeyExists(SaveKey, saveFileName)) return;
        try { Data = JsonUtility.FromJson<Saved>(ES3.Load<string>(SaveKey, saveFileName)) ?? new Saved(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not read the remembered moons from {saveFileName}, starting empty: {e.Message}"); }
        Plugin.Log.LogInfo($"{Data.moons.Count} remembered moon(s) loaded from {saveFileName}.");
    }
}
