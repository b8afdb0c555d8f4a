using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;

namespace ShotgunPlus;

/// <summary>The shotgun's control tips: the item's own, the Reload key and the Mode key with the gun's mode.</summary>
internal static class ToolPatches
{
    private const string AdvancedCompanyGuid = "com.potatoepet.AdvancedCompany";

    private static string[] Tips(ShotgunItem gun)
    {
        return gun.itemProperties.toolTips.Concat(new[]
        {
            $"Reload : [{Plugin.Keys.ReloadKey.GetBindingDisplayString()}]",
            $"Mode: {ShotModes.ModeFor(gun)} : [{Plugin.Keys.ModeKey.GetBindingDisplayString()}]",
        }).ToArray();
    }

    [HarmonyPatch(typeof(ShotgunItem), nameof(ShotgunItem.SetControlTipsForItem))]
    [HarmonyPostfix]
    private static void ShotgunTips(ShotgunItem __instance)
    {
        HUDManager.Instance.ChangeControlTipMultiple(Tips(__instance), true, __instance.itemProperties);
    }

    /// <summary>AdvancedCompany sets item tips its own way: where it is loaded, the held shotgun's lines go in
    /// wherever its item's tips are set.</summary>
    internal static void PatchAdvancedCompany(Harmony harmony)
    {
        if (!Chainloader.PluginInfos.ContainsKey(AdvancedCompanyGuid)) return;
        harmony.Patch(AccessTools.Method(typeof(HUDManager), nameof(HUDManager.ChangeControlTipMultiple)),
            prefix: new HarmonyMethod(typeof(ToolPatches), nameof(AdvancedCompanyTips)));
    }

    private static void AdvancedCompanyTips(ref string[] allLines, Item itemProperties)
    {
        PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
        if (player != null && player.currentlyHeldObjectServer is ShotgunItem gun && gun.itemProperties == itemProperties)
            allLines = Tips(gun);
    }
}
