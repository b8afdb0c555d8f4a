// Stand-in for LethalLib: shop and scrap registration; like the library, it puts each shop item on the terminal
// when the terminal wakes (buyable list, noun, buy node and confirm node).
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace LethalLib.Modules;

public class Levels
{
    public enum LevelTypes { All = -1 }
}

public class Items
{
    public static List<ShopItem> shopItems = new();
    public static List<ScrapItem> scrapItems = new();

    static Items() => new Harmony("evaisa.lethallib").Patch(AccessTools.Method(typeof(Terminal), "Awake"),
        postfix: new HarmonyMethod(typeof(Items), nameof(AddToTerminal)));

    public class ShopItem
    {
        public Item item, origItem;
        public int price;
        public bool wasRemoved;
    }

    public class ScrapItem
    {
        public Item item, origItem;
        public int rarity;
    }

    public static void RegisterShopItem(Item shopItem, int price) =>
        shopItems.Add(new ShopItem { item = shopItem, origItem = shopItem, price = price });

    /// <summary>
    /// The level flags are ignored and nothing is added to any level's scrap here; LethalLib uses
    /// the flags to put the item into the matching levels' spawnable scrap.
    /// </summary>
    public static void RegisterScrap(Item spawnPrefab, int rarity, Levels.LevelTypes levelFlags) =>
        scrapItems.Add(new ScrapItem { item = spawnPrefab, origItem = spawnPrefab, rarity = rarity });

    private static void AddToTerminal(Terminal __instance)
    {
        TerminalKeyword[] words = __instance.terminalNodes.allKeywords;
        TerminalKeyword buy = words.First(k => k.word == "buy"), info = words.First(k => k.word == "info");
        foreach (ShopItem s in shopItems.Where(s => !s.wasRemoved))
        {
            int index = __instance.buyableItemsList.Length;
            __instance.buyableItemsList = [.. __instance.buyableItemsList, s.item];
            var noun = new TerminalKeyword { word = s.item.itemName.ToLowerInvariant() };
            var confirm = new TerminalNode { buyItemIndex = index, itemCost = s.price };
            var node = new TerminalNode { buyItemIndex = index, itemCost = s.price, terminalOptions = [new CompatibleNoun { result = confirm }] };
            buy.compatibleNouns = [.. buy.compatibleNouns, new CompatibleNoun { noun = noun, result = node }];
            info.compatibleNouns = [.. info.compatibleNouns, new CompatibleNoun { noun = noun, result = new TerminalNode() }];
            __instance.terminalNodes.allKeywords = [.. __instance.terminalNodes.allKeywords, noun];
        }
    }
}
