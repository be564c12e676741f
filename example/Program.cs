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

        PurchaseInteraction legendaryChest = Object.Instantiate(Purchasable("GoldChest", "GOLDCHEST_NAME", 400)).GetComponent<PurchaseInteraction>();
        PurchaseInteraction radarScanner = Object.Instantiate(Purchasable("RadarTower", "RADIOTOWER_NAME", 45)).GetComponent<PurchaseInteraction>();
        Console.WriteLine($"Legendary Chest price: {legendaryChest.cost}");
        Console.WriteLine($"Radar Scanner price: {radarScanner.cost}");

        // One stage: a run with three cleared stages on golemplains.
        Run run = new GameObject("Run").AddComponent<Run>();
        run.stageClearCount = 3;
        SceneCatalog.currentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
        SceneCatalog.currentSceneDef.cachedName = "golemplains";
        GameObject stage = new GameObject("golemplains");
        stage.AddComponent<SceneInfo>();
        ClassicStageInfo stageInfo = stage.AddComponent<ClassicStageInfo>();
        stageInfo.sceneDirectorInteractibleCredits = 220;
        stageInfo.interactableCategories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
        stageInfo.interactableCategories.categories = new[]
        {
            Category("Chests", 40, Card("iscChest1", 15, 20), Card("iscGoldChest", 60, 1)),
            Category("Shrines", 10, Card("iscShrineChance", 15, 5), Card("iscShrineRestack", 25, 2), Card("iscShrineColossusAccess", 20, 2)),
            Category("Drones", 14, Card("iscBrokenDrone1", 15, 6), Card("iscBrokenMegaDrone", 35, 2)),
            Category(
                "Duplicator",
                20,
                Card("iscDuplicator", 10, 20),
                Card("iscDuplicatorLarge", 10, 5),
                Card("iscDuplicatorWild", 10, 2),
                Card("iscDuplicatorMilitary", 10, 1)),
            Category("Misc", 5, Card("iscScrapper", 5, 10), Card("iscVoidCoinBarrel", 10, 8))
        };
        List<string> spawned = new List<string>();
        SceneDirector.onSpawnInteractableServer += (director, spawnedObject, card) => spawned.Add(card.GetSpawnCard().name);
        new GameObject("SceneDirector").AddComponent<SceneDirector>().Start();
        Console.WriteLine($"Spawned: {string.Join(", ", spawned)}");
        WeightedSelection<DirectorCard> campDeck = new GameObject("CampDirector").AddComponent<CampDirector>().GenerateInteractableCardSelection();
        for (int i = 0; i < campDeck.Count; i++)
        {
            DirectorCard card = campDeck.GetChoice(i).value;
            if (card.GetSpawnCard().name == "iscVoidCoinBarrel")
            {
                Console.WriteLine($"Camp deck: Void Stalk cost {card.cost}, weight {card.selectionWeight}");
            }
        }

        Object.Destroy(host);
    }

    private static DirectorCardCategorySelection.Category Category(string name, float weight, params DirectorCard[] cards)
    {
        return new DirectorCardCategorySelection.Category { name = name, selectionWeight = weight, cards = cards };
    }

    /// <summary>
    /// A card whose spawn card clones a prefab of the same name.
    /// </summary>
    private static DirectorCard Card(string name, int cost, int weight)
    {
        SpawnCard spawnCard = ScriptableObject.CreateInstance<SpawnCard>();
        spawnCard.name = name;
        spawnCard.directorCreditCost = cost;
        spawnCard.prefab = new GameObject(name);
        return new DirectorCard { spawnCard = spawnCard, selectionWeight = weight };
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
