using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ShotgunPlus;

/// <summary>Reloading with shell types: each shell's type goes into the barrel it is loaded into.</summary>
internal static class ReloadPatches
{
    /// <summary>The game's private <c>StartReloadGun</c>.</summary>
    private static readonly MethodInfo startReload = AccessTools.Method(typeof(ShotgunItem), "StartReloadGun");

    /// <summary>Starts the game's own reload, which needs a shell in the holder's inventory and a free barrel.</summary>
    internal static void Reload(ShotgunItem gun)
    {
        startReload.Invoke(gun, null);
    }

    /// <summary>The shell the game found (in <c>ammoSlotToUse</c>) gives its type to the barrel being loaded: the
    /// first shell fills the left barrel, the second the right.</summary>
    [HarmonyPatch(typeof(ShotgunItem), "ReloadedGun")]
    [HarmonyPostfix]
    private static void ShellFound(ShotgunItem __instance, bool __result)
    {
        if (!__result) return;
        Item item = __instance.playerHeldBy.ItemSlots[__instance.ammoSlotToUse].itemProperties;
        // Unknown shells load as standard.
        byte type = ShellRegistry.All.FirstOrDefault(s => s.Item == item)?.Id ?? 0;
        Barrels.Set(__instance, __instance.shellsLoaded, type);
        Barrels.InHand(__instance, type);
        Barrels.Share(__instance);
    }

    /// <summary>Shows the loaded shells on the model and, in the local player's hands, the control tips anew.</summary>
    internal static void Refresh(ShotgunItem gun)
    {
        if (gun.shotgunShellLeft != null) gun.shotgunShellLeft.enabled = gun.shellsLoaded > 0;
        if (gun.shotgunShellRight != null) gun.shotgunShellRight.enabled = gun.shellsLoaded > 1;
        if (gun.playerHeldBy != null && GameNetworkManager.Instance != null &&
            gun.playerHeldBy == GameNetworkManager.Instance.localPlayerController)
            gun.SetControlTipsForItem();
    }
}
