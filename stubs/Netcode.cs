// Stand-in for the networking library (Unity.Netcode): buffers that really write and read bytes, spawning that
// gives ids, and named messages. What a host sends to a client id is kept as bytes for that id (the wire); a
// game started later in the same process as that client is handed them, in order, by its frame loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        // Every network prefab ever registered in this process, by hash: what a client spawns the host's objects from.
        internal static readonly Dictionary<uint, GameObject> PrefabsByHash = new();

        public bool IsServer, IsListening = true;
        public ulong LocalClientId;
        public List<ulong> ConnectedClientsIds = new();
        public readonly CustomMessagingManager CustomMessagingManager = new();
        public readonly NetworkSpawnManager SpawnManager = new();
        public readonly NetworkConfig NetworkConfig = new();
        internal ulong NextId;

        private void Awake() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            PrefabsByHash[prefab.GetComponent<NetworkObject>().GlobalObjectIdHash] = prefab;
        }
    }

    public class NetworkConfig { public NetworkPrefabs Prefabs = new(); }
    public class NetworkPrefabs { public List<NetworkPrefab> Prefabs = new(); }
    public class NetworkPrefab { public GameObject Prefab; }
    public class NetworkSpawnManager { public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new(); }

    public class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;
        public bool AutoObjectParentSync = true;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false) => SpawnAs(++NetworkManager.Singleton.NextId);

        internal void SpawnAs(ulong id)
        {
            NetworkObjectId = id;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[id] = this;
        }

        public void Despawn(bool destroy = true)
        {
            OnDestroy();
            if (destroy) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager.Singleton?.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        // Bytes sent to each client id, waiting for that client.
        internal static readonly Dictionary<ulong, Queue<(string name, byte[] bytes)>> Wire = new();
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers.Add(name, callback);
        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            if (!Wire.TryGetValue(clientId, out var q)) Wire[clientId] = q = new Queue<(string, byte[])>();
            q.Enqueue((messageName, messageStream.ToArray()));
        }

        // A client's frame: what the host sent it goes to the handlers registered here; a name with none is dropped.
        internal void Deliver()
        {
            var nm = NetworkManager.Singleton;
            if (nm.IsServer || !Wire.TryGetValue(nm.LocalClientId, out var q)) return;
            while (q.Count > 0)
            {
                var (name, bytes) = q.Dequeue();
                if (_handlers.TryGetValue(name, out var h)) h(NetworkManager.ServerClientId, new FastBufferReader(bytes));
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly List<byte> _bytes = new();
        private readonly int _max;

        // A maxSize below size means the buffer can't grow.
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => _max = Math.Max(size, maxSize);

        private void Put(byte[] b)
        {
            if (_bytes.Count + b.Length > _max) throw new OverflowException("Writing past the end of the buffer");
            _bytes.AddRange(b);
        }

        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(uint value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(bool value) => Put(new[] { value ? (byte)1 : (byte)0 });

        public void WriteValueSafe(string s, bool oneByteChars = false)
        {
            WriteValueSafe((uint)s.Length);
            Put(oneByteChars ? s.Select(c => (byte)c).ToArray() : Encoding.Unicode.GetBytes(s));
        }

        public byte[] ToArray() => _bytes.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _bytes;
        private int _pos;

        internal FastBufferReader(byte[] bytes) => _bytes = bytes;

        private byte[] Take(int n)
        {
            if (_pos + n > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            var b = new byte[n];
            Array.Copy(_bytes, _pos, b, 0, n);
            _pos += n;
            return b;
        }

        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4), 0);
        public void ReadValueSafe(out uint value) => value = BitConverter.ToUInt32(Take(4), 0);
        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8), 0);
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4), 0);
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            ReadValueSafe(out uint n);
            var b = Take(oneByteChars ? (int)n : (int)n * 2);
            s = oneByteChars ? new string(b.Select(x => (char)x).ToArray()) : Encoding.Unicode.GetString(b);
        }
    }
}
