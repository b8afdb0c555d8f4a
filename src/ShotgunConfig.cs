/*
 * Binds every plugin setting to the BepInEx config file, each under a section and key with a
 * default value and a description, and hands the instance to CSync for syncing. A value comes from
 * the file when its key is present there; otherwise the default is used. One instance is built
 * with the plugin's config file, and its constructor binds all entries before registering with
 * CSync as its last step.
 */
using BepInEx.Configuration;
using CSync.Extensions;
using CSync.Lib;

namespace ShotgunPlus;

/// <summary>How pellets are drawn.</summary>
internal enum PelletLook { Off, Puffs, Tracers }

/// <summary>
/// The plugin's settings. Synced entries hold the host's value on every client once CSync has synced them;
/// the look is each player's own.
/// </summary>
internal class ShotgunConfig : SyncedConfig2<ShotgunConfig>
{
    /// <summary>
    /// Every field marked [SyncedEntryField] is bound in the constructor, so a new synced setting
    /// needs both the field and a BindSyncedEntry call there.
    /// </summary>
    [SyncedEntryField] public SyncedEntry<int> ShotgunPrice;
    [SyncedEntryField] public SyncedEntry<int> ShellPrice;
    [SyncedEntryField] public SyncedEntry<int> ShotgunRarity;
    [SyncedEntryField] public SyncedEntry<int> ShellRarity;
    [SyncedEntryField] public SyncedEntry<float> ChokeDistance;
    [SyncedEntryField] public SyncedEntry<int> PelletsPerShell;
    [SyncedEntryField] public SyncedEntry<float> SpreadAngle;
    [SyncedEntryField] public SyncedEntry<float> EnemyDamagePerPellet;
    [SyncedEntryField] public SyncedEntry<int> PlayerDamagePerPellet;
    [SyncedEntryField] public SyncedEntry<bool> FixManeater;
    [SyncedEntryField] public SyncedEntry<bool> FixCadaverBloom;
    public ConfigEntry<PelletLook> Look;

    public ShotgunConfig(ConfigFile cfg) : base(Plugin.Guid)
    {
        // Only defaults and descriptions are set here. The meanings the descriptions give, such as
        // a negative price or the 0.5 to 25 choke range, are not applied or checked in this class.
        ShotgunPrice = cfg.BindSyncedEntry("Store", "ShotgunPrice", 800, "Shotgun price in the store; negative takes it off the terminal.");
        ShellPrice = cfg.BindSyncedEntry("Store", "ShellPrice", 50, "Buck Shell price in the store; negative takes it off the terminal.");
        ShotgunRarity = cfg.BindSyncedEntry("Scrap", "ShotgunRarity", 0, "Shotgun scrap rarity; 0 keeps it out of the scrap.");
        ShellRarity = cfg.BindSyncedEntry("Scrap", "ShellRarity", 10, "Buck Shell and Explosive Shell scrap rarity.");
        ChokeDistance = cfg.BindSyncedEntry("Shot", "ChokeDistance", 8f, "Metres the Choke pellet flies before the burst (0.5 to 25).");
        PelletsPerShell = cfg.BindSyncedEntry("Shot", "PelletsPerShell", 10, "Pellets in one shell.");
        SpreadAngle = cfg.BindSyncedEntry("Shot", "SpreadAngle", 5f, "Half-angle of the pellet cone, in degrees.");
        EnemyDamagePerPellet = cfg.BindSyncedEntry("Shot", "EnemyDamagePerPellet", 0.5f, "Damage to an enemy for each pellet that reaches it.");
        PlayerDamagePerPellet = cfg.BindSyncedEntry("Shot", "PlayerDamagePerPellet", 20, "Damage to a player for each pellet that reaches them.");
        FixManeater = cfg.BindSyncedEntry("Enemies", "FixManeater", true, "The Maneater takes the shotgun's full damage.");
        FixCadaverBloom = cfg.BindSyncedEntry("Enemies", "FixCadaverBloom", true, "The Cadaver Bloom takes the shotgun's full damage.");
        Look = cfg.Bind("Look", "Look", PelletLook.Tracers, "Pellet effects: Off, Puffs or Tracers (streaks and puffs).");
        // Registration runs after every entry is bound, so no synced field is still null when
        // CSync takes the instance.
        ConfigManager.Register(this);
    }
}
