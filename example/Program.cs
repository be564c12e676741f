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

        Object.Destroy(host);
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
