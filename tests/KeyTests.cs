/*
 * Presses the mode and reload keybinds through the input system while the local player holds a
 * shotgun. The tests check the mode cycle and control tips, the player states that block keys,
 * which barrel each reload fills, and tips sent through a second plugin's own tip call once its
 * patch is applied. Game.Frames(0.5f) after a reload lets it finish before the gun state is read.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine.InputSystem;
using Xunit;

namespace ShotgunPlus.Tests;

public class KeyTests
{
    /// <summary>
    /// The tip line shows these bindings as [T] and [R].
    /// </summary>
    private const string ModeKey = "<Keyboard>/t", ReloadKey = "<Keyboard>/r";

    [Fact]
    public void ModeKeyStepsTheHeldShotgunAndShowsItInTheTips()
    {
        ShotgunItem gun = Game.Gun();
        Assert.Equal(ShotMode.Single, ShotModes.ModeFor(gun));
        InputSystem.Press(ModeKey);
        Assert.Equal(ShotMode.Double, ShotModes.ModeFor(gun));
        Assert.Equal(new[] { "Fire : [LMB]", "Reload : [R]", "Mode: Double : [T]" }, HUDManager.Instance.controlTipLines);
        // Two more presses from Double come back to Single, so the cycle has three modes.
        InputSystem.Press(ModeKey);
        InputSystem.Press(ModeKey);
        Assert.Equal(ShotMode.Single, ShotModes.ModeFor(gun));
    }

    [Fact]
    public void KeysAreIgnoredWhileDeadAtTheTerminalTypingOrInTheQuickMenu()
    {
        ShotgunItem gun = Game.Gun();
        GameScenes.Give<GunAmmo>(Game.Player, Game.Ammo);
        var player = Game.Player;
        // Each setter switches on one blocking state at a time. While it is on, neither key may
        // change the mode or start a reload, and it is switched off again before the asserts so
        // each state is tested alone.
        foreach (System.Action<bool> state in new System.Action<bool>[]
                 { v => player.isPlayerDead = v, v => player.inTerminalMenu = v, v => player.isTypingChat = v, v => player.quickMenuManager.isMenuOpen = v })
        {
            state(true);
            InputSystem.Press(ModeKey);
            InputSystem.Press(ReloadKey);
            state(false);
            Assert.Equal(ShotMode.Single, ShotModes.ModeFor(gun));
            Assert.False(gun.isReloading);
        }
    }

    [Fact]
    public void ReloadKeyLoadsShellTypesIntoTheLeftThenTheRightBarrel()
    {
        ShotgunItem gun = Game.Gun();
        GameScenes.Give<GunAmmo>(Game.Player, Game.Ammo);
        GameScenes.Give<GunAmmo>(Game.Player, Game.Explosive);
        // After two reloads the left barrel holds type 0 and the right type 1, and both shells
        // leave the inventory.
        InputSystem.Press(ReloadKey);
        Game.Frames(0.5f);
        InputSystem.Press(ReloadKey);
        Game.Frames(0.5f);
        Assert.Equal(2, gun.shellsLoaded);
        Assert.Equal((0, 1), (Barrels.Get(gun, 0), Barrels.Get(gun, 1)));
        Assert.DoesNotContain(Game.Player.ItemSlots, i => i is GunAmmo);
        Assert.True(gun.shotgunShellLeft.enabled && gun.shotgunShellRight.enabled);
        Assert.Same(ShellRegistry.Mat(1), gun.shotgunShellRight.sharedMaterial);
        // The in-hand shell shows the type of the last shell loaded.
        Assert.Same(ShellRegistry.Mat(1), gun.shotgunShellInHand.sharedMaterial);
    }

    [Fact]
    public void ReloadDoesNothingWhileReloadingWhenFullOrWithNoShell()
    {
        ShotgunItem gun = Game.Gun();
        // With no shell in the inventory the key does not start a reload.
        InputSystem.Press(ReloadKey);
        Assert.False(gun.isReloading);
        GameScenes.Give<GunAmmo>(Game.Player, Game.Ammo);
        GameScenes.Give<GunAmmo>(Game.Player, Game.Ammo);
        InputSystem.Press(ReloadKey);
        // The second press comes while the first reload is running and is ignored, so only one of
        // the two shells is used.
        InputSystem.Press(ReloadKey);
        Game.Frames(0.5f);
        Assert.Equal(1, gun.shellsLoaded);
        // With the gun forced full, the key neither reloads nor uses the remaining shell.
        gun.shellsLoaded = 2;
        InputSystem.Press(ReloadKey);
        Assert.False(gun.isReloading);
        Assert.Single(Game.Player.ItemSlots, i => i is GunAmmo);
    }

    [Fact]
    public void AdvancedCompanyGetsTheShotgunTipsThroughItsOwnTips()
    {
        ShotgunItem gun = Game.Gun();
        var harmony = new Harmony("test.AdvancedCompany");
        ToolPatches.PatchAdvancedCompany(harmony);
        // Without the other plugin's entry in the chainloader list, the call applies no patch.
        Assert.Empty(harmony.GetPatchedMethods());
        // An empty plugin info under that id is enough for the second call to patch.
        Chainloader.PluginInfos["com.potatoepet.AdvancedCompany"] = new BepInEx.PluginInfo();
        ToolPatches.PatchAdvancedCompany(harmony);
        HUDManager.Instance.ChangeControlTipMultiple(new[] { "AdvancedCompany's own line" }, true, gun.itemProperties);
        // The patches and the added entry are removed before asserting, so other tests see
        // neither.
        harmony.UnpatchAll(harmony.Id);
        Chainloader.PluginInfos.Clear();
        Assert.Contains("Mode: Single : [T]", HUDManager.Instance.controlTipLines);
    }
}
