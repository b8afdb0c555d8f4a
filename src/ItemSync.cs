/*
 * Register runs with the game's shotgun and shell items. It renames them, adds LethalLib store and
 * scrap entries unless an entry already holds them, sets the shell's value range and sets up the
 * shell types. The two items stay in static fields, so Apply can later write the configured prices
 * onto the terminal. EnsureNetworkPrefabs uses them too, adding their prefabs, each shell type's
 * item and any scrap copies to the network prefab list. A negative price means the fallback price
 * at registration but removal from the terminal in Apply.
 */
using System.Linq;
using LethalLib.Modules;
using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// Item registration with LethalLib (store and scrap) and the host's store prices on the terminal.
/// </summary>
internal static class ItemSync
{
    /// <summary>Store prices used when the configured price is negative.</summary>
    private const int ShotgunFallbackPrice = 800;

    private const int ShellFallbackPrice = 50;
    internal const int ShellMinValue = 15;
    internal const int ShellMaxValue = 25;
    /// <summary>
    /// These stay null until Register runs, and Apply and EnsureNetworkPrefabs skip a null one.
    /// </summary>
    private static Item shotgun;
    private static Item shell;

    /// <summary>Whether LethalLib's shop or scrap list already holds this item (e.g. from another mod).</summary>
    private static bool InShop(Item i) => LethalLib.Modules.Items.shopItems.Any(s => s != null && (s.origItem == i || s.item == i));
    private static bool InScrap(Item i) => LethalLib.Modules.Items.scrapItems.Any(s => s != null && (s.origItem == i || s.item == i));

    /// <summary>
    /// Runs one registration step and logs its failure, so one bad step doesn't stop the steps
    /// after it.
    /// </summary>
    private static void Step(string what, System.Action a)
        { try { a(); } catch (System.Exception e) { Plugin.Log.LogError(what + " failed: " + e.Message); } }

    internal static void Register(Item gun, Item ammo)
    {
        var cfg = Plugin.Cfg;
        shotgun = gun;
        shell = ammo;

        if (gun == null) Plugin.Log.LogError("Vanilla Shotgun item not found: store and scrap changes are off.");
        else
        {
            gun.itemName = "Shotgun";
            if (InShop(gun)) Plugin.Log.LogInfo("The shotgun is already in the store (another mod): its price is set here once in a lobby.");
            else Step("Shotgun store entry", () => LethalLib.Modules.Items.RegisterShopItem(gun,
                cfg.ShotgunPrice.Value >= 0 ? cfg.ShotgunPrice.Value : ShotgunFallbackPrice));
            // A rarity of 0 or below adds no scrap entry for the shotgun.
            if (cfg.ShotgunRarity.Value > 0 && !InScrap(gun))
                Step("Shotgun scrap entry", () => LethalLib.Modules.Items.RegisterScrap(gun, cfg.ShotgunRarity.Value, Levels.LevelTypes.All));
        }

        if (ammo == null) Plugin.Log.LogError("Vanilla shell item (GunAmmo) not found: shell changes are off.");
        else
        {
            ammo.itemName = "Buck Shell";
            if (InShop(ammo)) Plugin.Log.LogInfo("The shell is already in the store (another mod): its price is set here once in a lobby.");
            else Step("Shell store entry", () => LethalLib.Modules.Items.RegisterShopItem(ammo, cfg.ShellPrice.Value >= 0 ? cfg.ShellPrice.Value : ShellFallbackPrice));
            if (InScrap(ammo)) Plugin.Log.LogWarning("The shell is already scrap (another mod, like BetterShotgun): that mod's scrap rarity is used, not ShellRarity.");
            else Step("Shell scrap entry", () => LethalLib.Modules.Items.RegisterScrap(ammo, Mathf.Max(cfg.ShellRarity.Value, 0), Levels.LevelTypes.All));

            // Shell worth 37-62, on the shell and on its scrap copy, if another mod registered one.
            foreach (var s in new[] { ammo, ScrapCopy(ammo) }.Distinct())
                if (s != null) { s.minValue = 37; s.maxValue = 62; }

            // Buck Shell types.
            Step("Shell types", () => ShellRegistry.Setup(ammo));
        }

        // The logged rarities are clamped at 0, so a negative shotgun rarity shows as 0.
        Plugin.Log.LogInfo($"Shotgun and shells registered (shell scrap rarity {Mathf.Max(cfg.ShellRarity.Value, 0)}, shotgun scrap rarity {Mathf.Max(cfg.ShotgunRarity.Value, 0)}).");
    }

    /// <summary>Puts the configured prices on the current store.</summary>
    internal static void Apply(string reason)
    {
        var cfg = Plugin.Cfg;
        // Without a loaded config there are no prices to apply.
        if (cfg == null) return;
        try
        {
            if (shotgun != null) ApplyPrice(shotgun, cfg.ShotgunPrice.Value);
            if (shell != null) ApplyPrice(shell, cfg.ShellPrice.Value);
            Plugin.Log.LogInfo($"Store prices ({reason}): shotgun {cfg.ShotgunPrice.Value}, Buck Shell {cfg.ShellPrice.Value}");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Store prices ({reason}) failed: {e}");
        }
    }

    /// <summary>Adds the shotgun, shell and shell-type prefabs (and their scrap copies) to the
    /// network prefab list before networking starts.</summary>
    internal static void EnsureNetworkPrefabs()
    {
        var manager = Unity.Netcode.NetworkManager.Singleton;
        // Prefabs are only added before the manager starts listening. Once it listens, or when the
        // prefab list is missing, nothing is done.
        if (manager == null || manager.IsListening || manager.NetworkConfig == null || manager.NetworkConfig.Prefabs == null) return;
        var items = new System.Collections.Generic.List<Item>() { shotgun, shell };
        // Each shell type's item travels the network too.
        foreach (var s in ShellRegistry.All) items.Add(s.Item);

        int added = 0;
        // Distinct drops repeats, such as a shell type that reuses the shell item.
        foreach (var it in items.Where(i => i != null).Distinct())
        {
            // Every prefab that travels the network with this ITEM: its own and that of
            // any scrap entry for it.
            var prefabs = new System.Collections.Generic.List<GameObject>() { it.spawnPrefab };
            foreach (var s in LethalLib.Modules.Items.scrapItems)
                if (s != null && (s.origItem == it || s.item == it) && s.item != null) prefabs.Add(s.item.spawnPrefab);
            foreach (var p in prefabs)
            {
                // Prefabs without a NetworkObject, or already in the list, are skipped, so a
                // second call adds nothing new.
                if (p == null || p.GetComponent<Unity.Netcode.NetworkObject>() == null || manager.NetworkConfig.Prefabs.Contains(p))
                    continue;
                // A failing prefab is logged and the rest are still added.
                try { manager.AddNetworkPrefab(p); added++; }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Network prefab {p.name}: {e.Message}"); }
            }
        }
        if (added > 0) Plugin.Log.LogInfo($"{added} shotgun/shell prefabs added to the network list.");
    }

    /// <summary>The item LethalLib's scrap list holds for this item (another mod's scrap copy, if any).</summary>
    internal static Item ScrapCopy(Item item)
        => LethalLib.Modules.Items.scrapItems.FirstOrDefault(s => s.origItem == item || s.item == item)?.item;

    internal static void ApplyPrice(Item item, int price)
    {
        var terminal = Object.FindObjectOfType<Terminal>();
        if (terminal == null || terminal.terminalNodes == null || terminal.buyableItemsList == null) return;
        // Buy nodes refer to items by their index in buyableItemsList, so an item missing from
        // that list is left alone.
        int index = System.Array.IndexOf(terminal.buyableItemsList, item);
        if (index < 0) return;

        var keywords = terminal.terminalNodes.allKeywords;
        var buy = keywords.FirstOrDefault(k => k != null && k.word == "buy");
        var info = keywords.FirstOrDefault(k => k != null && k.word == "info");
        // Without a buy keyword there are no nouns to change. The info keyword may be missing.
        if (buy == null || buy.compatibleNouns == null) return;

        // The ShopItem matched to this item.
        var shop = LethalLib.Modules.Items.shopItems.FirstOrDefault(s => s.origItem == item || s.item == item);

        // A price of 0 is a real price that makes the item free. Only a negative price takes it
        // off the terminal.
        if (price >= 0)
        {
            // The price goes on the item and on every buy node (and its confirm node) for it.
            item.creditsWorth = price;
            foreach (var noun in buy.compatibleNouns)
            {
                var node = noun?.result;
                // Only nouns whose node buys this index are changed.
                if (node == null || node.buyItemIndex != index) continue;
                node.itemCost = price;
                if (node.terminalOptions != null)
                    foreach (var confirm in node.terminalOptions)
                        if (confirm?.result != null && confirm.result.buyItemIndex == index)
                            confirm.result.itemCost = price;
            }
            return;
        }

        // Negative price = off the terminal: its words are removed from the buy and info
        // nouns and from the keywords...
        var itemWords = buy.compatibleNouns
            .Where(n => n?.result != null && n.result.buyItemIndex == index)
            .Select(n => n.noun).ToList();
        if (itemWords.Count > 0)
        {
            // Nouns are removed by keyword object, so the same words also leave the info nouns.
            buy.compatibleNouns = buy.compatibleNouns.Where(n => n == null || !itemWords.Contains(n.noun)).ToArray();
            if (info?.compatibleNouns != null)
                info.compatibleNouns = info.compatibleNouns.Where(n => n == null || !itemWords.Contains(n.noun)).ToArray();
            terminal.terminalNodes.allKeywords = keywords.Where(k => !itemWords.Contains(k)).ToArray();
        }
        // ...and the shop entry is marked as removed.
        if (shop != null) shop.wasRemoved = true;
    }

    /// <summary>Whether this client is the host.</summary>
    internal static bool IsHost => Unity.Netcode.NetworkManager.Singleton != null && Unity.Netcode.NetworkManager.Singleton.IsServer;
}
