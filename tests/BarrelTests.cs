/*
 * Checks the per-barrel shell types a ShotgunItem carries beside its shell count. It covers how
 * they go into and out of the saved integer, how a barrels network message updates a gun owned by
 * another client, and how the enemy fixes pass the shotgun's hit to two enemies. Any network state
 * or setting changed mid-test is restored in a finally block before asserting, because later tests
 * share it.
 */
using Unity.Netcode;
using Xunit;

namespace ShotgunPlus.Tests;

public class BarrelTests
{
    [Fact]
    public void SaveDataKeepsTheBarrelsAndLeavesVanillaSavesAlone()
    {
        // Game.Gun(0, 1) holds two shells, type 0 left and type 1 right, and saves a value other
        // than the plain count of 2.
        Assert.Equal(102, Game.Gun(0, 1).GetItemDataToSave());
        ShotgunItem loaded = Game.Gun();
        // A bare count of 2 loads as two shells with both barrels at type 0, and it saves back as
        // 2 unchanged.
        loaded.LoadItemSaveData(2);
        Assert.Equal((2, 0, 0), (loaded.shellsLoaded, Barrels.Get(loaded, 0), Barrels.Get(loaded, 1)));
        Assert.Equal(2, loaded.GetItemDataToSave());
        // Loading 102 restores type 1 in the right barrel, and the right shell's material is
        // swapped to match it.
        loaded.LoadItemSaveData(102);
        Assert.Equal((2, 0, 1), (loaded.shellsLoaded, Barrels.Get(loaded, 0), Barrels.Get(loaded, 1)));
        Assert.Same(ShellRegistry.Mat(1), loaded.shotgunShellRight.sharedMaterial);
        // A value that no round trip above produced still loads as one shell with a type-0 left
        // barrel, without throwing.
        loaded.LoadItemSaveData(71);
        Assert.Equal((1, 0), (loaded.shellsLoaded, Barrels.Get(loaded, 0)));
    }

    [Fact]
    public void ABarrelsMessageFromAClientIsDrawnOnAGunThisClientDoesNotOwn()
    {
        // The gun is owned by client 2 while the test acts as client 1, a non-server, so the
        // message arrives as an update for a gun this client does not own.
        ShotgunItem gun = Game.Gun(0, 0);
        gun.NetworkObject.OwnerClientId = 2;
        NetworkManager network = NetworkManager.Singleton;
        network.IsServer = false;
        network.LocalClientId = 1;
        try { Net.Send(Net.Kind.Barrels, gun.NetworkObjectId, 1, 1); }
        finally
        {
            network.IsServer = true;
            network.LocalClientId = NetworkManager.ServerClientId;
        }
        Assert.Equal((1, 1), (Barrels.Get(gun, 0), Barrels.Get(gun, 1)));
        Assert.Same(ShellRegistry.Mat(1), gun.shotgunShellLeft.sharedMaterial);
    }

    [Fact]
    public void TheManeaterAndTheCadaverBloomTakeTheShotgunsFullForce()
    {
        // Only the maneater gets state 1. With 10 HP, 4 left after a force-6 hit means the full 6
        // landed, and the bloom at 3 HP dies.
        var maneater = GameScenes.NewEnemy<CaveDwellerAI>(Game.At(50f), 10);
        maneater.currentBehaviourStateIndex = 1;
        var bloom = GameScenes.NewEnemy<CadaverBloomAI>(Game.At(50f), 3);
        maneater.HitEnemy(6, null, false, EnemyFixes.HitId);
        bloom.HitEnemy(6, null, false, EnemyFixes.HitId);
        Assert.Equal(4, maneater.enemyHP);
        Assert.True(bloom.isEnemyDead);
    }

    [Fact]
    public void TheEnemyFixesKeepToTheShotgunsHitTheManeatersStateAndTheirSettings()
    {
        var maneater = GameScenes.NewEnemy<CaveDwellerAI>(Game.At(50f), 10);
        // The first hit comes in state 0 and the second carries hit id 1 instead of the shotgun's.
        maneater.HitEnemy(6, null, false, EnemyFixes.HitId);
        maneater.currentBehaviourStateIndex = 1;
        maneater.HitEnemy(6, null, false, 1);
        var bloom = GameScenes.NewEnemy<CadaverBloomAI>(Game.At(50f), 10);
        // Both fixes are off for the last pair of hits, and the finally block reapplies settings
        // with no change.
        Game.Settings(c => c.FixManeater.LocalValue = c.FixCadaverBloom.LocalValue = false);
        try
        {
            maneater.HitEnemy(6, null, false, EnemyFixes.HitId);
            bloom.HitEnemy(6, null, false, EnemyFixes.HitId);
        }
        finally { Game.Settings(_ => { }); }
        // Three force-6 hits take 10 HP only to 7, so the full force needs the shotgun's hit id,
        // state 1 and the fix switched on.
        Assert.Equal(7, maneater.enemyHP);
        Assert.Equal(7, bloom.enemyHP);
    }
}
