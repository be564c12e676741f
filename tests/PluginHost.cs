using System;
using System.IO;
using BepInEx;
using DirectorStageFixes;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectorStageFixes.Tests
{
    /// <summary>
    /// Plays the host's part: a server, a settings folder of the test's own, and the plugin loaded
    /// as BepInEx loads it. Each test destroys its plugin.
    /// </summary>
    public abstract class PluginHost : IDisposable
    {
        private readonly string configFolder = Directory.CreateTempSubdirectory().FullName;

        private GameObject pluginObject;

        protected PluginHost()
        {
            NetworkServer.active = true;
            Paths.ConfigPath = configFolder;
            SceneCatalog.currentSceneDef = null;
            Run.instance = null;
        }

        protected void LoadPlugin(string settings = null)
        {
            if (settings != null)
            {
                File.WriteAllText(Path.Combine(configFolder, "cysanix.DirectorStageFixes.cfg"), settings);
            }
            pluginObject = new GameObject("BepInEx_Manager");
            pluginObject.AddComponent<DirectorStageFixesPlugin>();
        }

        protected void UnloadPlugin()
        {
            Object.Destroy(pluginObject);
        }

        /// <summary>
        /// A prefab that the game wakes by instantiating it.
        /// </summary>
        protected static GameObject Purchasable(string token, int cost, CostTypeIndex costType = CostTypeIndex.Money)
        {
            GameObject prefab = new GameObject(token);
            PurchaseInteraction purchase = prefab.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = token;
            purchase.costType = costType;
            purchase.cost = cost;
            purchase.solitudeCost = cost;
            return prefab;
        }

        protected static PurchaseInteraction Wake(GameObject prefab)
        {
            return Object.Instantiate(prefab).GetComponent<PurchaseInteraction>();
        }

        public void Dispose()
        {
            UnloadPlugin();
            Directory.Delete(configFolder, true);
        }
    }
}
