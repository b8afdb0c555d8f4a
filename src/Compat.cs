/*
 * Runs once and strips another shotgun mod's Harmony patches from the shotgun, nutcracker and
 * shell methods, while keeping this plugin's own. It walks every patched method, keeps those
 * declared on the three types, and unpatches each matching prefix, postfix, transpiler and
 * finalizer one at a time. It then logs the owners and the count.
 */
using System;
using System.Linq;
using HarmonyLib;

namespace ShotgunPlus;

/// <summary>
/// BetterShotgun patches the same methods and would stack on top of this mod (double
/// blasts, wrong save counts). Its shotgun patches are removed and the player is told so in the log.
/// </summary>
internal static class Compat
{
    /// <summary>
    /// This is set before the work starts, so a failed pass is not retried.
    /// </summary>
    private static bool done;

    /// <summary>Only ONE of these two shotgun mods may act. Found => its patches are removed.</summary>
    internal static void TakeOverShotgun()
    {
        if (done) return;
        done = true;
        try
        {
            var names = new System.Collections.Generic.HashSet<string>();
            int taken = 0;
            // ToList copies the methods first, since Unpatch changes the patch data being walked.
            foreach (var original in Harmony.GetAllPatchedMethods().ToList())
            {
                var owner = original.DeclaringType;
                if (owner != typeof(ShotgunItem) && owner != typeof(NutcrackerEnemyAI) && owner != typeof(GunAmmo))
                    continue;
                var info = Harmony.GetPatchInfo(original);
                if (info == null) continue;

                foreach (var p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).ToList())
                {
                    // The owner match is a case-insensitive substring test. This plugin's own Guid
                    // is skipped even if it would match.
                    if (p.owner == Plugin.Guid || p.owner.IndexOf("BetterShotgun", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;
                    // A Harmony instance made with the owner's id removes just that patch method
                    // from this original.
                    new Harmony(p.owner).Unpatch(original, p.PatchMethod);
                    names.Add(p.owner);
                    taken++;
                }
            }

            if (taken > 0)
                Plugin.Log.LogWarning(
                    $"{string.Join(", ", names)} is installed too. ShotgunPlus does what it does, so its {taken} shotgun " +
                    $"patches were turned off (two mods changing the same shot would fire it twice). You can remove it.");
        }
        catch (Exception e)
        {
            // Any error is logged and swallowed, so startup goes on with the other mod's remaining
            // patches left in place.
            Plugin.Log.LogWarning("BetterShotgun check: " + e.Message);
        }
    }
}
