using System;
using System.Collections.Generic;
using LethalLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShotgunPlus;

/// <summary>One shell type: its item and look, its settings and what it does to an enemy it hits.</summary>
internal class ShellDef
{
    /// <summary>Its index in <see cref="ShellRegistry.All"/>.</summary>
    internal byte Id;
    internal Item Item;
    internal Material Material;
    /// <summary>Streak colour; null for the default.</summary>
    internal Color? TracerColor;
    /// <summary>Whether Choke mode chokes this shell.</summary>
    internal bool Choke;
    /// <summary>Run on every client for each enemy the shell hit.</summary>
    internal Action<ShotgunItem, EnemyAI> OnEnemyHitSeen;
    /// <summary>Run by the gun's owner only.</summary>
    internal Action<ShotgunItem, EnemyAI, IHittable> OnEnemyHit;

    internal int Pellets() => Plugin.Cfg.PelletsPerShell.Value;
    internal float Spread => Plugin.Cfg.SpreadAngle.Value;
    /// <summary>Damage to one enemy for the pellets that reached it.</summary>
    internal int EnemyDamage(int pellets) => Mathf.RoundToInt(pellets * Plugin.Cfg.EnemyDamagePerPellet.Value);
    internal int PlayerDamagePerPellet() => Plugin.Cfg.PlayerDamagePerPellet.Value;
}

/// <summary>
/// The shell types by id: 0 the Buck Shell (the vanilla shell), 1 the Explosive Shell.
/// </summary>
internal static class ShellRegistry
{
    internal static readonly List<ShellDef> All =
    [
        new ShellDef { Id = 0, Choke = true },
        new ShellDef
        {
            Id = 1,
            TracerColor = Color.red,
            OnEnemyHit = (gun, enemy, hit) => Net.Send(Net.Kind.Explosion, enemy.NetworkObjectId),
            OnEnemyHitSeen = (gun, enemy) => Landmine.SpawnExplosion(enemy.transform.position, true, 0f, 0f),
        },
    ];

    /// <summary>The type with that id, or the standard one for an id it doesn't know.</summary>
    internal static ShellDef Get(int id)
    {
        return id >= 0 && id < All.Count ? All[id] : All[0];
    }

    internal static Material Mat(int id)
    {
        return Get(id).Material;
    }

    /// <summary>
    /// The Buck Shell is the vanilla shell; the Explosive Shell is a copy of it and of its prefab, drawn red and
    /// registered as scrap.
    /// </summary>
    internal static void Setup(Item ammo)
    {
        All[0].Item = ammo;
        All[0].Material = ammo.spawnPrefab.GetComponentInChildren<MeshRenderer>().sharedMaterial;

        Item item = Object.Instantiate(ammo);
        item.name = "ExplosiveShell";
        item.itemName = "Explosive Shell";
        item.spawnPrefab = Object.Instantiate(ammo.spawnPrefab);
        item.spawnPrefab.name = "ExplosiveShell";
        item.spawnPrefab.GetComponent<GrabbableObject>().itemProperties = item;
        MeshRenderer shell = item.spawnPrefab.GetComponentInChildren<MeshRenderer>();
        shell.sharedMaterial = new Material(shell.sharedMaterial) { name = "Explosive Shell", color = Color.red };
        All[1].Item = item;
        All[1].Material = shell.sharedMaterial;
        Items.RegisterScrap(item, Mathf.Max(Plugin.Cfg.ShellRarity.Value, 0), Levels.LevelTypes.All);
    }
}
