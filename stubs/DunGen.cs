// Stand-in for the dungeon generator DunGen: a flow is a set of tile prefabs; the generator lays a row of
// tiles picked from its seed, as many as the flow's base count times the length (and as fit in the bounds).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DunGen
{
    public class DungeonFlow : ScriptableObject
    {
        public GameObject[] Tiles;
        public int BaseTileCount = 6;
    }

    public class Tile : MonoBehaviour { }
    public class Dungeon : MonoBehaviour { public List<Tile> AllTiles = new(); }
    public class AdjacentRoomCulling : MonoBehaviour { public int AdjacentTileDepth; }

    public class DungeonGenerator
    {
        public const float TileSize = 20f;
        public DungeonFlow DungeonFlow;
        public int Seed;
        public bool ShouldRandomizeSeed = true, RestrictDungeonToBounds;
        public float LengthMultiplier = 1f;
        public Bounds TilePlacementBounds;
        public Dungeon CurrentDungeon;
        internal Vector3 Origin;

        internal void Generate()
        {
            if (ShouldRandomizeSeed) Seed = new System.Random().Next();
            var rng = new System.Random(Seed);
            int count = (int)(DungeonFlow.BaseTileCount * LengthMultiplier) + rng.Next(4);
            if (RestrictDungeonToBounds) count = Math.Min(count, (int)(TilePlacementBounds.size.x / TileSize));
            CurrentDungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
            for (int i = 0; i < count; i++)
            {
                var prefab = i == 0 ? DungeonFlow.Tiles[0] : DungeonFlow.Tiles[1 + rng.Next(DungeonFlow.Tiles.Length - 1)];
                var tile = Object.Instantiate(prefab, Origin + new Vector3(i * TileSize, 0f, 0f), Quaternion.identity, CurrentDungeon.transform);
                CurrentDungeon.AllTiles.Add(tile.GetComponent<Tile>());
            }
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new();
        [MethodImpl(MethodImplOptions.NoInlining)] public void Generate() => Generator.Generate();
    }
}
