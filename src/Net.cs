/*
 * Sends small named messages holding a kind, a network object id and two bytes, with the host as
 * the hub. A client sends to the server, which applies the message and relays it to all clients.
 * Hook registers the handler on StartOfRound.Awake. Send writes the fields, and OnMessage reads
 * them back in the same order and passes them to Do, which calls Barrels.Received or Explosion.
 * Messages are dropped quietly while networking isn't running.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// Tiny synced messages between clients (gun barrels, explosions). Sent as named
/// messages, relayed by the host.
/// </summary>
internal static class Net
{
    private const string Name = "ExampleAuthor.ShotgunPlus";

    /// <summary>
    /// The kind is sent as its byte value and cast back on receipt, so the order of members is part
    /// of the message format.
    /// </summary>
    internal enum Kind : byte { Barrels, Explosion }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    private static void Hook()
    {
        var messages = NetworkManager.Singleton != null ? NetworkManager.Singleton.CustomMessagingManager : null;
        if (messages == null)
        {
            Plugin.Log.LogWarning("No network messages yet: shell types won't be shared this lobby.");
            return;
        }

        // Any earlier handler under this name is removed first, so registering on a later Awake
        // does not clash. A throw from the removal is ignored.
        try { messages.UnregisterNamedMessageHandler(Name); } catch { }
        messages.RegisterNamedMessageHandler(Name, OnMessage);
    }

    internal static void Send(Kind kind, ulong id, byte a = 0, byte b = 0)
    {
        var manager = NetworkManager.Singleton;
        // Nothing is sent before the manager is listening.
        if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null) return;

        // The server doesn't message itself. It applies the message directly, except Barrels,
        // whose data the owner already holds, and then relays it to everyone.
        if (manager.IsServer)
        {
            if (kind != Kind.Barrels) Do(kind, id, a, b); // The server runs it itself too.
            Forward(kind, id, a, b);
            return;
        }

        // 16 bytes holds the 11 written: 1 for the kind, 8 for the id and 1 each for the two
        // bytes.
        var w = new FastBufferWriter(16, Allocator.Temp);
        try
        {
            Write(ref w, kind, id, a, b);
            // Client id 0 is the server, so a client only ever sends to the host.
            manager.CustomMessagingManager.SendNamedMessage(Name, 0UL, w);
        }
        finally
        {
            // The Temp-allocated writer is disposed even if sending throws.
            w.Dispose();
        }
    }

    private static void Forward(Kind kind, ulong id, byte a, byte b)
    {
        var w = new FastBufferWriter(16, Allocator.Temp);
        try
        {
            Write(ref w, kind, id, a, b);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessageToAll(Name, w);
        }
        finally
        {
            w.Dispose();
        }
    }

    /// <summary>
    /// OnMessage reads these four values in this exact order.
    /// </summary>
    private static void Write(ref FastBufferWriter w, Kind kind, ulong id, byte a, byte b)
    {
        byte k = (byte)kind;
        w.WriteValueSafe(ref k);
        w.WriteValueSafe(ref id);
        w.WriteValueSafe(ref a);
        w.WriteValueSafe(ref b);
    }

    private static void OnMessage(ulong sender, FastBufferReader r)
    {
        try
        {
            r.ReadValueSafe(out byte k);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out byte a);
            r.ReadValueSafe(out byte b);
            var manager = NetworkManager.Singleton;
            // The server ignores messages from its own client id, so it never runs or relays one
            // twice.
            if (manager.IsServer && sender == NetworkManager.ServerClientId) return; // We sent this one.
            Do((Kind)k, id, a, b);
            // Only the server relays. A client just applies what it gets.
            if (manager.IsServer) Forward((Kind)k, id, a, b);
        }
        catch (Exception e)
        {
            // A short or unreadable message is logged and dropped.
            Plugin.Log.LogWarning("Shell message: " + e.Message);
        }
    }

    private static void Do(Kind kind, ulong id, byte a, byte b)
    {
        // Unknown kinds do nothing.
        if (kind == Kind.Barrels) Barrels.Received(id, a, b);
        else if (kind == Kind.Explosion) Explosion(id);
    }

    /// <summary>Hits the spawned enemy with an explosion here too, if it is still alive.</summary>
    private static void Explosion(ulong id)
    {
        var manager = NetworkManager.Singleton;
        // An id that isn't spawned on this client is ignored.
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return;
        var enemy = obj.GetComponent<EnemyAI>();
        if (enemy != null && !enemy.isEnemyDead) enemy.HitFromExplosion(0);
    }
}
