/*
 * Tops up shotgun hits on two enemies whose HitEnemy takes off less HP than the hit's force. Each
 * prefix stores the HP before the hit in Harmony's __state, and the matching postfix hands it to
 * Rest. Rest subtracts whatever the game did not take off. Each enemy has its own config switch.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;

namespace ShotgunPlus;

/// <summary>Lets the shotgun's full damage count on the Maneater and the Cadaver Bloom.</summary>
internal static class EnemyFixes
{
    internal const int HitId = 7348; // The shotgun's hit id.

    [HarmonyPatch(typeof(CaveDwellerAI), nameof(CaveDwellerAI.HitEnemy))]
    [HarmonyPrefix]
    private static void ManeaterBefore(CaveDwellerAI __instance, out int __state)
    {
        __state = __instance.enemyHP;
    }

    [HarmonyPatch(typeof(CaveDwellerAI), nameof(CaveDwellerAI.HitEnemy))]
    [HarmonyPostfix]
    private static void ManeaterAfter(CaveDwellerAI __instance, int force, int hitID, int __state)
    {
        if (!Plugin.Cfg.FixManeater.Value) return;
        // State 0 is left alone.
        if (__instance.currentBehaviourStateIndex == 0) return;
        Rest(__instance, force, hitID, __state);
    }

    [HarmonyPatch(typeof(CadaverBloomAI), nameof(CadaverBloomAI.HitEnemy))]
    [HarmonyPrefix]
    private static void BloomBefore(CadaverBloomAI __instance, out int __state)
    {
        __state = __instance.enemyHP;
    }

    [HarmonyPatch(typeof(CadaverBloomAI), nameof(CadaverBloomAI.HitEnemy))]
    [HarmonyPostfix]
    private static void BloomAfter(CadaverBloomAI __instance, int force, int hitID, int __state)
    {
        if (!Plugin.Cfg.FixCadaverBloom.Value) return;
        Rest(__instance, force, hitID, __state);
    }

    /// <summary>Only the shotgun's hit (hitID 7348): applies the part of the force the hit
    /// did not deal.</summary>
    private static void Rest(EnemyAI e, int force, int hitID, int before)
    {
        // Other hit ids, hits of force 1 or less, enemies at 0 HP before the hit, and dead enemies
        // are left as the game handled them.
        if (hitID != HitId || force <= 1 || before <= 0 || e.isEnemyDead) return;
        int dealt = before - e.enemyHP;
        // If the game took nothing off, nothing is added either.
        if (dealt <= 0) return;
        // Example: HP 5 before, force 3, HP 4 after. That gives dealt 1 and skipped 2, so HP ends
        // at 2.
        int skipped = force - dealt;
        if (skipped <= 0) return;

        // The after-hit HP is checked, so a kill the game already made is not repeated.
        bool wasAlive = e.enemyHP > 0;
        e.enemyHP -= skipped;
        // The topped-up damage kills at once on the owner's side.
        if (wasAlive && e.enemyHP <= 0 && e.IsOwner) e.KillEnemyOnOwnerClient();
    }
}
