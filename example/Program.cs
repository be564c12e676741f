// The host's part, and no more: starts the server, loads the plugin as BepInEx does, has the
// stand-in game wake interactables and play one stage, then unloads the plugin.
using System;
using System.Collections.Generic;
using DirectorStageFixes;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

internal static class Program
{
    private static void Main()
    {
        NetworkServer.active = true;
        GameObject host = new GameObject("BepInEx_Manager");
        host.AddComponent<DirectorStageFixesPlugin>();

        // Instantiating runs the clone's Awake, which passes through the PurchaseInteraction.Awake
        // hooks, so the printed prices are what the hooks leave of 400 and 45.
        PurchaseInteraction legendaryChest = Object.Instantiate(Purchasable("GoldChest", "GOLDCHEST_NAME", 400)).GetComponent<PurchaseInteraction>();
        PurchaseInteraction radarScanner = Object.Instantiate(Purchasable("RadarTower", "RADIOTOWER_NAME", 45)).GetComponent<PurchaseInteraction>();
        Console.WriteLine($"Legendary Chest price: {legendaryChest.cost}");
        Console.WriteLine($"Radar Scanner price: {radarScanner.cost}");

        // One stage: a run with three cleared stages on golemplains.
        Run run = new GameObject("Run").AddComponent<Run>();
        // Run's Awake sets Run.instance, which the stage gate, shrine, chest and printers all
        // read. With 3 cleared stages, a card needing more than 3 is left out of the deck; every
        // card here needs 0.
        run.stageClearCount = 3;
        SceneCatalog.currentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.currentSceneDef.cachedName = "golemplains";
        GameObject stage = new GameObject("golemplains");
        stage.AddComponent<SceneInfo>();
        // Its Awake sets ClassicStageInfo.instance, where the scene director gets its credits and
        // categories and the camp director gets its fallback.
        ClassicStageInfo stageInfo = stage.AddComponent<ClassicStageInfo>();
        stageInfo.sceneDirectorInteractibleCredits = 220;
        stageInfo.interactableCategories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        // A card's deck weight is its weight over its category's sum, times the category weight,
        // before any calcCardWeight handler: iscChest1 gets 20/21*40 ≈ 38.1 and iscGoldChest
        // 1/21*40 ≈ 1.9, and the duplicators get 20/28*20 ≈ 14.3, 5/28*20 ≈ 3.6, 2/28*20 ≈ 1.4 and
        // 1/28*20 ≈ 0.7.
        stageInfo.interactableCategories.categories = new[]
        {
            Category("Chests", 40, Card("iscChest1", 15, 20), Card("iscGoldChest", 60, 1)),
            Category("Shrines", 10, Card("iscShrineChance", 15, 5), Card("iscShrineRestack", 25, 2), Card("iscShrineColossusAccess", 20, 2)),
            Category("Drones", 14, Card("iscBrokenDrone1", 15, 6), Card("iscBrokenMegaDrone", 35, 2)),
            Category(
                "Duplicator",
                20,
                Card("iscDuplicator", 10, 20, Printer("Duplicator", 10, 11, 12)),
                Card("iscDuplicatorLarge", 10, 5, Printer("DuplicatorLarge", 20, 21)),
                Card("iscDuplicatorWild", 10, 2, Printer("DuplicatorWild", 30)),
                Card("iscDuplicatorMilitary", 10, 1, Printer("DuplicatorMilitary", 40, 41))),
            Category("Misc", 5, Card("iscScrapper", 5, 10), Card("iscVoidCoinBarrel", 10, 8))
        };
        List<string> spawned = new List<string>();
        List<ShopTerminalBehavior> printers = new List<ShopTerminalBehavior>();
        // Subscribed before the director starts, so every spawn is seen; the event fires after the
        // credits are charged. Only clones of Printer prefabs carry a ShopTerminalBehavior.
        SceneDirector.onSpawnInteractableServer += (director, spawnedObject, card) =>
        {
            spawned.Add(card.GetSpawnCard().name);
            if (spawnedObject.GetComponent<ShopTerminalBehavior>())
            {
                printers.Add(spawnedObject.GetComponent<ShopTerminalBehavior>());
            }
        };
        // Runs to the end at once: it draws affordable cards from 220 credits until none fits,
        // which without hooks means under 5 credits, the scrapper's cost.
        new GameObject("SceneDirector").AddComponent<SceneDirector>().Start();
        Console.WriteLine($"Spawned: {string.Join(", ", spawned)}");
        // This camp director has no selection of its own, so it builds from the stage's original
        // categories rather than the scene director's copy; without hooks the iscVoidCoinBarrel
        // card shows cost 10 and weight 8/18*5 ≈ 2.2.
        WeightedSelection<DirectorCard> campDeck = new GameObject("CampDirector").AddComponent<CampDirector>().GenerateInteractableCardSelection();
        for (int i = 0; i < campDeck.Count; i++)
        {
            DirectorCard card = campDeck.GetChoice(i).value;
            if (card.GetSpawnCard().name == "iscVoidCoinBarrel")
            {
                Console.WriteLine($"Camp deck: Void Stalk cost {card.cost}, weight {card.selectionWeight}");
            }
        }

        // The spawned printers start, and a player uses the stage's shrines and a Lunar Pod.
        foreach (ShopTerminalBehavior printer in printers)
        {
            // A terminal whose pickup is still 0 draws one from its own drop table with the run's
            // treasureRng, so the Duplicator shows item 10, 11 or 12 unless a hook intervenes.
            printer.Start();
            // The Unity object test is false for a destroyed terminal, which is how one removed
            // during Start is reported.
            Console.WriteLine(printer
                ? $"Printer {printer.gameObject.name} shows {ItemName(printer.CurrentPickup())}"
                : $"Printer {printer.gameObject.name} removed");
        }
        GameObject player = new GameObject("Player");
        Interactor interactor = player.AddComponent<Interactor>();
        CharacterBody body = player.AddComponent<CharacterBody>();
        body.master = player.AddComponent<CharacterMaster>();
        body.master.inventory = player.AddComponent<Inventory>();
        GameObject chanceShrinePrefab = Purchasable("ShrineChance", "SHRINE_CHANCE_NAME", 17);
        ShrineChanceBehavior chanceShrine = chanceShrinePrefab.AddComponent<ShrineChanceBehavior>();
        // Set on the prefab before cloning, so the clone carries them. With no drop table a use
        // fails when the draw times the weight total 19 is under 9, that is, for a draw below
        // about 0.47.
        chanceShrine.costMultiplierPerPurchase = 1.5f;
        chanceShrine.failureWeight = 9f;
        chanceShrine.tier1Weight = 6f;
        chanceShrine.tier2Weight = 2f;
        chanceShrine.tier3Weight = 0.5f;
        chanceShrine.equipmentWeight = 1.5f;
        chanceShrine = Object.Instantiate(chanceShrinePrefab).GetComponent<ShrineChanceBehavior>();
        ShrineChanceBehavior.onShrineChancePurchaseGlobal += (failed, user) =>
            Console.WriteLine($"Shrine of Chance: {(failed ? "failed" : "paid out")}");
        for (int use = 0; use < 4; use++)
        {
            // Each use closes the purchase, and the hand-called FixedUpdate raises the price by
            // 1.5, truncated, and reopens it: without hooks the price goes from 17 to 25, 37, 55
            // and then 82.
            chanceShrine.AddShrineStack(interactor);
            chanceShrine.FixedUpdate();
            Console.WriteLine($"Shrine of Chance price: {chanceShrine.GetComponent<PurchaseInteraction>().cost}");
        }
        GameObject orderShrinePrefab = new GameObject("ShrineRestack");
        orderShrinePrefab.AddComponent<ShrineRestackBehavior>();
        Object.Instantiate(orderShrinePrefab).GetComponent<ShrineRestackBehavior>().AddShrineStack(interactor);
        int irradiantPearls = body.master.inventory.GetItemCount(RoR2Content.Items.ShinyPearl.itemIndex);
        Console.WriteLine($"Shrine of Order gave: {irradiantPearls} Irradiant Pearl");
        GameObject lunarPodPrefab = Purchasable("LunarChest", "LUNAR_CHEST_NAME", 1);
        lunarPodPrefab.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
        // The table holds only pickups 50 and 51, so Roll without hooks gives one of them; the pod
        // prints Pearl only if a hook changes the pickup.
        lunarPodPrefab.AddComponent<ChestBehavior>().dropTable = DropTable(50, 51);
        ChestBehavior lunarPod = Object.Instantiate(lunarPodPrefab).GetComponent<ChestBehavior>();
        lunarPod.Roll();
        Console.WriteLine($"Lunar Pod gave: {ItemName(lunarPod.currentPickup)}");

        Object.Destroy(host);
    }

    private static DirectorCardCategorySelection.Category Category(string name, float weight, params DirectorCard[] cards)
    {
        return new DirectorCardCategorySelection.Category { name = name, selectionWeight = weight, cards = cards };
    }

    /// <summary>
    /// A card whose spawn card clones the prefab, or a plain one of the same name.
    /// </summary>
    private static DirectorCard Card(string name, int cost, int weight, GameObject prefab = null)
    {
        SpawnCard spawnCard = ScriptableObject.CreateInstance<SpawnCard>();
        spawnCard.name = name;
        spawnCard.directorCreditCost = cost;
        // Without a prefab the card spawns a plain object named after it, which never counts as a
        // printer.
        spawnCard.prefab = prefab ?? new GameObject(name);
        return new DirectorCard { spawnCard = spawnCard, selectionWeight = weight };
    }

    private static PickupDropTable DropTable(params int[] items)
    {
        PickupDropTable dropTable = ScriptableObject.CreateInstance<PickupDropTable>();
        Array.ForEach(items, item => dropTable.pickups.Add(new PickupIndex(item)));
        return dropTable;
    }

    /// <summary>
    /// A printer prefab that prints the items of its drop table.
    /// </summary>
    private static GameObject Printer(string name, params int[] items)
    {
        GameObject prefab = new GameObject(name);
        prefab.AddComponent<ShopTerminalBehavior>().dropTable = DropTable(items);
        return prefab;
    }

    private static string ItemName(UniquePickup pickup)
    {
        // Only pickups above 0 have a PickupDef here, so this expects a drawn pickup; only item 1
        // gets a name.
        ItemIndex item = PickupCatalog.GetPickupDef(pickup.pickupIndex).itemIndex;
        return item == RoR2Content.Items.Pearl.itemIndex ? "Pearl" : $"item {(int)item}";
    }

    /// <summary>
    /// A prefab whose purchase costs money.
    /// </summary>
    private static GameObject Purchasable(string name, string token, int cost)
    {
        GameObject prefab = new GameObject(name);
        PurchaseInteraction purchase = prefab.AddComponent<PurchaseInteraction>();
        purchase.displayNameToken = token;
        purchase.costType = CostTypeIndex.Money;
        purchase.cost = cost;
        purchase.solitudeCost = cost;
        return prefab;
    }
}
