// Stand-in for Netcode for GameObjects (Unity.Netcode). One process, the host's: spawning gives ids, and a named
// message is delivered, as real bytes, to the handler registered for its name, with the sender's client id.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }
    public bool IsServer { get; set; }
    public bool IsHost { get; private set; }
    public bool IsListening { get; private set; }
    /// <summary>This process's client id; the host's is the server's.</summary>
    public ulong LocalClientId { get; set; }
    public NetworkConfig NetworkConfig { get; } = new();
    public NetworkSpawnManager SpawnManager { get; } = new();
    public CustomMessagingManager CustomMessagingManager { get; private set; }

    private void Awake() => Singleton = this;

    public bool StartHost()
    {
        IsServer = IsHost = IsListening = true;
        CustomMessagingManager = new CustomMessagingManager();
        return true;
    }

    public void AddNetworkPrefab(GameObject prefab) => NetworkConfig.Prefabs.prefabs.Add(prefab);
}

public class NetworkConfig
{
    public NetworkPrefabs Prefabs { get; } = new();
}

public class NetworkPrefabs
{
    internal readonly List<GameObject> prefabs = new();
    public bool Contains(GameObject prefab) => prefabs.Contains(prefab);
}

public class NetworkSpawnManager
{
    public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
}

public class NetworkObject : MonoBehaviour
{
    private static ulong lastId;
    public ulong NetworkObjectId { get; private set; }
    public ulong OwnerClientId { get; set; }

    /// <summary>
    /// There is no server check in this stub: it hands out the next id wherever it is called,
    /// whereas Netcode throws unless the caller is the server.
    /// </summary>
    public void Spawn()
    {
        NetworkObjectId = ++lastId;
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
    }
}

public class NetworkBehaviour : MonoBehaviour
{
    public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);
    /// <summary>
    /// Both sends ignore the target and at once deliver to this process's own handler, with the
    /// local client id as sender. Netcode sends over the network to the given client or to all
    /// clients.
    /// </summary>
    public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream) => Deliver(messageName, messageStream);
    public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream) => Deliver(messageName, messageStream);

    private void Deliver(string name, FastBufferWriter w)
    {
        if (handlers.TryGetValue(name, out HandleNamedMessageDelegate h))
            h(NetworkManager.Singleton.LocalClientId, new FastBufferReader { bytes = w.bytes.ToArray() });
    }
}

public struct FastBufferWriter : IDisposable
{
    internal readonly List<byte> bytes;
    private readonly int size;

    public FastBufferWriter(int size, Allocator allocator)
    {
        bytes = new List<byte>(size);
        this.size = size;
    }

    public void WriteValueSafe<T>(ref T value) where T : unmanaged
    {
        Span<byte> raw = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
        if (bytes.Count + raw.Length > size) throw new OverflowException("Writing past the end of the buffer");
        bytes.AddRange(raw.ToArray());
    }

    /// <summary>
    /// Frees nothing in this stub; Netcode's writer releases its native buffer on Dispose.
    /// </summary>
    public void Dispose() { }
}

public struct FastBufferReader
{
    internal byte[] bytes;
    private int position;

    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = default;
        Span<byte> raw = MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1));
        if (position + raw.Length > bytes.Length) throw new OverflowException("Reading past the end of the buffer");
        bytes.AsSpan(position, raw.Length).CopyTo(raw);
        position += raw.Length;
    }
}
