/*
 * Reshapes how the game's scene director fills stages with interactables, and changes several
 * interactable prices and rewards, all on the server. Awake binds every setting and hooks the
 * director and interactable methods, and OnDestroy removes each hook. For a configured stage,
 * ApplyBaseStageCredits swaps in a new credit budget. PrepareInteractableCards and
 * PrepareCampCards rebuild the card lists with new weights and cloned spawn cards that carry new
 * credit costs. During TrackStagePopulation, SelectUncappedCard drops capped or blocked cards and
 * CountInteractable counts each spawn. EnsureUniquePrinterItem then gives each printer spawned in
 * that pass an item no other printer on the stage offers.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DirectorStageFixes
{
    /// <summary>
    /// BepInEx loads this as a plugin. Its behaviour comes from hooks and event handlers that Awake
    /// subscribes, and the per-stage state they share is kept in the fields below.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class DirectorStageFixesPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "cysanix.DirectorStageFixes";

        public const string PluginName = "DirectorStageFixes";

        public const string PluginVersion = "0.1.2";

        /// <summary>
        /// Holds the director only while TrackStagePopulation runs its original method.
        /// SelectUncappedCard and CountInteractable act only when their director matches it, so
        /// other directors' selections are not filtered or counted.
        /// </summary>
        private SceneDirector activeDirector;

        /// <summary>
        /// Built once in Awake and given to every Lunar Pod just before it rolls. OnDestroy
        /// destroys it.
        /// </summary>
        private PearlPickupDropTable lunarPearlDropTable;

        /// <summary>
        /// Read both when cards are prepared and again at each selection. A value of zero removes
        /// red printers in both places.
        /// </summary>
        private ConfigEntry<float> redPrinterWeightMultiplier;

        /// <summary>
        /// Stored in interactableCosts under the TC-280 spawn card name, so it takes the same
        /// cloned-spawn-card path as the other cost overrides.
        /// </summary>
        private ConfigEntry<int> tc280CreditCost;

        /// <summary>
        /// Along with the three fields below, this is picked by the display name token in
        /// SetPurchaseGoldCosts and replaces a gold purchase price.
        /// </summary>
        private ConfigEntry<int> temporaryItemDistributorGoldCost;

        private ConfigEntry<int> radarScannerGoldCost;

        private ConfigEntry<int> legendaryChestGoldCost;

        private ConfigEntry<int> goldShrineGoldCost;

        /// <summary>
        /// Used only for the category named Drones in PrepareInteractableCards.
        /// </summary>
        private ConfigEntry<float> droneCategoryWeightReduction;

        /// <summary>
        /// Keyed by the scene's cachedName. Only scenes listed here get their budget overridden and
        /// their credits logged.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<int>> stageCredits =
            new Dictionary<string, ConfigEntry<int>>();

        /// <summary>
        /// Holds one entry per enum member, each added in Awake. SelectUncappedCard indexes this
        /// without a check, so every type that TryGetType can return must have an entry.
        /// </summary>
        private readonly Dictionary<InteractableType, ConfigEntry<int>> spawnLimits =
            new Dictionary<InteractableType, ConfigEntry<int>>();

        /// <summary>
        /// Successful spawns per type in the current population pass. It is cleared when the pass
        /// starts and again when it ends.
        /// </summary>
        private readonly Dictionary<InteractableType, int> spawnCounts =
            new Dictionary<InteractableType, int>();

        /// <summary>
        /// Printer terminals spawned during population that are waiting for their Start to check
        /// that their item is unique. EnsureUniquePrinterItem removes each one as it handles it.
        /// </summary>
        private readonly HashSet<ShopTerminalBehavior> pendingPrinters =
            new HashSet<ShopTerminalBehavior>();

        /// <summary>
        /// Item indices already offered by a printer on this stage. The set is cleared at the start
        /// of each population pass, so the rule that no two printers share an item holds within one
        /// stage only.
        /// </summary>
        private readonly HashSet<ItemIndex> stagePrinterItems = new HashSet<ItemIndex>();

        /// <summary>
        /// Maps a Shrine of Chance to its real cost multiplier while the shrine's multiplier is
        /// held at 1 after a purchase. The value is written back when the shrine is available
        /// again, at its next purchase, at the next population pass, or in OnDestroy.
        /// </summary>
        private readonly Dictionary<ShrineChanceBehavior, float> chancePriceMultipliers =
            new Dictionary<ShrineChanceBehavior, float>();

        /// <summary>
        /// Maps an exact, case-sensitive spawn card name to its director credit cost entry. Several
        /// variant names may share one entry.
        /// </summary>
        private readonly Dictionary<string, ConfigEntry<int>> interactableCosts =
            new Dictionary<string, ConfigEntry<int>>();

        /// <summary>
        /// Maps an original spawn card to a clone whose directorCreditCost is rewritten. The
        /// original card asset is never edited. Clones are reused across stages and destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly Dictionary<SpawnCard, SpawnCard> spawnCardOverrides =
            new Dictionary<SpawnCard, SpawnCard>();

        /// <summary>
        /// The interactable kinds that have a per-stage cap. TryGetType maps spawn card names onto
        /// these values.
        /// </summary>
        private enum InteractableType
        {
            Printer,
            Scrapper,
            EquipmentMultishop,
            TemporaryItemDispenser,
            ShrineOfOrder,
            GunnerTurret,
            CleansingPool,
            DroneScrapper,
            EquipmentBarrel
        }

        /// <summary>
        /// Binds all settings and fills the lookup tables before subscribing the hooks, so every
        /// table a hook reads is ready before any hook can run.
        /// </summary>
        private void Awake()
        {
            // Default base budgets for each scene. The scene name is both the dictionary key and
            // the config key.
            AddStage("blackbeach", 280);
            AddStage("blackbeach2", 280);
            AddStage("golemplains", 280);
            AddStage("golemplains2", 280);
            AddStage("snowyforest", 300);
            AddStage("village", 280);
            AddStage("villagenight", 310);
            AddStage("goolake", 280);
            // All printer rarities count toward the one Printer cap.
            AddLimit(InteractableType.Printer, "Printers", 5);
            AddLimit(InteractableType.Scrapper, "Scrappers", 1);
            AddLimit(InteractableType.EquipmentMultishop, "Equipment Multishops", 2);
            AddLimit(InteractableType.EquipmentBarrel, "Equipment Barrels", 3);
            AddLimit(InteractableType.TemporaryItemDispenser, "Temporary Item Dispensers", 1);
            AddLimit(InteractableType.ShrineOfOrder, "Shrines of Order", 1);
            AddLimit(InteractableType.GunnerTurret, "Gunner Turrets", 3);
            AddLimit(InteractableType.CleansingPool, "Cleansing Pools", 1);
            AddLimit(InteractableType.DroneScrapper, "Drone Scrappers", 1);

            redPrinterWeightMultiplier = Config.Bind(
                "Printer Tweaks",
                "Red Printer Weight Multiplier",
                2f,
                new ConfigDescription(
                    "Multiplier for red printer selection weight. Red printers are blocked until three stages have been completed, then share the total printer cap. Zero disables red printers.",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            tc280CreditCost = Config.Bind(
                "Drone Tweaks",
                "TC-280 Director Credit Cost",
                20,
                new ConfigDescription(
                    "Director credits spent to spawn a TC-280. This does not change its player purchase price.",
                    new AcceptableValueRange<int>(1, 10000)
                )
            );

            droneCategoryWeightReduction = Config.Bind(
                "Drone Tweaks",
                "Drone Category Weight Reduction",
                1f,
                new ConfigDescription(
                    "Amount subtracted from each stage's Drones category selection weight, except original weight-14 pools which are set to 10. Clamped at zero; this is a relative weight, not a percentage.",
                    new AcceptableValueRange<float>(0f, 100f)
                )
            );

            // The TC-280 entry is bound under Drone Tweaks, so it is added to the cost map
            // directly instead of through AddInteractableCost.
            interactableCosts["iscBrokenMegaDrone"] = tc280CreditCost;
            AddInteractableCost("Legendary Chest", 40, "iscGoldChest");
            AddInteractableCost(
                "Halcyon Shrine",
                40,
                "iscShrineHalcyonite",
                "iscShrineHalcyoniteTier1"
            );
            AddInteractableCost(
                "Green Multishop",
                30,
                "iscTripleShopLarge",
                "iscTrialTripleShopLarge"
            );
            AddInteractableCost(
                "Shrine of Order",
                5,
                "iscShrineRestack",
                "iscShrineRestackSandy",
                "iscShrineRestackSnowy",
                "iscShrineRestackQuest"
            );
            AddInteractableCost("Shrine of Shaping", 10, "iscShrineColossusAccess");
            AddInteractableCost("Void Stalk", 5, "iscVoidCoinBarrel");

            // These four prices are applied by SetPurchaseGoldCosts when each matching
            // PurchaseInteraction wakes.
            temporaryItemDistributorGoldCost = Config.Bind(
                "Purchase Costs",
                "Temporary Item Distributor Gold Cost",
                15,
                new ConfigDescription(
                    "Base gold purchase cost for Temporary Item Distributor terminals.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            radarScannerGoldCost = Config.Bind(
                "Purchase Costs",
                "Radar Scanner Gold Cost",
                30,
                new ConfigDescription(
                    "Base gold purchase cost for Radar Scanners.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            legendaryChestGoldCost = Config.Bind(
                "Purchase Costs",
                "Legendary Chest Gold Cost",
                300,
                new ConfigDescription(
                    "Base gold purchase cost for Legendary Chests, before normal difficulty scaling.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
            goldShrineGoldCost = Config.Bind(
                "Purchase Costs",
                "Shrine of Gold Gold Cost",
                50,
                new ConfigDescription(
                    "Base gold purchase cost for the Altar of Gold, before normal difficulty scaling.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );

            // Created once and reused for every Lunar Pod roll. canDropBeReplaced is turned off on
            // this table.
            lunarPearlDropTable = ScriptableObject.CreateInstance<PearlPickupDropTable>();
            lunarPearlDropTable.canDropBeReplaced = false;
            // OnDestroy removes each of these subscriptions. The Shrine of Chance pair works
            // together: the first hook holds the price multiplier at 1 after a purchase, and the
            // second restores it.
            On.RoR2.ShrineChanceBehavior.AddShrineStack += KeepChancePriceAndReduceRewards;
            On.RoR2.ShrineChanceBehavior.FixedUpdate += RestoreChanceMultiplierAfterRefresh;
            On.RoR2.ShrineRestackBehavior.AddShrineStack += GrantOrderIrradiantPearl;
            On.RoR2.ChestBehavior.Roll += SetLunarPodPearlDrop;
            On.RoR2.PurchaseInteraction.Awake += SetPurchaseGoldCosts;
            On.RoR2.CampDirector.GenerateInteractableCardSelection += PrepareCampCards;
            DirectorCardCategorySelection.calcCardWeight += ReduceShapingWeight;
            SceneDirector.onGenerateInteractableCardSelection += PrepareInteractableCards;
            On.RoR2.SceneDirector.Start += ApplyBaseStageCredits;
            On.RoR2.SceneDirector.PopulateScene += TrackStagePopulation;
            On.RoR2.SceneDirector.SelectCard += SelectUncappedCard;
            On.RoR2.ShopTerminalBehavior.Start += EnsureUniquePrinterItem;
            SceneDirector.onSpawnInteractableServer += CountInteractable;
            Logger.LogInfo("DirectorStageFixes loaded.");
        }

        /// <summary>
        /// Binds one scene's base credit budget, in the range 0 to 10000, and stores it under that
        /// scene's name.
        /// </summary>
        private void AddStage(string sceneName, int defaultCredits)
        {
            stageCredits[sceneName] = Config.Bind(
                "Stage Credits",
                sceneName,
                defaultCredits,
                new ConfigDescription(
                    "Base solo interactable credit budget for this scene, before multiplayer scaling and conditional bonuses.",
                    new AcceptableValueRange<int>(0, 10000)
                )
            );
        }

        /// <summary>
        /// Writes the configured budget into the stage's ClassicStageInfo only while the original
        /// Start runs, so Start reads the new value. The old value is then put back. For example,
        /// with blackbeach set to 280, Start sees 280, and the component holds its old number again
        /// once Start returns.
        /// </summary>
        private void ApplyBaseStageCredits(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            SceneDef scene = SceneCatalog.currentSceneDef;
            ClassicStageInfo classicStageInfo = SceneInfo.instance
                ? SceneInfo.instance.GetComponent<ClassicStageInfo>()
                : null;
            // Clients, scenes without stage info, and scenes not in stageCredits get the
            // unmodified Start.
            if (
                !NetworkServer.active
                || !classicStageInfo
                || !scene
                || !stageCredits.TryGetValue(scene.cachedName, out ConfigEntry<int> capacity)
            )
            {
                orig(self);
                return;
            }

            int original = classicStageInfo.sceneDirectorInteractibleCredits;
            classicStageInfo.sceneDirectorInteractibleCredits = capacity.Value;
            try
            {
                Logger.LogInfo(
                    $"{scene.cachedName}: base interactable credits {original} -> {capacity.Value}; native multiplayer scaling and bonuses preserved."
                );
                orig(self);
            }
            finally
            {
                // The Unity object is checked again because it may have been destroyed while Start
                // ran. The restore sits in finally, so a throwing Start still leaves the original
                // budget in place.
                if (classicStageInfo)
                {
                    classicStageInfo.sceneDirectorInteractibleCredits = original;
                }
            }
        }

        /// <summary>
        /// Marks this director as active for the length of the original population pass and resets
        /// all per-stage state first. This lets caps, counts and printer uniqueness start fresh on
        /// each stage.
        /// </summary>
        private void TrackStagePopulation(On.RoR2.SceneDirector.orig_PopulateScene orig, SceneDirector self)
        {
            SceneDef scene = SceneCatalog.currentSceneDef;
            if (!NetworkServer.active)
            {
                orig(self);
                return;
            }
            if (scene && stageCredits.ContainsKey(scene.cachedName))
            {
                Logger.LogInfo(
                    $"{scene.cachedName}: scaled interactable credits {self.interactableCredit} before population multipliers."
                );
            }
            // Any Shrine of Chance left with a held multiplier from the previous stage gets its
            // real multiplier back before the new stage is populated.
            ResetChancePriceMultipliers();
            pendingPrinters.Clear();
            stagePrinterItems.Clear();
            activeDirector = self;
            spawnCounts.Clear();
            // The finally block clears activeDirector even if population throws. Without that,
            // later SelectCard calls could still be filtered by stale counts.
            try
            {
                orig(self);
                // Types that never spawned are missing from spawnCounts, so TryGetValue leaves
                // count at 0 for them.
                foreach (KeyValuePair<InteractableType, ConfigEntry<int>> limit in spawnLimits)
                {
                    spawnCounts.TryGetValue(limit.Key, out int count);
                    Logger.LogInfo($"{scene?.cachedName}: {limit.Key} spawned {count}/{limit.Value.Value}");
                }
            }
            finally
            {
                activeDirector = null;
                spawnCounts.Clear();
            }
        }

        /// <summary>
        /// Binds one cap in the range 0 to 100. A cap of 0 removes that type from every selection,
        /// because SelectUncappedCard skips a card once its count is greater than or equal to the
        /// cap.
        /// </summary>
        private void AddLimit(InteractableType type, string name, int defaultLimit)
        {
            spawnLimits[type] = Config.Bind(
                "Spawn Limits",
                name,
                defaultLimit,
                new ConfigDescription(
                    "Maximum successful director spawns per stage. Printers share one cap across all rarities. Zero disables this type.",
                    new AcceptableValueRange<int>(0, 100)
                )
            );
        }

        /// <summary>
        /// Matching is done on the lower-cased spawn card name. When the method returns false, the
        /// Printer value left in type has no meaning. Null cards and cards without a spawn card
        /// return false.
        /// </summary>
        private static bool TryGetType(DirectorCard card, out InteractableType type)
        {
            type = InteractableType.Printer;
            SpawnCard spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }
            switch (spawnCard.name.ToLowerInvariant())
            {
                // Quality variants count under the same type as the plain cards, so they share its
                // cap.
                case "iscduplicator":
                case "iscduplicatorlarge":
                case "iscduplicatormilitary":
                case "iscduplicatorwild":
                case "iscqualityduplicator":
                case "iscqualityduplicatorlarge":
                case "iscqualityduplicatormilitary":
                case "iscqualityduplicatorwild":
                    type = InteractableType.Printer;
                    return true;
                case "iscdronescrapper":
                    type = InteractableType.DroneScrapper;
                    return true;
                case "iscscrapper":
                case "iscqualityscrapper":
                    type = InteractableType.Scrapper;
                    return true;
                case "iscequipmentbarrel":
                    type = InteractableType.EquipmentBarrel;
                    return true;
                case "isctripleshopequipment":
                    type = InteractableType.EquipmentMultishop;
                    return true;
                case "iscshrinecleanse":
                case "iscshrinecleansesnowy":
                case "iscshrinecleansesandy":
                    type = InteractableType.CleansingPool;
                    return true;
                case "iscbrokenturret1":
                    type = InteractableType.GunnerTurret;
                    return true;
                case "iscshrinerestack":
                case "iscshrinerestacksnowy":
                case "iscshrinerestacksandy":
                case "iscshrinerestackquest":
                    type = InteractableType.ShrineOfOrder;
                    return true;
                case "isctemporaryitemsshop":
                    type = InteractableType.TemporaryItemDispenser;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Binds one credit cost in the range 1 to 10000 and maps every listed spawn card name to
        /// that entry. A setting therefore moves all of its variants together.
        /// </summary>
        private void AddInteractableCost(string name, int defaultCost, params string[] spawnCardNames)
        {
            ConfigEntry<int> cost = Config.Bind(
                "Interactable Costs",
                name + " Director Credit Cost",
                defaultCost,
                new ConfigDescription(
                    "Director credits spent to spawn this object. This does not change its player purchase price.",
                    new AcceptableValueRange<int>(1, 10000)
                )
            );
            foreach (string spawnCardName in spawnCardNames)
            {
                interactableCosts[spawnCardName] = cost;
            }
        }

        /// <summary>
        /// Matches both the plain and the quality military printer. Unlike TryGetType, it is
        /// checked in lower case.
        /// </summary>
        private static bool IsRedPrinter(DirectorCard card)
        {
            SpawnCard spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }
            string name = spawnCard.name.ToLowerInvariant();
            return name == "iscduplicatormilitary" || name == "iscqualityduplicatormilitary";
        }

        /// <summary>
        /// Matches both wild printer variants. The same name-based check is used at card
        /// preparation time and again at selection time.
        /// </summary>
        private static bool IsYellowPrinter(DirectorCard card)
        {
            SpawnCard spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }
            string name = spawnCard.name.ToLowerInvariant();
            return name == "iscduplicatorwild" || name == "iscqualityduplicatorwild";
        }

        /// <summary>
        /// Runs on the server each time a scene director builds its interactable selection, and
        /// rebuilds each category's card array. Each card takes one branch: yellow printers are
        /// gated, cost-overridden cards are cloned, red printers are gated and reweighted, and all
        /// others pass through. TC-280 and Shrine of Order rebalancing is then applied to the whole
        /// category.
        /// </summary>
        private void PrepareInteractableCards(SceneDirector director, DirectorCardCategorySelection selection)
        {
            if (!NetworkServer.active || !Run.instance)
            {
                return;
            }
            // stageClearCount below 3 means fewer than three stages are done, so red printers can
            // first appear on the fourth stage of a run.
            bool redBlocked = Run.instance.stageClearCount < 3;
            string scene = SceneCatalog.currentSceneDef?.cachedName;
            for (int c = 0; c < selection.categories.Length; c++)
            {
                DirectorCardCategorySelection.Category category = selection.categories[c];
                // A weight of exactly 14 becomes 10. Any other weight has the setting subtracted
                // and is floored at 0. For example, 3 with a reduction of 1 becomes 2, and 0.5
                // becomes 0.
                if (string.Equals(category.name, "Drones", StringComparison.OrdinalIgnoreCase))
                {
                    float originalWeight = category.selectionWeight;
                    category.selectionWeight = Mathf.Approximately(originalWeight, 14f)
                        ? 10f
                        : Mathf.Max(0f, originalWeight - droneCategoryWeightReduction.Value);
                    Logger.LogInfo(
                        $"{scene}: Drones category weight {originalWeight} -> {category.selectionWeight}."
                    );
                }
                // The filtered cards go into a new list that later replaces the category's array.
                // Cards that are changed are copied first, so the original DirectorCard objects
                // are not edited.
                List<DirectorCard> cards = new List<DirectorCard>();
                bool tc280Observed = false;
                foreach (DirectorCard card in category.cards)
                {
                    if (card == null)
                    {
                        continue;
                    }
                    if (TryGetType(card, out InteractableType type) && type == InteractableType.Printer)
                    {
                        Logger.LogInfo(
                            $"{scene}: {card.GetSpawnCard().name} baseline weight={card.selectionWeight}, category={category.name}, category weight={category.selectionWeight}"
                        );
                    }
                    // Yellow printers are dropped while no stage has been cleared. After that, a
                    // copy keeps them at a minimum of one completed stage.
                    if (IsYellowPrinter(card))
                    {
                        if (!Run.instance || Run.instance.stageClearCount < 1)
                        {
                            Logger.LogInfo($"{scene}: yellow printer excluded until run stage 2.");
                            continue;
                        }
                        DirectorCard modifiedYellow = CopyCard(card);
                        modifiedYellow.minimumStageCompletions = Mathf.Max(1, card.minimumStageCompletions);
                        cards.Add(modifiedYellow);
                        continue;
                    }
                    SpawnCard spawnCard = card.GetSpawnCard();
                    // Each original spawn card is cloned only once. The clone's cost is set again
                    // on every pass, so a changed setting takes effect at the next stage.
                    if (spawnCard && interactableCosts.TryGetValue(spawnCard.name, out ConfigEntry<int> cost))
                    {
                        if (!spawnCardOverrides.TryGetValue(spawnCard, out SpawnCard budgetedCard))
                        {
                            budgetedCard = UnityEngine.Object.Instantiate(spawnCard);
                            // Unity's Instantiate adds a clone suffix to the name. Restoring the
                            // name keeps every name-based check in this file matching the clone.
                            budgetedCard.name = spawnCard.name;
                            spawnCardOverrides.Add(spawnCard, budgetedCard);
                        }
                        budgetedCard.directorCreditCost = cost.Value;
                        DirectorCard modified = CopyCard(card);
                        modified.spawnCard = budgetedCard;
                        // Void Stalk cards are forced to weight 2 whatever their source weight
                        // was.
                        if (spawnCard.name == "iscVoidCoinBarrel")
                        {
                            modified.selectionWeight = 2;
                        }
                        cards.Add(modified);
                        if (spawnCard.name == "iscBrokenMegaDrone")
                        {
                            tc280Observed = true;
                        }
                        Logger.LogInfo(
                            $"{scene}: {spawnCard.name} director cost {spawnCard.directorCreditCost} -> {modified.cost}."
                        );
                        if (spawnCard.name == "iscBrokenMegaDrone")
                        {
                            Logger.LogInfo($"{scene}: TC-280 effective weight=0.5.");
                        }
                        continue;
                    }
                    // A red printer that is allowed gets weight equal to its source weight times
                    // the multiplier, rounded and at least 1. For example, weight 1 times 2 gives
                    // 2, and weight 1 times 0.3 rounds to 0 and is raised to 1.
                    if (!IsRedPrinter(card))
                    {
                        cards.Add(card);
                    }
                    else if (redBlocked || redPrinterWeightMultiplier.Value == 0f)
                    {
                        Logger.LogInfo(
                            $"{scene}: red printer excluded (completed stages={Run.instance.stageClearCount}, multiplier={redPrinterWeightMultiplier.Value})."
                        );
                    }
                    else
                    {
                        DirectorCard modified = CopyCard(card);
                        modified.selectionWeight = Mathf.Max(
                            1,
                            Mathf.RoundToInt(card.selectionWeight * redPrinterWeightMultiplier.Value)
                        );
                        // This keeps the copy unavailable before three completed stages, matching
                        // the gate above.
                        modified.minimumStageCompletions = 3;
                        cards.Add(modified);
                        Logger.LogInfo(
                            $"{scene}: red printer weight {card.selectionWeight} -> {modified.selectionWeight}, eligible from run stage 4."
                        );
                    }
                }
                // With a TC-280 in the category, every other card's weight is doubled and the
                // TC-280 is set to 1. Against a doubled weight-1 card, that leaves it at half
                // odds. The checked multiply throws on overflow instead of wrapping.
                if (tc280Observed)
                {
                    for (int i = 0; i < cards.Count; i++)
                    {
                        DirectorCard card = CopyCard(cards[i]);
                        SpawnCard spawnCard = card.GetSpawnCard();
                        card.selectionWeight = spawnCard && spawnCard.name == "iscBrokenMegaDrone"
                            ? 1
                            : checked(card.selectionWeight * 2);
                        cards[i] = card;
                    }
                }
                // Every card other than a Shrine of Order is multiplied by 5. The shrine is set to
                // 1, or to 2 when the TC-280 pass has already doubled the others, which leaves it
                // at one fifth of a weight-1 card either way. For example, a weight-3 card becomes
                // 15, or 30 after the TC-280 pass.
                if (cards.Exists(card => TryGetType(card, out InteractableType type) && type == InteractableType.ShrineOfOrder))
                {
                    for (int i = 0; i < cards.Count; i++)
                    {
                        DirectorCard card = CopyCard(cards[i]);
                        bool isOrderShrine = TryGetType(card, out InteractableType type)
                            && type == InteractableType.ShrineOfOrder;
                        card.selectionWeight = isOrderShrine
                            ? tc280Observed ? 2 : 1
                            : checked(card.selectionWeight * 5);
                        cards[i] = card;
                    }
                    Logger.LogInfo(
                        $"{scene}: Shrine of Order effective weight=0.2, maximum={spawnLimits[InteractableType.ShrineOfOrder].Value} per stage."
                    );
                }
                // The category is written back into the array so its new weight and card array
                // reach the selection.
                category.cards = cards.ToArray();
                selection.categories[c] = category;
            }
        }

        /// <summary>
        /// Applies the Void Stalk cost and weight to camp spawns. It builds a temporary selection
        /// copy, puts it on the camp director for the original call, then restores the director's
        /// own selection and destroys the copy.
        /// </summary>
        private WeightedSelection<DirectorCard> PrepareCampCards(
            On.RoR2.CampDirector.orig_GenerateInteractableCardSelection orig,
            CampDirector self)
        {
            if (!NetworkServer.active)
            {
                return orig(self);
            }
            DirectorCardCategorySelection original = self.interactableDirectorCards;
            DirectorCardCategorySelection source = original;
            // A camp director with no selection of its own falls back to the stage's interactable
            // categories. The fallback is used only as the source for the copy.
            if (!source && ClassicStageInfo.instance)
            {
                source = ClassicStageInfo.instance.interactableCategories;
            }
            if (!source)
            {
                return orig(self);
            }
            DirectorCardCategorySelection modified =
                ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            modified.CopyFrom(source);
            try
            {
                foreach (DirectorCardCategorySelection.Category category in modified.categories)
                {
                    for (int i = 0; i < category.cards.Length; i++)
                    {
                        DirectorCard card = category.cards[i];
                        SpawnCard spawnCard = card?.GetSpawnCard();
                        if (!spawnCard || spawnCard.name != "iscVoidCoinBarrel")
                        {
                            continue;
                        }
                        if (!spawnCardOverrides.TryGetValue(spawnCard, out SpawnCard budgetedCard))
                        {
                            budgetedCard = UnityEngine.Object.Instantiate(spawnCard);
                            budgetedCard.name = spawnCard.name;
                            spawnCardOverrides.Add(spawnCard, budgetedCard);
                        }
                        // The cost comes from the entry that Awake registers under this exact
                        // name. The clone is shared with PrepareInteractableCards through
                        // spawnCardOverrides.
                        budgetedCard.directorCreditCost = interactableCosts["iscVoidCoinBarrel"].Value;
                        DirectorCard modifiedCard = CopyCard(card);
                        modifiedCard.spawnCard = budgetedCard;
                        modifiedCard.selectionWeight = 2;
                        category.cards[i] = modifiedCard;
                        Logger.LogInfo(
                            $"{SceneCatalog.currentSceneDef?.cachedName}: Void Stalk camp cost {spawnCard.directorCreditCost} -> {modifiedCard.cost}, weight {card.selectionWeight} -> 2."
                        );
                    }
                }
                // The finally block runs after orig returns its selection, so the director's
                // original reference is back in place before the caller sees the result.
                self.interactableDirectorCards = modified;
                return orig(self);
            }
            finally
            {
                self.interactableDirectorCards = original;
                UnityEngine.Object.Destroy(modified);
            }
        }

        /// <summary>
        /// On the server, wraps one Shrine of Chance activation. The roll's failure odds are raised
        /// to 55 percent while orig runs, and the old odds are restored afterwards. A purchase
        /// event for this activator marks that a roll happened. The shrine's cost multiplier is
        /// then held at 1 until RestoreChanceMultiplierAfterRefresh puts it back.
        /// </summary>
        private void KeepChancePriceAndReduceRewards(
            On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig,
            ShrineChanceBehavior self,
            Interactor activator)
        {
            if (!NetworkServer.active)
            {
                orig(self, activator);
                return;
            }
            // A multiplier still held from an earlier purchase is restored before orig runs, so
            // this purchase uses the real multiplier.
            if (chancePriceMultipliers.TryGetValue(self, out float originalMultiplier))
            {
                self.costMultiplierPerPurchase = originalMultiplier;
                chancePriceMultipliers.Remove(self);
            }
            bool receivedResult = false;
            // Only sets the flag when the global event reports the same interactor that activated
            // this shrine.
            Action<bool, Interactor> captureResult = delegate(bool _, Interactor user)
            {
                if (user != activator)
                {
                    return;
                }
                receivedResult = true;
            };
            float originalFailureChance = self.failureChance;
            float originalFailureWeight = self.failureWeight;
            self.failureChance = 0.55f;
            float totalPositiveWeight =
                self.tier1Weight + self.tier2Weight + self.tier3Weight + self.equipmentWeight;
            // The weight is scaled only for shrines without a drop table that have some positive
            // weight. For example, tier weights that sum to 10 give a failure weight of 12.222223,
            // and 12.222223 out of 22.222223 is about 0.55, the same as failureChance.
            if (!self.dropTable && totalPositiveWeight > 0f)
            {
                self.failureWeight = totalPositiveWeight * 1.2222223f;
            }
            // The handler is subscribed just for this call and removed in finally, so it cannot
            // fire on later purchases or stay attached after an exception.
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += captureResult;
            try
            {
                orig(self, activator);
            }
            finally
            {
                self.failureChance = originalFailureChance;
                self.failureWeight = originalFailureWeight;
                ShrineChanceBehavior.onShrineChancePurchaseGlobal -= captureResult;
            }
            // If no purchase event was seen, the multiplier is left alone.
            if (!receivedResult)
            {
                return;
            }
            // The real multiplier is saved and replaced with 1, so the price refresh that follows
            // this purchase does not increase the cost.
            chancePriceMultipliers[self] = self.costMultiplierPerPurchase;
            self.costMultiplierPerPurchase = 1f;
            Logger.LogInfo("Shrine of Chance used: next purchase price will remain unchanged.");
        }

        /// <summary>
        /// Runs the original update first, with the multiplier still at 1. The saved value is
        /// restored only once the shrine's PurchaseInteraction is available again.
        /// </summary>
        private void RestoreChanceMultiplierAfterRefresh(
            On.RoR2.ShrineChanceBehavior.orig_FixedUpdate orig,
            ShrineChanceBehavior self)
        {
            orig(self);
            if (!NetworkServer.active || !chancePriceMultipliers.TryGetValue(self, out float multiplier))
            {
                return;
            }
            PurchaseInteraction purchase = self.GetComponent<PurchaseInteraction>();
            if (!purchase || !purchase.available)
            {
                return;
            }
            self.costMultiplierPerPurchase = multiplier;
            chancePriceMultipliers.Remove(self);
        }

        /// <summary>
        /// Puts back every held multiplier. Shrines that have since been destroyed fail the Unity
        /// object check and are skipped.
        /// </summary>
        private void ResetChancePriceMultipliers()
        {
            foreach (KeyValuePair<ShrineChanceBehavior, float> pair in chancePriceMultipliers)
            {
                if (pair.Key)
                {
                    pair.Key.costMultiplierPerPurchase = pair.Value;
                }
            }
            chancePriceMultipliers.Clear();
        }

        /// <summary>
        /// After the shrine's original shuffle, the server gives one permanent Irradiant Pearl to
        /// the activating body's master inventory. Interactors without a body, master or inventory
        /// get nothing.
        /// </summary>
        private void GrantOrderIrradiantPearl(
            On.RoR2.ShrineRestackBehavior.orig_AddShrineStack orig,
            ShrineRestackBehavior self,
            Interactor interactor)
        {
            orig(self, interactor);
            if (!NetworkServer.active || !interactor)
            {
                return;
            }
            CharacterBody body = interactor.GetComponent<CharacterBody>();
            if (!body || !body.master || !body.master.inventory)
            {
                return;
            }
            body.master.inventory.GiveItemPermanent(RoR2Content.Items.ShinyPearl.itemIndex, 1);
            Logger.LogInfo("Shrine of Order shuffled inventory and granted one Irradiant Pearl to its user.");
        }

        /// <summary>
        /// Lunar Pods are found by their display name token. The shared pearl table is set before
        /// the original roll, so the roll draws from it.
        /// </summary>
        private void SetLunarPodPearlDrop(
            On.RoR2.ChestBehavior.orig_Roll orig,
            ChestBehavior self)
        {
            if (NetworkServer.active)
            {
                PurchaseInteraction purchase = self.GetComponent<PurchaseInteraction>();
                if (purchase && purchase.displayNameToken == "LUNAR_CHEST_NAME")
                {
                    self.dropTable = lunarPearlDropTable;
                    Logger.LogInfo("Lunar Pod reward set to a regular Pearl.");
                }
            }
            orig(self);
        }

        /// <summary>
        /// Runs before the original Awake, on the server, for money-cost interactions only. The
        /// token picks a configured price, which is written to both the synced cost and
        /// solitudeCost. Tokens with no setting keep their price.
        /// </summary>
        private void SetPurchaseGoldCosts(
            On.RoR2.PurchaseInteraction.orig_Awake orig,
            PurchaseInteraction self)
        {
            if (NetworkServer.active && self.costType == CostTypeIndex.Money)
            {
                ConfigEntry<int> goldCost = null;
                if (self.displayNameToken == "TEMPORARYITEMSSHOP_TERMINAL_NAME")
                {
                    goldCost = temporaryItemDistributorGoldCost;
                }
                else if (self.displayNameToken == "RADIOTOWER_NAME")
                {
                    goldCost = radarScannerGoldCost;
                }
                else if (self.displayNameToken == "GOLDCHEST_NAME")
                {
                    goldCost = legendaryChestGoldCost;
                }
                else if (self.displayNameToken == "SHRINE_GOLDSHORES_NAME")
                {
                    goldCost = goldShrineGoldCost;
                }
                if (goldCost != null)
                {
                    int original = self.cost;
                    self.Networkcost = goldCost.Value;
                    self.solitudeCost = goldCost.Value;
                    Logger.LogInfo(
                        $"{self.displayNameToken} base gold cost {original} -> {self.cost}."
                    );
                }
            }
            orig(self);
        }

        /// <summary>
        /// Halves the Shrine of Shaping card's weight every time a card weight is calculated on the
        /// server. For example, 1 becomes 0.5. All other cards pass through unchanged.
        /// </summary>
        private void ReduceShapingWeight(DirectorCard card, ref float weight)
        {
            SpawnCard spawnCard = card?.GetSpawnCard();
            if (!NetworkServer.active || !spawnCard || spawnCard.name != "iscShrineColossusAccess")
            {
                return;
            }
            float originalWeight = weight;
            weight *= 0.5f;
            Logger.LogInfo(
                $"{SceneCatalog.currentSceneDef?.cachedName}: Shrine of Shaping normalized selection weight {originalWeight} -> {weight}."
            );
        }

        /// <summary>
        /// Copies the listed fields into a new DirectorCard. The copy still refers to the same
        /// spawn card and unlockables, but its weight, stage requirement and spawn card can be
        /// changed without touching the source.
        /// </summary>
        private static DirectorCard CopyCard(DirectorCard card)
        {
            return new DirectorCard
            {
                spawnCard = card.spawnCard,
                spawnCardReference = card.spawnCardReference,
                selectionWeight = card.selectionWeight,
                minimumStageCompletions = card.minimumStageCompletions,
                spawnDistance = card.spawnDistance,
                preventOverhead = card.preventOverhead,
                requiredUnlockable = card.requiredUnlockable,
                forbiddenUnlockable = card.forbiddenUnlockable,
                requiredUnlockableDef = card.requiredUnlockableDef,
                forbiddenUnlockableDef = card.forbiddenUnlockableDef,
                isExclusivelyElite = card.isExclusivelyElite,
                eliteDef = card.eliteDef
            };
        }

        /// <summary>
        /// For the active director only, builds a new deck without gated printers and without any
        /// type whose count has reached its cap, then lets orig choose from that deck. For example,
        /// with a Scrapper cap of 1, the first scrapper spawn raises the count to 1, and scrappers
        /// are skipped from then on.
        /// </summary>
        private DirectorCard SelectUncappedCard(
            On.RoR2.SceneDirector.orig_SelectCard orig,
            SceneDirector self,
            WeightedSelection<DirectorCard> deck,
            int maxCost)
        {
            if (self != activeDirector)
            {
                return orig(self, deck, maxCost);
            }
            WeightedSelection<DirectorCard> eligible = new WeightedSelection<DirectorCard>(8);
            for (int i = 0; i < deck.Count; i++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo choice = deck.GetChoice(i);
                // The same stage gates as in PrepareInteractableCards are checked here, against
                // the run's clear count when each card is selected.
                if (
                    (IsYellowPrinter(choice.value)
                        && (!Run.instance || Run.instance.stageClearCount < 1))
                    || (
                        IsRedPrinter(choice.value)
                        && (!Run.instance || Run.instance.stageClearCount < 3 || redPrinterWeightMultiplier.Value == 0f)
                    )
                )
                {
                    continue;
                }
                if (TryGetType(choice.value, out InteractableType type))
                {
                    spawnCounts.TryGetValue(type, out int count);
                    if (count >= spawnLimits[type].Value)
                    {
                        continue;
                    }
                }
                eligible.AddChoice(choice);
            }
            return orig(self, eligible, maxCost);
        }

        /// <summary>
        /// Counts a spawn only for the active director, only when an object was actually created,
        /// and only for a capped type. Printers also queue their terminal for the uniqueness check
        /// in EnsureUniquePrinterItem.
        /// </summary>
        private void CountInteractable(SceneDirector director, GameObject spawnedObject, DirectorCard card)
        {
            if (
                director != activeDirector
                || !spawnedObject
                || !TryGetType(card, out InteractableType type)
            )
            {
                return;
            }
            spawnCounts.TryGetValue(type, out int count);
            spawnCounts[type] = count + 1;
            if (type == InteractableType.Printer)
            {
                ShopTerminalBehavior terminal = spawnedObject.GetComponent<ShopTerminalBehavior>();
                if (terminal)
                {
                    pendingPrinters.Add(terminal);
                }
            }
        }

        /// <summary>
        /// Returns true only for an item pickup not yet reserved on this stage, and reserves it.
        /// Non-item pickups return false, and so do repeats, because HashSet.Add returns false for
        /// an existing item.
        /// </summary>
        private bool ReservePrinterItem(UniquePickup pickup)
        {
            PickupDef pickupDef = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            return pickupDef != null
                && pickupDef.itemIndex != ItemIndex.None
                && stagePrinterItems.Add(pickupDef.itemIndex);
        }

        /// <summary>
        /// After the original Start picks a printer's item, a printer from this pass whose item is
        /// already taken tries for a new one. It uses its drop table's distinct pickups, or else up
        /// to 128 regenerations. If neither yields an unused item, the printer is removed.
        /// </summary>
        private void EnsureUniquePrinterItem(
            On.RoR2.ShopTerminalBehavior.orig_Start orig,
            ShopTerminalBehavior self)
        {
            orig(self);
            if (!NetworkServer.active || !pendingPrinters.Remove(self))
            {
                return;
            }
            if (ReservePrinterItem(self.CurrentPickup()))
            {
                return;
            }
            if (self.dropTable)
            {
                List<UniquePickup> tierPickups = new List<UniquePickup>();
                // A separate generator is seeded from the run's treasureRng, which advances that
                // shared generator by one value.
                Xoroshiro128Plus rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
                self.dropTable.GenerateDistinctPickups(
                    tierPickups,
                    self.dropTable.GetPickupCount(),
                    rng,
                    false
                );
                foreach (UniquePickup pickup in tierPickups)
                {
                    if (ReservePrinterItem(pickup))
                    {
                        // The first unreserved pickup replaces the current one, and the terminal's
                        // hidden state is kept.
                        self.SetPickup(pickup, self.pickupIndexIsHidden);
                        Logger.LogInfo("Duplicate printer item replaced with a unique item from its drop table.");
                        return;
                    }
                }
            }
            else
            {
                for (int attempt = 0; attempt < 128; attempt++)
                {
                    self.GenerateNewPickupServer();
                    if (ReservePrinterItem(self.CurrentPickup()))
                    {
                        Logger.LogInfo("Duplicate printer item replaced with a unique item from its tier pool.");
                        return;
                    }
                }
            }
            // Destroying through NetworkServer removes the printer on every client too.
            Logger.LogInfo("Removed duplicate printer: no unique item found in its eligible pool.");
            NetworkServer.Destroy(self.gameObject);
        }

        /// <summary>
        /// Undoes Awake. Every hook is removed, held Shrine of Chance multipliers are restored, and
        /// the pearl table and all cloned spawn cards are destroyed.
        /// </summary>
        private void OnDestroy()
        {
            On.RoR2.ShrineChanceBehavior.AddShrineStack -= KeepChancePriceAndReduceRewards;
            On.RoR2.ShrineChanceBehavior.FixedUpdate -= RestoreChanceMultiplierAfterRefresh;
            ResetChancePriceMultipliers();
            On.RoR2.ShrineRestackBehavior.AddShrineStack -= GrantOrderIrradiantPearl;
            On.RoR2.ChestBehavior.Roll -= SetLunarPodPearlDrop;
            if (lunarPearlDropTable)
            {
                Destroy(lunarPearlDropTable);
            }
            On.RoR2.PurchaseInteraction.Awake -= SetPurchaseGoldCosts;
            On.RoR2.CampDirector.GenerateInteractableCardSelection -= PrepareCampCards;
            DirectorCardCategorySelection.calcCardWeight -= ReduceShapingWeight;
            SceneDirector.onGenerateInteractableCardSelection -= PrepareInteractableCards;
            On.RoR2.SceneDirector.Start -= ApplyBaseStageCredits;
            On.RoR2.SceneDirector.PopulateScene -= TrackStagePopulation;
            On.RoR2.SceneDirector.SelectCard -= SelectUncappedCard;
            On.RoR2.ShopTerminalBehavior.Start -= EnsureUniquePrinterItem;
            pendingPrinters.Clear();
            stagePrinterItems.Clear();
            SceneDirector.onSpawnInteractableServer -= CountInteractable;
            // Only the clones are destroyed here. The original spawn cards used as keys were never
            // edited.
            foreach (SpawnCard card in spawnCardOverrides.Values)
            {
                Destroy(card);
            }
            spawnCardOverrides.Clear();
        }
    }
}
