// Stand-in for HarmonyX, the Harmony fork that BepInEx ships: its PatchAll(Type), which Lib.Harmony lacks.
using System;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Patches the methods of one class that carry [HarmonyPatch].</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
