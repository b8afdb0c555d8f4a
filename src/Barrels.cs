/*
 * Keeps a shell type per barrel for each shotgun in a weak table keyed by the gun, so the data
 * lives only as long as the gun object does. Reads, writes, shots, network updates, nutcracker
 * reloads and save/load all work on the same two-byte array, and every change ends in Visuals so
 * the model's shell materials match. Type 0 is the standard round: new entries, empty barrels,
 * cleared barrels and unknown ids all become 0. Share sends the owner's pair through Net, and
 * Received applies it on the other clients.
 */
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// Shell types of a gun's two barrels: their look on the model, sharing with other clients
/// and the gun's save data.
/// </summary>
internal static class Barrels
{
    private class State
    {
        // Shell type per barrel: [0] the left, [1] the right.
        public byte[] types = new byte[2];
    }

    /// <summary>
    /// GetOrCreateValue adds a fresh State with both barrels at 0 the first time a gun is seen. An
    /// entry is dropped once its gun object is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ShotgunItem, State> table = new();

    /// <summary>NutcrackerEnemyAI's private "gun" field.</summary>
    internal static readonly AccessTools.FieldRef<NutcrackerEnemyAI, ShotgunItem> nutGun =
        AccessTools.FieldRefAccess<NutcrackerEnemyAI, ShotgunItem>("gun");

    private static byte[] Of(ShotgunItem g)
    {
        return table.GetOrCreateValue(g).types;
    }

    internal static byte Get(ShotgunItem g, int barrel)
    {
        // A barrel at or past shellsLoaded reads as standard whatever the array holds. For
        // example, with one shell loaded, Get(g, 1) returns 0.
        if (g == null || barrel < 0 || barrel >= 2 || barrel >= g.shellsLoaded) return 0;
        return Of(g)[barrel];
    }

    internal static void Set(ShotgunItem g, int barrel, byte t)
    {
        // Unlike Get, this ignores shellsLoaded, so a type can be stored before its shell counts
        // as loaded.
        if (g == null || barrel < 0 || barrel > 1) return;
        Of(g)[barrel] = t;
        Visuals(g);
    }

    /// <summary>Updates the barrels after a shot: with two or more shells both go back to
    /// standard, otherwise the right barrel's round moves to the left one.</summary>
    internal static void Fired(ShotgunItem g, int shells)
    {
        var d = Of(g);
        // With one shell, [0, 3] becomes [3, 0].
        if (shells >= 2) { d[0] = 0; d[1] = 0; }
        else { d[0] = d[1]; d[1] = 0; }
        Visuals(g);
    }

    /// <summary>Gives the left and right shells on the model their round's material.</summary>
    internal static void Visuals(ShotgunItem g)
    {
        if (g == null) return;
        var d = Of(g);
        var mat0 = ShellRegistry.Mat(d[0]);
        var mat1 = ShellRegistry.Mat(d[1]);
        // A null material, when the registry has none for the id, leaves the renderer's current
        // material in place.
        if (g.shotgunShellLeft != null && mat0 != null) g.shotgunShellLeft.sharedMaterial = mat0;
        if (g.shotgunShellRight != null && mat1 != null) g.shotgunShellRight.sharedMaterial = mat1;
    }

    internal static void InHand(ShotgunItem g, byte t)
    {
        var m = ShellRegistry.Mat(t);
        if (g != null && g.shotgunShellInHand != null && m != null) g.shotgunShellInHand.sharedMaterial = m;
    }

    internal static void Share(ShotgunItem g)
    {
        // Without a NetworkObject there is no id to send.
        if (g == null || g.NetworkObject == null) return;
        var d = Of(g);
        Net.Send(Net.Kind.Barrels, g.NetworkObjectId, d[0], d[1]);
    }

    internal static void Received(ulong id, byte b0, byte b1)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)) return;
        var g = obj.GetComponent<ShotgunItem>();
        if (g == null || g.IsOwner) return; // The owner client already knows.
        // Ids outside the registry become 0, so a bad message shows standard shells.
        var d = Of(g);
        d[0] = Clamp(b0);
        d[1] = Clamp(b1);
        Visuals(g);
        ReloadPatches.Refresh(g);
    }

    private static byte Clamp(int id)
    {
        // With four registered types, ids 0 to 3 pass, while 4 or -1 become 0.
        return id < 0 || id >= ShellRegistry.All.Count ? (byte)0 : (byte)id;
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "ReloadGunClientRpc")]
    [HarmonyPostfix]
    private static void NutcrackerReload(NutcrackerEnemyAI __instance)
    {
        // Every nutcracker reload clears both barrels to standard.
        var g = nutGun(__instance);
        if (g == null) return;
        var d = Of(g);
        d[0] = 0;
        d[1] = 0;
        Visuals(g);
    }

    [HarmonyPatch(typeof(NutcrackerEnemyAI), "FireGun")]
    [HarmonyPrefix]
    private static void NutcrackerFire(NutcrackerEnemyAI __instance, ref Vector3 gunForward)
    {
        var g = nutGun(__instance);
        if (g == null) return;
        var type = Get(g, 0);
        // Only the left barrel is read, and through Get it reads 0 when no shell is loaded. A
        // non-zero type sets the vector's length to 1 + 4 * type, so type 2 gives length 9. Type 0
        // leaves the vector as it came.
        if (type != 0) gunForward = gunForward.normalized * (1 + 4 * type);
    }

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.GetItemDataToSave))]
    [HarmonyPostfix]
    private static void Save(ShotgunItem __instance, ref int __result)
    {
        int loaded = Mathf.Clamp(__instance.shellsLoaded, 0, 2);
        byte b0 = Get(__instance, 0), b1 = Get(__instance, 1);
        // With both barrels standard the game's own value is kept. Otherwise two shells with left
        // 1 and right 3 save as 2 + 10 + 300 = 312.
        if (b0 == 0 && b1 == 0) return;
        // 0..2 loaded + 10*left + 100*right (ids stay well under 10).
        __result = loaded + 10 * b0 + 100 * b1;
    }

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.LoadItemSaveData))]
    [HarmonyPostfix]
    private static void Load(ShotgunItem __instance, int saveData)
    {
        if (saveData < 10) return; // Vanilla saves (0..2) keep standard shells.
        // Unknown shell ids load as standard.
        __instance.shellsLoaded = Mathf.Clamp(saveData % 10, 0, 2);
        var d = Of(__instance);
        d[0] = Clamp(saveData / 10 % 10);
        d[1] = Clamp(saveData / 100);
        Visuals(__instance);
    }
}
