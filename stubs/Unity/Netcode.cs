// Stand-in for Unity Netcode for GameObjects: one process is one peer. Buffers really serialise; named messages go to an outbox
// that the host driver reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode.Components
{
    /// <summary>Synchronises a transform; nothing is sent here, it keeps the namespace the mod imports.</summary>
    public class NetworkTransform : NetworkBehaviour { }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>
        /// Fixed to true from the start. Netcode's IsServer is read-only and is false until the
        /// manager starts as server or host.
        /// </summary>
        public bool IsServer = true;
        public ulong LocalClientId;
        public List<ulong> ConnectedClientsIds = new List<ulong> { ServerClientId };
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();

        void Awake() => Singleton = this;
    }

    public class NetworkConfig
    {
        public NetworkPrefabCollection Prefabs = new NetworkPrefabCollection();
    }

    // Named apart from LethalLib's NetworkPrefabs, which the mod reaches by its short name beside this namespace.
    public class NetworkPrefabCollection
    {
        public List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong lastId;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; set; }
        public bool IsSpawned { get; private set; }

        /// <summary>
        /// Netcode lets only the server spawn and throws for an object already spawned. This stub
        /// checks neither, and a second call gives a new id and leaves the old id's entry in
        /// SpawnedObjects.
        /// </summary>
        public void Spawn()
        {
            NetworkObjectId = ++lastId;
            IsSpawned = true;
            NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
        }

        void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<NetworkObject>() is NetworkObject no) return no;
                return null;
            }
        }

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        /// <summary>Stand-in only: every message sent, with its target, for the host driver to read.</summary>
        public readonly List<(string name, ulong target, byte[] data)> Outbox = new List<(string, ulong, byte[])>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery mode is ignored and nothing is sent; the bytes only land in Outbox.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            Outbox.Add((messageName, clientId, messageStream.ToArray()));

        /// <summary>Stand-in only: a message from another client reaches the handler registered under its name.</summary>
        public void Deliver(string messageName, ulong senderClientId, byte[] data) => handlers[messageName](senderClientId, new FastBufferReader(data));
    }

    public struct FastBufferWriter : IDisposable
    {
        readonly MemoryStream stream;
        readonly int capacity;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream();
            capacity = Math.Max(size, maxSize);
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            var bytes = new byte[Unsafe.SizeOf<T>()];
            if (stream.Length + bytes.Length > capacity) throw new OverflowException("The value does not fit in what is left of the writer's size");
            MemoryMarshal.Write(bytes, in value);
            stream.Write(bytes, 0, bytes.Length);
        }

        public byte[] ToArray() => stream.ToArray();

        /// <summary>
        /// Does nothing here, where Netcode's Dispose releases the writer's native buffer.
        /// </summary>
        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        readonly byte[] data;
        readonly int[] position;

        public FastBufferReader(byte[] data)
        {
            this.data = data;
            position = new int[1];
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Unsafe.SizeOf<T>();
            if (position[0] + size > data.Length) throw new OverflowException("The message has fewer bytes left than the value needs");
            value = MemoryMarshal.Read<T>(data.AsSpan(position[0], size));
            position[0] += size;
        }

        public void Dispose() { }
    }
}
