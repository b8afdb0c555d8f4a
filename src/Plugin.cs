using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CSync.Lib;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace ShotgunPlus;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("evaisa.lethallib", DependencyFlags.HardDependency)]
[BepInDependency("com.rune580.LethalCompanyInputUtils", DependencyFlags.HardDependency)]
[BepInDependency("com.sigurd.csync", "5.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "Obrobex.ShotgunPlus";
    public const string Name = "ShotgunPlus";
    public const string Version = "1.0.2";

    internal static ManualLogSource Log;
    internal static ShotgunConfig Cfg;
    internal static Keybinds Keys;

    /// <summary>
    /// Logger and config are set before any patch is applied, so patched methods find them ready.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        Cfg = new ShotgunConfig(Config);
        // Re-apply the item settings once the host's config has synced.
        Cfg.InitialSyncCompleted += (_, _) => ItemSync.Apply("config synced from host");
        Keys = new Keybinds();
        Keys.ReloadKey.performed += OnReloadKey;
        Keys.ModeKey.performed += OnModeKey;

        SceneManager.sceneLoaded += OnSceneLoaded;

        Harmony harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(PelletPatches));
        harmony.PatchAll(typeof(ReloadPatches));
        harmony.PatchAll(typeof(ToolPatches));
        harmony.PatchAll(typeof(ItemSyncPatch));
        harmony.PatchAll(typeof(Barrels));
        harmony.PatchAll(typeof(Net));
        harmony.PatchAll(typeof(EnemyFixes));
        ToolPatches.PatchAdvancedCompany(harmony);

        Log.LogInfo($"{Name} {Version} loaded.");
    }

    /// <summary>
    /// Set once the shotgun and its ammo have been registered, on the first visit to the main menu.
    /// </summary>
    private static bool registered;

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name != "MainMenu") return;
        // Lookup and registration happen only on the first menu visit of the session.
        if (!registered)
        {
            registered = true;

            // FindObjectsOfTypeAll also finds loaded assets outside the scene; when a name matches
            // nothing, FirstOrDefault passes null.
            Item[] all = Resources.FindObjectsOfTypeAll<Item>();
            Compat.TakeOverShotgun();
            ItemSync.Register(all.FirstOrDefault(i => i.name == "Shotgun"), all.FirstOrDefault(i => i.name == "GunAmmo"));
        }
        // On every visit to the menu the network prefabs are made sure of.
        ItemSync.EnsureNetworkPrefabs();
    }

    /// <summary>
    /// Steps the shotgun in hand to its next mode. Does nothing while the player is dead, at a terminal,
    /// typing in chat or in the quick menu.
    /// </summary>
    private static void OnModeKey(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || GameNetworkManager.Instance == null) return;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        // IsOwner limits the key to the player object this client controls.
        if (player == null || !player.IsOwner || player.isPlayerDead || player.inTerminalMenu ||
            player.isTypingChat || player.quickMenuManager.isMenuOpen) return;

        if (player.currentlyHeldObjectServer is ShotgunItem shotgun) ShotModes.Next(shotgun);
    }

    /// <summary>
    /// Reloads the shotgun in hand, under the same conditions as the mode key and only when it is not
    /// already reloading.
    /// </summary>
    private static void OnReloadKey(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed || GameNetworkManager.Instance == null) return;
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
        if (player == null || !player.IsOwner || player.isPlayerDead || player.inTerminalMenu ||
            player.isTypingChat || player.quickMenuManager.isMenuOpen) return;

        // Pressing reload during a reload does nothing.
        if (player.currentlyHeldObjectServer is ShotgunItem shotgun && !shotgun.isReloading)
            ReloadPatches.Reload(shotgun);
    }
}
