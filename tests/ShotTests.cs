/*
 * Fires the shotgun in each mode through ShootGunAndSync in a scene built by GameScenes, and
 * checks pellets, damage, barrel state, visuals and fallbacks. Mode reaches a mode by stepping
 * ShotModes.Next. Tests that fire twice wait 2.1 seconds of frames and set shellsLoaded again, so
 * the first shot's effects are gone before the second.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShotgunPlus.Tests;

public class ShotTests
{
    /// <summary>
    /// A wide box on the room layer where pellets stop, so their impact puffs have a surface to
    /// appear on.
    /// </summary>
    private static GameObject Wall(float z) => GameScenes.Box("Wall", Game.At(z), new Vector3(20f, 6f, 1f), GameScenes.RoomLayer);

    private static void Mode(ShotgunItem gun, ShotMode mode)
    {
        while (ShotModes.ModeFor(gun) != mode) ShotModes.Next(gun);
    }

    [Fact]
    public void SingleShotHurtsTheEnemyWithTheShotgunsHitAndSpendsOneShell()
    {
        ShotgunItem gun = Game.Gun(0, 1);
        var enemy = GameScenes.NewEnemy<Recorder>(Game.At(10f), 20);
        // A prop on layer 0 in front of the enemy records one hit while the enemy is still
        // damaged.
        var prop = GameScenes.Box("Prop", Game.At(5f, -1f), new Vector3(2f, 4f, 1f), 0).AddComponent<Prop>();
        gun.ShootGunAndSync(true);
        Assert.True(enemy.enemyHP < 20);
        Assert.Equal(EnemyFixes.HitId, enemy.hitId);
        Assert.Equal(1, prop.hits);
        // Single fires the left barrel only, and the remaining type-1 shell moves to index 0.
        Assert.Equal(1, gun.shellsLoaded);
        Assert.Equal(1, Barrels.Get(gun, 0));
        Assert.Equal(ScreenShakeType.Big, HUDManager.Instance.lastShake);
        Assert.True(gun.gunBulletsRicochetAudio.isPlaying);
    }

    [Fact]
    public void TheSameShotTakesTheSamePelletDirections()
    {
        ShotgunItem gun = Game.Gun(0);
        Wall(10f);
        gun.ShootGunAndSync(true);
        // Ten puffs land on the wall, and the same shot fired again lands at the same positions.
        Vector3[] first = Game.Puffs.Select(p => p.transform.position).ToArray();
        Game.Frames(2.1f);
        gun.shellsLoaded = 1;
        gun.ShootGunAndSync(true);
        Assert.Equal(10, first.Length);
        Assert.Equal(first, Game.Puffs.Select(p => p.transform.position));
    }

    [Fact]
    public void DoubleFiresBothBarrelsAndTheExplosiveShellReachesTheEnemy()
    {
        ShotgunItem gun = Game.Gun(0, 1);
        Mode(gun, ShotMode.Double);
        var enemy = GameScenes.NewEnemy<Recorder>(Game.At(6f), 50);
        gun.ShootGunAndSync(true);
        Assert.Equal(0, gun.shellsLoaded);
        // Two shell types give two streak colours, with red for the explosive shell.
        Assert.Equal(2, Game.Streaks.Select(s => s.sharedMaterial.GetColor("_Color")).Distinct().Count());
        Assert.Contains(Game.Streaks, s => s.sharedMaterial.GetColor("_Color").Equals(Color.red));
        // The explosive shell detonates once, at the enemy's position.
        Assert.Equal(1, enemy.explosions);
        Assert.Contains(Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == "explosionEffect" && g.transform.position.Equals(enemy.transform.position));
        // Once fired, the right shell's material is back to type 0.
        Assert.Same(ShellRegistry.Mat(0), gun.shotgunShellRight.sharedMaterial);
    }

    [Fact]
    public void ChokeBurstsFromTheChokePointOnAMissAndSpendsTheShotOnOnePelletOnAHit()
    {
        ShotgunItem gun = Game.Gun(0, 0);
        Mode(gun, ShotMode.Choke);
        gun.ShootGunAndSync(true);
        // The choke point is ChokeDistance ahead at height 1.4, and all ten streaks start there
        // when nothing is hit first.
        Vector3 choke = Game.At(Plugin.Cfg.ChokeDistance.Value) + new Vector3(0f, 1.4f, 0f);
        Assert.Equal(10, Game.Streaks.Count(s => Vector3.Distance(s.GetPosition(0), choke) < 0.01f));

        Game.Frames(2.1f);
        // With an enemy in the way only one streak is drawn, and the enemy loses exactly 1 HP.
        var enemy = GameScenes.NewEnemy<EnemyAI>(Game.At(5f), 20);
        gun.ShootGunAndSync(true);
        Assert.Single(Game.Streaks);
        Assert.Equal(19, enemy.enemyHP);
    }

    [Fact]
    public void APlayerIsHurtOnTheirOwnClientOnlyAndNeverByTheirOwnShot()
    {
        ShotgunItem gun = Game.Gun(0);
        // Client 1 owns the other player, so the local shot leaves its health alone, and the
        // shooter is not hurt by their own shot.
        var other = GameScenes.NewPlayer(Game.At(6f), 1);
        gun.ShootGunAndSync(true);
        Assert.Equal((100, 100), (other.health, Game.Player.health));

        // The other player is turned to face the local player, whose shot then hurts them and sets
        // ear ringing to 0.5.
        other.gameplayCamera.transform.rotation = Quaternion.LookRotation(-Vector3.forward);
        var theirs = GameScenes.Give<ShotgunItem>(other, Game.Shotgun);
        theirs.shellsLoaded = 1;
        theirs.ShootGunAndSync(true);
        Game.Frames(1f);
        Assert.True(Game.Player.health < 100);
        Assert.Equal(0.5f, SoundManager.Instance.earsRingingTimer);
        // Health and death are reset because the local player is shared with later tests.
        Game.Player.health = 100;
        Game.Player.isPlayerDead = false;
    }

    [Fact]
    public void DeadEnemiesAndTriggersWithoutAHittableArePassedThrough()
    {
        ShotgunItem gun = Game.Gun(0);
        // A trigger box with nothing hittable and a dead enemy are both passed through, so the
        // pellets reach the live enemy behind them.
        GameScenes.Box("Trigger", Game.At(3f), new Vector3(4f, 4f, 1f), 0).GetComponent<BoxCollider>().isTrigger = true;
        var dead = GameScenes.NewEnemy<EnemyAI>(Game.At(5f), 20);
        dead.isEnemyDead = true;
        var enemy = GameScenes.NewEnemy<EnemyAI>(Game.At(8f), 20);
        gun.ShootGunAndSync(true);
        Assert.Equal(20, dead.enemyHP);
        Assert.True(enemy.enemyHP < 20);
    }

    [Fact]
    public void AThrowingShellSettingFallsBackAndTheShotGoesOn()
    {
        ShotgunItem gun = Game.Gun(0);
        var setting = Plugin.Cfg.PelletsPerShell;
        // A null setting makes reading pellets per shell throw. The shot logs it and still fires
        // ten pellets.
        Plugin.Cfg.PelletsPerShell = null;
        try { gun.ShootGunAndSync(true); }
        finally { Plugin.Cfg.PelletsPerShell = setting; }
        Assert.Contains("Shell setting:", Game.Log.ToString());
        Assert.Equal(10, Game.Streaks.Length);
    }

    [Fact]
    public void TheLookSettingSwitchesStreaksAndPuffs()
    {
        ShotgunItem gun = Game.Gun(0);
        Wall(10f);
        gun.ShootGunAndSync(true);
        LineRenderer streak = Game.Streaks.First();
        Time.Step(0.01f);
        // Within 0.01 seconds the streak has length, and after a second it is gone, leaving the
        // puffs.
        Assert.NotEqual(streak.GetPosition(0), streak.GetPosition(1));
        Game.Frames(1f);
        Assert.Empty(Game.Streaks);
        Assert.NotEmpty(Game.Puffs);

        // Puffs mode shows puffs only. Off shows neither streaks nor puffs and keeps the gun's own
        // particle emission on.
        foreach (PelletLook look in new[] { PelletLook.Puffs, PelletLook.Off })
        {
            Game.Frames(2.1f);
            Plugin.Cfg.Look.Value = look;
            gun.shellsLoaded = 1;
            gun.ShootGunAndSync(true);
            Assert.Empty(Game.Streaks);
            Assert.Equal(look == PelletLook.Puffs, Game.Puffs.Length > 0);
            Assert.Equal(look == PelletLook.Off, gun.gunShootParticle.emission.enabled);
        }
        // Restores the default look for later tests.
        Plugin.Cfg.Look.Value = PelletLook.Tracers;
    }

    [Fact]
    public void TheNutcrackerFiresItsLeftShellTypeAtNoPropAndItsReloadResetsTheBarrels()
    {
        Game.Gun();
        var nutcracker = GameScenes.NewEnemy<NutcrackerEnemyAI>(Game.At(-3f), 20);
        var gun = Object.Instantiate(Game.Shotgun.spawnPrefab).GetComponent<ShotgunItem>();
        gun.NetworkObject.Spawn();
        nutcracker.GrabGun(gun);
        // A type-1 left barrel makes every streak of the nutcracker's shot red, and the prop in
        // the path takes no hit.
        Barrels.Set(gun, 0, 1);
        var prop = GameScenes.Box("Prop", Game.At(5f), new Vector3(4f, 4f, 1f), 0).AddComponent<Prop>();
        nutcracker.FireGun(Game.At(-3f) + Vector3.up, Vector3.forward);
        Assert.All(Game.Streaks, s => Assert.Equal(Color.red, s.sharedMaterial.GetColor("_Color")));
        Assert.Equal(0, prop.hits);

        // The nutcracker's reload refills two shells and puts the left barrel and its material
        // back to type 0.
        nutcracker.ReloadGunClientRpc();
        Assert.Equal((2, 0), (gun.shellsLoaded, Barrels.Get(gun, 0)));
        Assert.Same(ShellRegistry.Mat(0), gun.shotgunShellLeft.sharedMaterial);
    }
}
