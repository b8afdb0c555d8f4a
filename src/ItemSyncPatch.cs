/*
 * Applies the host's configured store prices to the terminal each time StartOfRound starts, after
 * other postfixes.
 */
using HarmonyLib;

namespace ShotgunPlus;

/// <summary>Puts the host's store prices on the terminal.</summary>
internal static class ItemSyncPatch
{
    /// <summary>Applies the host's prices when the round starts, after other postfixes.</summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Low)]
    private static void LobbyStart()
    {
        // Clients leave their terminal as it is.
        if (ItemSync.IsHost) ItemSync.Apply("host lobby start");
    }
}
