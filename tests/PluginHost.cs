/*
 * Sets up each test's host state. The constructor activates the server, points BepInEx's config
 * path at a new temp folder, and clears the current scene and run. The static builders produce
 * purchasable prefabs, stage info and director decks. Populate runs a SceneDirector and captures
 * its choices through the director's static events. Dispose destroys the plugin and deletes the
 * folder. So much of this is static game state that parallel test execution is switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
        /// <summary>
        /// xUnit creates a new instance for each test, so every test writes its settings into a
        /// folder of its own.
        /// </summary>
        private readonly string configFolder = Directory.CreateTempSubdirectory().FullName;

        private GameObject pluginObject;

        protected PluginHost()
        {
            NetworkServer.active = true;
            Paths.ConfigPath = configFolder;
            // Cleared so that a scene or run left by an earlier test cannot leak in. Tests that
            // need either one call Stage or add a Run.
            SceneCatalog.currentSceneDef = null;
            Run.instance = null;
        }

        protected void LoadPlugin(string settings = null)
        {
            if (settings != null)
            {
                // The settings are written before the component is added, so the plugin finds them
                // when it starts.
                File.WriteAllText(Path.Combine(configFolder, "cysanix.DirectorStageFixes.cfg"), settings);
            }
            pluginObject = new GameObject("BepInEx_Manager");
            // AddComponent runs the component's Awake immediately, so the plugin is active once
            // this returns.
            pluginObject.AddComponent<DirectorStageFixesPlugin>();
        }

        protected void UnloadPlugin()
        {
            // Dispose calls this as well, so every test ends with its plugin's object destroyed.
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
            // Both costs start equal, which lets a test see whether each one was rewritten.
            purchase.solitudeCost = cost;
            return prefab;
        }

        protected static PurchaseInteraction Wake(GameObject prefab)
        {
            // Instantiating the prefab is what counts as waking it. The returned component belongs
            // to the copy, not the prefab.
            return Object.Instantiate(prefab).GetComponent<PurchaseInteraction>();
        }

        /// <summary>
        /// A stage of the scene, with a run that has cleared that many stages.
        /// </summary>
        protected static ClassicStageInfo Stage(
            string scene,
            int credits,
            int stageClearCount,
            params DirectorCardCategorySelection.Category[] categories)
        {
            SceneCatalog.currentSceneDef = ScriptableObject.CreateInstance<SceneDef>();
            SceneCatalog.currentSceneDef.cachedName = scene;
            // The Run added here is what later code reads as Run.instance, for example the printer
            // test's available item list.
            new GameObject("Run").AddComponent<Run>().stageClearCount = stageClearCount;
            GameObject stage = new GameObject(scene);
            stage.AddComponent<SceneInfo>();
            ClassicStageInfo stageInfo = stage.AddComponent<ClassicStageInfo>();
            // This is the stage's own base credit. The stage tests show the plugin raises it
            // during population and leaves this field unchanged afterwards.
            stageInfo.sceneDirectorInteractibleCredits = credits;
            stageInfo.interactableCategories = Selection(categories);
            return stageInfo;
        }

        protected static DirectorCardCategorySelection Selection(params DirectorCardCategorySelection.Category[] categories)
        {
            DirectorCardCategorySelection selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            selection.categories = categories;
            return selection;
        }

        protected static DirectorCardCategorySelection.Category Category(string name, float weight, params DirectorCard[] cards)
        {
            return new DirectorCardCategorySelection.Category { name = name, selectionWeight = weight, cards = cards };
        }

        protected static DirectorCard Card(string spawnCardName, int cost, int weight, GameObject prefab = null)
        {
            SpawnCard spawnCard = ScriptableObject.CreateInstance<SpawnCard>();
            spawnCard.name = spawnCardName;
            spawnCard.directorCreditCost = cost;
            // Without a prefab, the card gets an empty object named after it, so its spawns can
            // still be counted.
            spawnCard.prefab = prefab ?? new GameObject(spawnCardName);
            return new DirectorCard { spawnCard = spawnCard, selectionWeight = weight };
        }

        /// <summary>
        /// What a stage population showed: the director's credit and card selection as the
        /// population began, and each spawn.
        /// </summary>
        protected sealed class Population
        {
            /// <summary>
            /// Set once, when the director generates its card selection. It holds the budget the
            /// director starts with.
            /// </summary>
            public int credit;

            public DirectorCardCategorySelection selection;

            /// <summary>
            /// cards and spawned grow together on each spawn, so entries at the same index belong
            /// to the same spawn.
            /// </summary>
            public readonly List<DirectorCard> cards = new List<DirectorCard>();

            public readonly List<GameObject> spawned = new List<GameObject>();

            public int Count(string spawnCardName)
            {
                return cards.FindAll(card => card.GetSpawnCard().name == spawnCardName).Count;
            }

            public DirectorCard Find(string category, string spawnCardName)
            {
                // Only the first category with that name is searched. A card that is absent gives
                // null.
                return Array.Find(selection.categories, c => c.name == category).cards
                    .FirstOrDefault(card => card.GetSpawnCard().name == spawnCardName);
            }
        }

        /// <summary>
        /// Runs a scene director as the game does: Start, or only PopulateScene when asked.
        /// </summary>
        protected static Population Populate(bool start = true)
        {
            SceneDirector director = new GameObject("Director").AddComponent<SceneDirector>();
            Population population = new Population();
            // Runs when the selection is generated, so both credit and selection include any
            // changes made before that point.
            Action<SceneDirector, DirectorCardCategorySelection> began = (self, selection) =>
            {
                population.credit = self.interactableCredit;
                population.selection = selection;
            };
            Action<SceneDirector, GameObject, DirectorCard> spawned = (self, spawnedObject, card) =>
            {
                population.cards.Add(card);
                population.spawned.Add(spawnedObject);
            };
            SceneDirector.onGenerateInteractableCardSelection += began;
            SceneDirector.onSpawnInteractableServer += spawned;
            try
            {
                if (start)
                {
                    director.Start();
                }
                else
                {
                    // This path skips Start and uses a fixed budget of 5, so five one-credit cards
                    // are expected to spawn.
                    director.interactableCredit = 5;
                    director.PopulateScene();
                }
            }
            finally
            {
                // Removed in finally so that a failing population leaves no handler on the static
                // events.
                SceneDirector.onGenerateInteractableCardSelection -= began;
                SceneDirector.onSpawnInteractableServer -= spawned;
            }
            return population;
        }

        public void Dispose()
        {
            UnloadPlugin();
            // The recursive delete also removes any settings file the test wrote.
            Directory.Delete(configFolder, true);
        }
    }
}
