using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CSync.Lib;
using GameNetcodeStuff;
using HarmonyLib;
using ShotgunPlus;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShotgunPlus.Tests;

/// <summary>One world for all tests: the plugin loaded the way BepInEx loads it, the main menu visited twice
/// (with another shotgun plugin's patches in place), then the lobby started.</summary>
internal static class Game
{
    internal static readonly StringWriter Log = new();
    internal static readonly PlayerControllerB Player;
    internal static readonly Item Shotgun, Ammo, Explosive;
    private static int lane;

    static Game()
    {
        Console.SetOut(Log);
        var original = AccessTools.Method(typeof(ShotgunItem), nameof(ShotgunItem.GetItemDataToSave));
        new Harmony("someone.BetterShotgun").Patch(original, postfix: new HarmonyMethod(typeof(Game), nameof(BetterShotgunPatch)));
        new Harmony("someone.OtherMod").Patch(original, postfix: new HarmonyMethod(typeof(Game), nameof(OtherModPatch)));
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        GameScenes.LoadMainMenu();
        GameScenes.LoadMainMenu();
        Player = GameScenes.LoadLobby();
        Time.Step(0.02f);
        Item[] items = Resources.FindObjectsOfTypeAll<Item>();
        Shotgun = items.First(i => i.name == "Shotgun");
        Ammo = items.First(i => i.name == "GunAmmo");
        Explosive = items.First(i => i.name == "ExplosiveShell");
    }

    private static void BetterShotgunPatch() { }
    private static void OtherModPatch() { }

    /// <summary>Past streaks and puffs gone, the local player alone in a new lane, holding a new shotgun with
    /// these shells, left barrel first.</summary>
    internal static ShotgunItem Gun(params byte[] shells)
    {
        Frames(2.1f);
        Player.transform.position = new Vector3(100f * ++lane, 0f, 0f);
        Array.Clear(Player.ItemSlots);
        Player.currentlyHeldObjectServer = null;
        var gun = GameScenes.Give<ShotgunItem>(Player, Shotgun);
        gun.shellsLoaded = shells.Length;
        for (int i = 0; i < shells.Length; i++) Barrels.Set(gun, i, shells[i]);
        return gun;
    }

    /// <summary>A point in the current lane, z metres ahead of the player.</summary>
    internal static Vector3 At(float z, float x = 0f) => new Vector3(100f * lane + x, 0f, z);

    internal static void Frames(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.05f) Time.Step(0.05f);
    }

    internal static LineRenderer[] Streaks => Resources.FindObjectsOfTypeAll<LineRenderer>();
    internal static GameObject[] Puffs => Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == "ShotgunPlus Puff").ToArray();

    /// <summary>The host's settings, changed so, synced to this client.</summary>
    internal static void Settings(Action<ShotgunConfig> change)
    {
        var host = new ShotgunConfig(new ConfigFile(Path.Combine(AppContext.BaseDirectory, "host.cfg"), true));
        change(host);
        ConfigManager.SyncFromHost(host);
    }
}

/// <summary>An enemy that notes the hit id and explosions it took.</summary>
public class Recorder : EnemyAI
{
    public int hitId, explosions;

    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        hitId = hitID;
        base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public override void HitFromExplosion(float distance) => explosions++;
}

/// <summary>A scene prop that can be hit.</summary>
public class Prop : MonoBehaviour, IHittable
{
    public int hits;

    public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) => ++hits > 0;
}
