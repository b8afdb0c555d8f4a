/*
 * Checks plugin startup and registration in a loaded world. It covers the Harmony patch count, the
 * removal of another shotgun plugin's patches, shop and scrap registration of the shotgun and
 * shells with their network prefabs, and how store prices reach the terminal for host and clients.
 * The helpers read the terminal's keyword tables, so price and listing checks see what a player
 * would buy.
 */
using System.Linq;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShotgunPlus.Tests;

public class PluginTests
{
    /// <summary>
    /// Looked up again on every use, since the terminal belongs to the loaded scene.
    /// </summary>
    private static Terminal Terminal => Object.FindObjectOfType<Terminal>();
    private static TerminalKeyword Word(string word) => Terminal.terminalNodes.allKeywords.First(k => k.word == word);
    /// <summary>
    /// Follows the buy keyword's noun for an item to the node whose itemCost the terminal charges.
    /// </summary>
    private static TerminalNode BuyNode(string noun) => Word("buy").compatibleNouns.First(n => n.noun.word == noun).result;

    /// <summary>The world is loaded before a test reads LethalLib's lists.</summary>
    public PluginTests() => Game.Frames(0f);

    [Fact]
    public void LoadsWithEveryPatchInPlace()
    {
        Assert.Contains("ShotgunPlus 1.0.2 loaded.", Game.Log.ToString());
        // Twelve methods carry a patch owned by Plugin.Guid, and patches by other owners are not
        // counted.
        Assert.Equal(12, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
    }

    [Fact]
    public void FirstMenuVisitTakesOffTheOtherShotgunPluginsPatches()
    {
        // Only the other shotgun plugin's owner is stripped from the save-data method. An
        // unrelated owner's patch stays, and the removal is logged.
        var owners = Harmony.GetPatchInfo(AccessTools.Method(typeof(ShotgunItem), nameof(ShotgunItem.GetItemDataToSave))).Owners;
        Assert.DoesNotContain("someone.BetterShotgun", owners);
        Assert.Contains("someone.OtherMod", owners);
        Assert.Contains("someone.BetterShotgun is installed too", Game.Log.ToString());
    }

    [Fact]
    public void FirstMenuVisitRegistersTheShotgunAndShellsAndTheirPrefabs()
    {
        Assert.Equal(800, Items.shopItems.Single(s => s.item == Game.Shotgun).price);
        Assert.Equal(50, Items.shopItems.Single(s => s.item == Game.Ammo).price);
        // Both shell types are listed as scrap as well as sold.
        Assert.Equal(2, Items.scrapItems.Count(s => s.item == Game.Ammo || s.item == Game.Explosive));
        Assert.Equal(("Buck Shell", 37, 62), (Game.Ammo.itemName, Game.Ammo.minValue, Game.Ammo.maxValue));
        Assert.Equal("Explosive Shell", ShellRegistry.Get(1).Item.itemName);
        // The explosive shell's prefab points back at its own Item, not at the buck shell's.
        Assert.Same(Game.Explosive, Game.Explosive.spawnPrefab.GetComponent<GunAmmo>().itemProperties);
        Assert.All(new[] { Game.Shotgun, Game.Ammo, Game.Explosive },
            i => Assert.True(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(i.spawnPrefab)));
        // Exactly one log line reports all three prefabs added.
        Assert.Single(Game.Log.ToString().Split('\n'), l => l.Contains("3 shotgun/shell prefabs added"));
    }

    [Fact]
    public void LaterMenuVisitsRegisterNothingAndAddNoPrefabWhileListening()
    {
        int shop = Items.shopItems.Count, scrap = Items.scrapItems.Count;
        // A scrap entry with a copied shotgun and its own copied prefab gives the revisit
        // something new it could register.
        var copy = new Items.ScrapItem { item = Object.Instantiate(Game.Shotgun), origItem = Game.Shotgun };
        copy.item.spawnPrefab = Object.Instantiate(Game.Shotgun.spawnPrefab);
        Items.scrapItems.Add(copy);
        GameScenes.LoadMainMenu();
        Items.scrapItems.Remove(copy);
        Assert.Equal((shop, scrap), (Items.shopItems.Count, Items.scrapItems.Count));
        // Shop and scrap counts are unchanged, and the copy's prefab stays out of the network
        // list.
        Assert.False(NetworkManager.Singleton.NetworkConfig.Prefabs.Contains(copy.item.spawnPrefab));
    }

    [Fact]
    public void MissingVanillaItemsAreLoggedNotThrown()
    {
        // Null items make Register log both missing vanilla items. The static fields are set back
        // afterwards so later tests still find them.
        ItemSync.Register(null, null);
        AccessTools.StaticFieldRefAccess<Item>(typeof(ItemSync), "shotgun") = Game.Shotgun;
        AccessTools.StaticFieldRefAccess<Item>(typeof(ItemSync), "shell") = Game.Ammo;
        string log = Game.Log.ToString();
        Assert.Contains("Vanilla Shotgun item not found", log);
        Assert.Contains("Vanilla shell item (GunAmmo) not found", log);
    }

    [Fact]
    public void HostPricesAreOnTheTerminalAtLobbyStart()
    {
        Assert.Contains("Store prices (host lobby start): shotgun 800", Game.Log.ToString());
        Assert.Equal(800, Game.Shotgun.creditsWorth);
        Assert.Equal(800, BuyNode("shotgun").itemCost);
        // The host's price reaches the item, the buy node and the result node of its first option.
        Assert.Equal(800, BuyNode("shotgun").terminalOptions[0].result.itemCost);
    }

    [Fact]
    public void ClientPricesFollowTheHostAfterTheSync()
    {
        // Changing the price setting goes through the config-sync path, and the terminal and log
        // follow it. Resetting brings back 800.
        Game.Settings(c => c.ShotgunPrice.LocalValue = 700);
        Assert.Equal(700, BuyNode("shotgun").itemCost);
        Assert.Contains("Store prices (config synced from host): shotgun 700", Game.Log.ToString());
        Game.Settings(_ => { });
        Assert.Equal(800, BuyNode("shotgun").itemCost);
    }

    [Fact]
    public void NegativePriceTakesTheItemOffTheTerminal()
    {
        TerminalKeyword noun = Word("buy").compatibleNouns.First(n => n.noun.word == "buck shell").noun;
        // A price of -1 removes the noun from buy and info and deletes its keyword. The shop entry
        // stays in the list, marked as removed.
        ItemSync.ApplyPrice(Game.Ammo, -1);
        Assert.DoesNotContain(Word("buy").compatibleNouns, n => n.noun == noun);
        Assert.DoesNotContain(Word("info").compatibleNouns, n => n.noun == noun);
        Assert.DoesNotContain(noun, Terminal.terminalNodes.allKeywords);
        Assert.True(Items.shopItems.Single(s => s.item == Game.Ammo).wasRemoved);
    }
}
