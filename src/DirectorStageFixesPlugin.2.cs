using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DirectorStageFixes
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class DirectorStageFixesPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "cysanix.DirectorStageFixes";
        public const string PluginName = "DirectorStageFixes";
        public const string PluginVersion = "0.1.0";

        private readonly Dictionary<string, ConfigEntry<int>> stageCredits =
            new Dictionary<string, ConfigEntry<int>>();
        private readonly Dictionary<InteractableType, ConfigEntry<int>> spawnLimits =
            new Dictionary<InteractableType, ConfigEntry<int>>();
        private readonly Dictionary<InteractableType, int> spawnCounts =
            new Dictionary<InteractableType, int>();
        private readonly Dictionary<ShrineChanceBehavior, float> chancePriceMultipliers =
            new Dictionary<ShrineChanceBehavior, float>();
        private readonly Dictionary<string, ConfigEntry<int>> interactableCosts =
            new Dictionary<string, ConfigEntry<int>>();
        private readonly Dictionary<SpawnCard, SpawnCard> spawnCardOverrides =
            new Dictionary<SpawnCard, SpawnCard>();
        private SceneDirector activeDirector;
        private PearlPickupDropTable lunarPearlDropTable;
        private ConfigEntry<float> redPrinterWeightMultiplier;
        private ConfigEntry<int> tc280CreditCost;
        private ConfigEntry<int> temporaryItemDistributorGoldCost;
        private ConfigEntry<int> radarScannerGoldCost;
        private ConfigEntry<int> legendaryChestGoldCost;
        private ConfigEntry<float> droneCategoryWeightReduction;

        private void Awake()
        {
            AddStage("blackbeach", 280);
            AddStage("blackbeach2", 280);
            AddStage("golemplains", 280);
            AddStage("golemplains2", 280);
            AddStage("snowyforest", 300);
            AddStage("village", 280);
            AddStage("villagenight", 310);
            AddStage("goolake", 280);
            AddLimit(InteractableType.Printer, "Printers", 4);
            AddLimit(InteractableType.Scrapper, "Scrappers", 1);
            AddLimit(InteractableType.EquipmentMultishop, "Equipment Multishops", 2);
            AddLimit(InteractableType.TemporaryItemDispenser, "Temporary Item Dispensers", 1);
            AddLimit(InteractableType.ShrineOfOrder, "Shrines of Order", 1);
            AddLimit(InteractableType.GunnerTurret, "Gunner Turrets", 3);
            AddLimit(InteractableType.CleansingPool, "Cleansing Pools", 1);
            AddLimit(InteractableType.DroneScrapper, "Drone Scrappers", 1);
            redPrinterWeightMultiplier = Config.Bind(
                "Printer Tweaks", "Red Printer Weight Multiplier", 2f,
                new ConfigDescription(
                    "Multiplier for red printer selection weight. Red printers are blocked until three stages " +
                    "have been completed, then share the total printer cap. Zero disables red printers.",
                    new AcceptableValueRange<float>(0f, 100f)));
            tc280CreditCost = Config.Bind(
                "Drone Tweaks", "TC-280 Director Credit Cost", 20,
                new ConfigDescription(
                    "Director credits spent to spawn a TC-280. This does not change its player purchase price.",
                    new AcceptableValueRange<int>(1, 10000)));
            droneCategoryWeightReduction = Config.Bind(
                "Drone Tweaks", "Drone Category Weight Reduction", 1f,
                new ConfigDescription(
                    "Amount subtracted from each stage's Drones category selection weight, except original " +
                    "weight-14 pools which are set to 10. Clamped at zero; this is a relative weight, not a percentage.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The TC-280 shares this cost table, but its config entry is bound separately under
            // Drone Tweaks.
            interactableCosts["iscBrokenMegaDrone"] = tc280CreditCost;
            AddInteractableCost("Legendary Chest", 40, "iscGoldChest");
            AddInteractableCost("Halcyon Shrine", 40,
                "iscShrineHalcyonite", "iscShrineHalcyoniteTier1");
            AddInteractableCost("Green Multishop", 30,
                "iscTripleShopLarge", "iscTrialTripleShopLarge");
            AddInteractableCost("Shrine of Order", 5,
                "iscShrineRestack", "iscShrineRestackSandy", "iscShrineRestackSnowy",
                "iscShrineRestackQuest");
            AddInteractableCost("Shrine of Shaping", 10, "iscShrineColossusAccess");
            AddInteractableCost("Void Stalk", 5, "iscVoidCoinBarrel");
            temporaryItemDistributorGoldCost = Config.Bind(
                "Purchase Costs", "Temporary Item Distributor Gold Cost", 10,
                new ConfigDescription(
                    "Base gold purchase cost for Temporary Item Distributor terminals.",
                    new AcceptableValueRange<int>(0, 10000)));
            radarScannerGoldCost = Config.Bind(
                "Purchase Costs", "Radar Scanner Gold Cost", 30,
                new ConfigDescription(
                    "Base gold purchase cost for Radar Scanners.",
                    new AcceptableValueRange<int>(0, 10000)));
            legendaryChestGoldCost = Config.Bind(
                "Purchase Costs", "Legendary Chest Gold Cost", 300,
                new ConfigDescription(
                    "Base gold purchase cost for Legendary Chests, before normal difficulty scaling.",
                    new AcceptableValueRange<int>(0, 10000)));
            lunarPearlDropTable = ScriptableObject.CreateInstance<PearlPickupDropTable>();
            // The pearl table marks its drops as not replaceable.
            lunarPearlDropTable.canDropBeReplaced = false;
            On.RoR2.ShrineChanceBehavior.AddShrineStack += KeepFailedChancePrice;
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
            SceneDirector.onSpawnInteractableServer += CountInteractable;
            Logger.LogInfo("DirectorStageFixes loaded.");
        }

        private void AddStage(string sceneName, int defaultCredits)
        {
            stageCredits[sceneName] = Config.Bind(
                "Stage Credits", sceneName, defaultCredits,
                new ConfigDescription(
                    "Base solo interactable credit budget for this scene, before multiplayer scaling and conditional bonuses.",
                    new AcceptableValueRange<int>(0, 10000)));
        }

        private void ApplyBaseStageCredits(On.RoR2.SceneDirector.orig_Start orig, SceneDirector self)
        {
            var sceneDef = SceneCatalog.currentSceneDef;
            var stage = SceneInfo.instance ? SceneInfo.instance.GetComponent<ClassicStageInfo>() : null;
            ConfigEntry<int> configuredCredits;
            if (!NetworkServer.active || !stage || !sceneDef ||
                !stageCredits.TryGetValue(sceneDef.cachedName, out configuredCredits))
            {
                orig(self);
                return;
            }

            int previousCredits = stage.sceneDirectorInteractibleCredits;
            // The config value replaces the stage's base budget only while orig runs. Start scales
            // that base for multiplayer and bonuses. The shared ClassicStageInfo then gets its
            // original value back even if Start throws.
            stage.sceneDirectorInteractibleCredits = configuredCredits.Value;
            try
            {
                Logger.LogInfo(string.Format(
                    "{0}: base interactable credits {1} -> {2}; native multiplayer scaling and bonuses preserved.",
                    sceneDef.cachedName, previousCredits, configuredCredits.Value));
                orig(self);
            }
            finally
            {
                // The stage object may have been destroyed during Start, so it is checked again
                // before writing to it.
                if (stage)
                {
                    stage.sceneDirectorInteractibleCredits = previousCredits;
                }
            }
        }

        private void TrackStagePopulation(On.RoR2.SceneDirector.orig_PopulateScene orig,
            SceneDirector self)
        {
            var sceneDef = SceneCatalog.currentSceneDef;
            if (!NetworkServer.active)
            {
                orig(self);
                return;
            }
            if (sceneDef && stageCredits.ContainsKey(sceneDef.cachedName))
            {
                Logger.LogInfo(string.Format(
                    "{0}: scaled interactable credits {1} before population multipliers.",
                    sceneDef.cachedName, self.interactableCredit));
            }
            // Chance shrines whose price was frozen on the previous stage get their stored
            // multipliers back before the stored entries are dropped.
            ResetChancePriceMultipliers();
            // The active director and the counts are set before orig runs, because SelectCard and
            // the spawn event fire during population. The finally block clears both so nothing
            // carries over to the next scene or leaks after an exception.
            activeDirector = self;
            spawnCounts.Clear();
            try
            {
                orig(self);
                foreach (var pair in spawnLimits)
                {
                    int count;
                    spawnCounts.TryGetValue(pair.Key, out count);
                    Logger.LogInfo(string.Format("{0}: {1} spawned {2}/{3}",
                        sceneDef?.cachedName, pair.Key, count, pair.Value.Value));
                }
            }
            finally
            {
                activeDirector = null;
                spawnCounts.Clear();
            }
        }

        private void AddLimit(InteractableType type, string name, int defaultLimit)
        {
            spawnLimits[type] = Config.Bind(
                "Spawn Limits", name, defaultLimit,
                new ConfigDescription(
                    "Maximum successful director spawns per stage. Printers share one cap across all rarities. Zero disables this type.",
                    new AcceptableValueRange<int>(0, 100)));
        }

        private static bool TryGetType(DirectorCard card, out InteractableType type)
        {
            // The out value is only meaningful when this returns true.
            type = InteractableType.Printer;
            var spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }

            // The lower-case names used here are matched case-insensitively. The cost table, by
            // contrast, uses exact-case spawn card names.
            switch (spawnCard.name.ToLowerInvariant())
            {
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
                case "iscqualityscrapper":
                case "iscscrapper":
                    type = InteractableType.Scrapper;
                    return true;
                case "isctripleshopequipment":
                    type = InteractableType.EquipmentMultishop;
                    return true;
                case "iscshrinecleansesandy":
                case "iscshrinecleansesnowy":
                case "iscshrinecleanse":
                    type = InteractableType.CleansingPool;
                    return true;
                case "iscbrokenturret1":
                    type = InteractableType.GunnerTurret;
                    return true;
                case "iscshrinerestacksandy":
                case "iscshrinerestacksnowy":
                case "iscshrinerestack":
                    type = InteractableType.ShrineOfOrder;
                    return true;
                case "isctemporaryitemsshop":
                    type = InteractableType.TemporaryItemDispenser;
                    return true;
                default:
                    return false;
            }
        }

        private void AddInteractableCost(string name, int defaultCost,
            params string[] spawnCardNames)
        {
            var cost = Config.Bind(
                "Interactable Costs", name + " Director Credit Cost", defaultCost,
                new ConfigDescription(
                    "Director credits spent to spawn this object. This does not change its player purchase price.",
                    new AcceptableValueRange<int>(1, 10000)));
            foreach (string spawnCardName in spawnCardNames)
            {
                interactableCosts[spawnCardName] = cost;
            }
        }

        private static bool IsRedPrinter(DirectorCard card)
        {
            var spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }
            string cardName = spawnCard.name.ToLowerInvariant();
            return cardName == "iscduplicatormilitary" ||
                cardName == "iscqualityduplicatormilitary";
        }

        private static bool IsYellowPrinter(DirectorCard card)
        {
            var spawnCard = card?.GetSpawnCard();
            if (!spawnCard)
            {
                return false;
            }
            string cardName = spawnCard.name.ToLowerInvariant();
            return cardName == "iscduplicatorwild" || cardName == "iscqualityduplicatorwild";
        }

        private void PrepareInteractableCards(SceneDirector director,
            DirectorCardCategorySelection selection)
        {
            if (!NetworkServer.active || !Run.instance)
            {
                return;
            }
            bool allowRedPrinters = Run.instance.stageClearCount >= 3;
            string sceneName = SceneCatalog.currentSceneDef?.cachedName;
            for (int categoryIndex = 0; categoryIndex < selection.categories.Length; categoryIndex++)
            {
                var category = selection.categories[categoryIndex];
                if (string.Equals(category.name, "Drones", StringComparison.OrdinalIgnoreCase))
                {
                    float originalWeight = category.selectionWeight;
                    // Pools whose Drones weight is exactly 14 become 10, and every other pool
                    // loses the configured amount, floored at 0. For example, 7 with the default 1
                    // gives 6, and 0.5 gives 0.
                    category.selectionWeight = Mathf.Approximately(originalWeight, 14f) ?
                        10f : Mathf.Max(0f, originalWeight - droneCategoryWeightReduction.Value);
                    Logger.LogInfo(string.Format("{0}: Drones category weight {1} -> {2}.",
                        sceneName, originalWeight, category.selectionWeight));
                }
                var cards = new List<DirectorCard>();
                bool scrapperInStage = false;
                foreach (var entry in category.cards)
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    if (TryGetType(entry, out var loggedType) &&
                        loggedType == InteractableType.Printer)
                    {
                        Logger.LogInfo(string.Format(
                            "{0}: {1} baseline weight={2}, category={3}, category weight={4}",
                            sceneName, entry.GetSpawnCard().name, entry.selectionWeight,
                            category.name, category.selectionWeight));
                    }
                    if (IsYellowPrinter(entry))
                    {
                        if (!Run.instance || Run.instance.stageClearCount < 1)
                        {
                            Logger.LogInfo(sceneName + ": yellow printer excluded until run stage 2.");
                            continue;
                        }
                        // Yellow printers are copied rather than edited in place. The copy keeps
                        // the yellow printer blocked on the first stage through
                        // minimumStageCompletions, as well as through the exclusion above.
                        var yellowCard = CopyCard(entry);
                        yellowCard.minimumStageCompletions = Mathf.Max(1, entry.minimumStageCompletions);
                        cards.Add(yellowCard);
                        continue;
                    }
                    var originalSpawn = entry.GetSpawnCard();
                    ConfigEntry<int> cost;
                    if (originalSpawn && interactableCosts.TryGetValue(originalSpawn.name, out cost))
                    {
                        SpawnCard overridden;
                        // One spawn card clone is kept per original and reused across stages. The
                        // shared asset is never edited; each stage only refreshes the clone's
                        // credit cost from config.
                        if (!spawnCardOverrides.TryGetValue(originalSpawn, out overridden))
                        {
                            overridden = Instantiate(originalSpawn);
                            // Instantiate adds a clone suffix to the name. Restoring the original
                            // name keeps the name-based lookups in TryGetType, IsRedPrinter and
                            // the cost table matching the clone.
                            overridden.name = originalSpawn.name;
                            spawnCardOverrides.Add(originalSpawn, overridden);
                        }
                        overridden.directorCreditCost = cost.Value;
                        var overriddenCard = CopyCard(entry);
                        overriddenCard.spawnCard = overridden;
                        // Void Stalk weight is fixed at 2 whatever its original weight. The camp
                        // director path sets the same value, so both spawners agree.
                        if (originalSpawn.name == "iscVoidCoinBarrel")
                        {
                            overriddenCard.selectionWeight = 2;
                        }
                        cards.Add(overriddenCard);
                        // Only a TC-280 card marks the category for the weight rebalance below.
                        // Despite the flag's name, scrapper cards do not set it.
                        if (originalSpawn.name == "iscBrokenMegaDrone")
                        {
                            scrapperInStage = true;
                        }
                        Logger.LogInfo(string.Format("{0}: {1} director cost {2} -> {3}.",
                            sceneName, originalSpawn.name, originalSpawn.directorCreditCost,
                            overriddenCard.cost));
                        if (originalSpawn.name == "iscBrokenMegaDrone")
                        {
                            Logger.LogInfo(sceneName + ": TC-280 effective weight=0.5.");
                        }
                        continue;
                    }
                    if (!IsRedPrinter(entry))
                    {
                        cards.Add(entry);
                        continue;
                    }
                    // A multiplier of exactly zero disables red printers entirely instead of
                    // producing a weight-1 card.
                    if (!allowRedPrinters || redPrinterWeightMultiplier.Value == 0f)
                    {
                        Logger.LogInfo(string.Format("{0}: red printer excluded (completed stages={1}, multiplier={2}).",
                            sceneName, Run.instance.stageClearCount, redPrinterWeightMultiplier.Value));
                        continue;
                    }
                    var redCard = CopyCard(entry);
                    // The scaled weight is floored at 1, so a small nonzero multiplier cannot
                    // round a red printer down to weight 0. For example, weight 1 × 0.3 rounds to
                    // 0, which becomes 1.
                    redCard.selectionWeight = Mathf.Max(1,
                        Mathf.RoundToInt(entry.selectionWeight * redPrinterWeightMultiplier.Value));
                    // Three completed stages means the card first becomes eligible on run stage 4.
                    // This matches allowRedPrinters above.
                    redCard.minimumStageCompletions = 3;
                    cards.Add(redCard);
                    Logger.LogInfo(string.Format("{0}: red printer weight {1} -> {2}, eligible from run stage 4.",
                        sceneName, entry.selectionWeight, redCard.selectionWeight));
                }
                if (scrapperInStage)
                {
                    for (int cardIndex = 0; cardIndex < cards.Count; cardIndex++)
                    {
                        var card = CopyCard(cards[cardIndex]);
                        var cardSpawn = card.GetSpawnCard();
                        // Inside a category that holds a TC-280 card, the TC-280 is set to weight
                        // 1 and every other card's weight is doubled. This leaves the TC-280 with
                        // about half its usual share, which is the 0.5 the log reports. The
                        // multiply is checked, so an oversized weight throws OverflowException
                        // instead of wrapping.
                        card.selectionWeight = cardSpawn && cardSpawn.name == "iscBrokenMegaDrone" ?
                            1 : checked(card.selectionWeight * 2);
                        cards[cardIndex] = card;
                    }
                }
                // This pass runs after the TC-280 pass and reads the weights that pass may already
                // have doubled. Swapping the two passes would change both resulting shares.
                if (cards.Exists(card => TryGetType(card, out var type) && type == InteractableType.ShrineOfOrder))
                {
                    for (int cardIndex = 0; cardIndex < cards.Count; cardIndex++)
                    {
                        var card = CopyCard(cards[cardIndex]);
                        bool isOrderShrine = TryGetType(card, out var type) &&
                            type == InteractableType.ShrineOfOrder;
                        // Shrine of Order cards drop to weight 1 and every other card is
                        // multiplied by 5, giving the 0.2 share the log reports. When the TC-280
                        // pass has already doubled the other cards, order shrines get weight 2 to
                        // keep the same 0.2 ratio.
                        card.selectionWeight = isOrderShrine ? (scrapperInStage ? 2 : 1) :
                            checked(card.selectionWeight * 5);
                        cards[cardIndex] = card;
                    }
                    Logger.LogInfo(string.Format(
                        "{0}: Shrine of Order effective weight=0.2, maximum={1} per stage.",
                        sceneName, spawnLimits[InteractableType.ShrineOfOrder].Value));
                }

                category.cards = cards.ToArray();
                selection.categories[categoryIndex] = category;
            }
        }

        private WeightedSelection<DirectorCard> PrepareCampCards(
            On.RoR2.CampDirector.orig_GenerateInteractableCardSelection orig, CampDirector self)
        {
            if (!NetworkServer.active)
            {
                return orig(self);
            }
            var original = self.interactableDirectorCards;
            var source = original;
            // With no camp-specific selection, the stage's interactable categories are the
            // fallback source.
            if (!source && ClassicStageInfo.instance)
            {
                source = ClassicStageInfo.instance.interactableCategories;
            }
            if (!source)
            {
                return orig(self);
            }

            // The camp director's cards are edited on a throwaway copy. Neither the camp asset nor
            // the stage's shared categories is ever modified. The copy is swapped in only for the
            // call and always destroyed afterwards.
            var temporary = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            temporary.CopyFrom(source);
            try
            {
                foreach (var category in temporary.categories)
                {
                    for (int index = 0; index < category.cards.Length; index++)
                    {
                        var inherited = category.cards[index];
                        var originalSpawn = inherited?.GetSpawnCard();
                        if (!originalSpawn || originalSpawn.name != "iscVoidCoinBarrel")
                        {
                            continue;
                        }
                        SpawnCard overridden;
                        if (!spawnCardOverrides.TryGetValue(originalSpawn, out overridden))
                        {
                            overridden = Instantiate(originalSpawn);
                            overridden.name = originalSpawn.name;
                            spawnCardOverrides.Add(originalSpawn, overridden);
                        }
                        // This indexer lookup requires the Void Stalk cost entry that Awake
                        // registers.
                        overridden.directorCreditCost = interactableCosts["iscVoidCoinBarrel"].Value;
                        var overriddenCard = CopyCard(inherited);
                        overriddenCard.spawnCard = overridden;
                        overriddenCard.selectionWeight = 2;
                        category.cards[index] = overriddenCard;
                        Logger.LogInfo(string.Format(
                            "{0}: Void Stalk camp cost {1} -> {2}, weight {3} -> 2.",
                            SceneCatalog.currentSceneDef?.cachedName, originalSpawn.directorCreditCost,
                            overriddenCard.cost, inherited.selectionWeight));
                    }
                }
                self.interactableDirectorCards = temporary;
                return orig(self);
            }
            finally
            {
                self.interactableDirectorCards = original;
                Destroy(temporary);
            }
        }

        private void KeepFailedChancePrice(On.RoR2.ShrineChanceBehavior.orig_AddShrineStack orig,
            ShrineChanceBehavior self, Interactor activator)
        {
            if (!NetworkServer.active)
            {
                orig(self, activator);
                return;
            }

            float originalMultiplier;
            // The multiplier frozen by an earlier failed roll is restored before the next
            // purchase, so a purchase before the refresh completes still scales the price
            // normally.
            if (chancePriceMultipliers.TryGetValue(self, out originalMultiplier))
            {
                // Let vanilla apply its normal increment when the refreshed
                // shrine is finally purchased.
                self.costMultiplierPerPurchase = originalMultiplier;
                chancePriceMultipliers.Remove(self);
            }

            bool failedAttempt = false;
            bool receivedResult = false;
            // The observer only records a result for the activator that triggered this call. It is
            // subscribed just for the duration of orig.
            Action<bool, Interactor> observer = (failed, user) =>
            {
                if (user != activator)
                {
                    return;
                }
                failedAttempt = failed;
                receivedResult = true;
            };
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += observer;
            try
            {
                orig(self, activator);
            }
            finally
            {
                ShrineChanceBehavior.onShrineChancePurchaseGlobal -= observer;
            }

            // If no result event came for this activator, or the roll succeeded, the vanilla price
            // increase is left as is.
            if (!receivedResult || !failedAttempt)
            {
                return;
            }

            // Record the pre-refresh price and reapply it when
            // the refreshed shrine returns to an available state.
            chancePriceMultipliers[self] = self.costMultiplierPerPurchase;
            // A multiplier of 1 means the failed roll does not raise the price. The real
            // multiplier is stored for RestoreChanceMultiplierAfterRefresh.
            self.costMultiplierPerPurchase = 1f;
            Logger.LogInfo("Shrine of Chance failed: retry price will remain unchanged.");
        }

        private void RestoreChanceMultiplierAfterRefresh(
            On.RoR2.ShrineChanceBehavior.orig_FixedUpdate orig, ShrineChanceBehavior self)
        {
            // Orig runs first so the shrine's availability is refreshed before it is checked.
            orig(self);
            float originalMultiplier;
            if (!NetworkServer.active || !chancePriceMultipliers.TryGetValue(self, out originalMultiplier))
            {
                return;
            }

            var purchase = self.GetComponent<PurchaseInteraction>();
            // The multiplier is restored only once the shrine can be bought again. Until then the
            // price stays frozen.
            if (!purchase || !purchase.available)
            {
                return;
            }
            self.costMultiplierPerPurchase = originalMultiplier;
            chancePriceMultipliers.Remove(self);
        }

        private void ResetChancePriceMultipliers()
        {
            foreach (var entry in chancePriceMultipliers)
            {
                // A shrine destroyed since it was recorded is skipped. The dictionary is still
                // cleared afterwards.
                if (entry.Key)
                {
                    entry.Key.costMultiplierPerPurchase = entry.Value;
                }
            }
            chancePriceMultipliers.Clear();
        }

        private void GrantOrderIrradiantPearl(On.RoR2.ShrineRestackBehavior.orig_AddShrineStack orig,
            ShrineRestackBehavior self, Interactor interactor)
        {
            // The pearl is granted after the shuffle runs, so the shuffle does not redistribute
            // it.
            orig(self, interactor);
            if (!NetworkServer.active || !interactor)
            {
                return;
            }
            var body = interactor.GetComponent<CharacterBody>();
            if (!body || !body.master || !body.master.inventory)
            {
                return;
            }
            // Use the server-authoritative permanent grant.
            body.master.inventory.GiveItemPermanent(RoR2Content.Items.ShinyPearl.itemIndex, 1);
            Logger.LogInfo("Shrine of Order shuffled inventory and granted one Irradiant Pearl to its user.");
        }

        private void SetLunarPodPearlDrop(On.RoR2.ChestBehavior.orig_Roll orig, ChestBehavior self)
        {
            if (NetworkServer.active)
            {
                var purchase = self.GetComponent<PurchaseInteraction>();
                // Lunar pods are recognised by their display token, and only those get the
                // pearl-only drop table.
                if (purchase && purchase.displayNameToken == "LUNAR_CHEST_NAME")
                {
                    // Only allow ordinary Pearls to emerge.
                    self.dropTable = lunarPearlDropTable;
                    Logger.LogInfo("Lunar Pod reward set to a regular Pearl.");
                }
            }
            orig(self);
        }

        private void SetPurchaseGoldCosts(On.RoR2.PurchaseInteraction.orig_Awake orig,
            PurchaseInteraction self)
        {
            // Only gold-cost terminals matched by display token are repriced, and this happens
            // before orig Awake runs.
            if (NetworkServer.active && self.costType == CostTypeIndex.Money)
            {
                ConfigEntry<int> configuredCost = null;
                if (self.displayNameToken == "TEMPORARYITEMSSHOP_TERMINAL_NAME")
                {
                    configuredCost = temporaryItemDistributorGoldCost;
                }
                else if (self.displayNameToken == "RADIOTOWER_NAME")
                {
                    configuredCost = radarScannerGoldCost;
                }
                else if (self.displayNameToken == "GOLDCHEST_NAME")
                {
                    configuredCost = legendaryChestGoldCost;
                }
                if (configuredCost != null)
                {
                    int originalCost = self.cost;
                    // Networkcost is the networked setter. solitudeCost is also set to the same
                    // value, so this base cost holds wherever solitudeCost is used.
                    self.Networkcost = configuredCost.Value;
                    self.solitudeCost = configuredCost.Value;
                    Logger.LogInfo(string.Format("{0} base gold cost {1} -> {2}.",
                        self.displayNameToken, originalCost, self.cost));
                }
            }
            orig(self);
        }

        private void ReduceShapingWeight(DirectorCard card, ref float weight)
        {
            var spawnCard = card?.GetSpawnCard();
            if (!NetworkServer.active || !spawnCard || spawnCard.name != "iscShrineColossusAccess")
            {
                return;
            }
            float original = weight;
            // Every Shrine of Shaping card has its computed weight halved, from any selection that
            // evaluates card weights on the server. For example, weight 4 becomes 2.
            weight = weight * 0.5f;
            Logger.LogInfo(string.Format("{0}: Shrine of Shaping normalized selection weight {1} -> {2}.",
                SceneCatalog.currentSceneDef?.cachedName, original, weight));
        }

        private static DirectorCard CopyCard(DirectorCard card)
        {
            // The copy carries over every field listed here, so edits to selectionWeight,
            // spawnCard or minimumStageCompletions never touch the shared original card.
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

        private DirectorCard SelectUncappedCard(On.RoR2.SceneDirector.orig_SelectCard orig,
            SceneDirector self, WeightedSelection<DirectorCard> deck, int maxCost)
        {
            // Only the director populating the scene under TrackStagePopulation is filtered. Any
            // other call passes straight through.
            if (self != activeDirector)
            {
                return orig(self, deck, maxCost);
            }

            // Cards are rebuilt into a filtered deck each time a card is drawn. Types that have
            // reached their cap, and printers not yet allowed by stage count, drop out before the
            // original picker runs. If everything is filtered out, the original picker receives an
            // empty deck.
            var filtered = new WeightedSelection<DirectorCard>(8);
            for (int index = 0; index < deck.Count; index++)
            {
                var choice = deck.GetChoice(index);
                // The stage gates are checked again here as well as in PrepareInteractableCards,
                // so cards that arrive by other paths still respect them.
                if (IsYellowPrinter(choice.value) && (!Run.instance || Run.instance.stageClearCount < 1))
                {
                    continue;
                }
                if (IsRedPrinter(choice.value) &&
                    (!Run.instance || Run.instance.stageClearCount < 3 || redPrinterWeightMultiplier.Value == 0f))
                {
                    continue;
                }

                InteractableType type;
                if (TryGetType(choice.value, out type))
                {
                    int count;
                    spawnCounts.TryGetValue(type, out count);
                    // Every printer rarity maps to the Printer type, so all printers share one
                    // cap. A cap of 0 removes the type completely.
                    if (count >= spawnLimits[type].Value)
                    {
                        continue;
                    }
                }
                filtered.AddChoice(choice);
            }
            return orig(self, filtered, maxCost);
        }

        private void CountInteractable(SceneDirector director, GameObject spawnedObject,
            DirectorCard card)
        {
            InteractableType type;
            // Only successful spawns from the active director are counted, so a card that is drawn
            // but fails to place does not use up the cap.
            if (director != activeDirector || !spawnedObject || !TryGetType(card, out type))
            {
                return;
            }
            int count;
            spawnCounts.TryGetValue(type, out count);
            spawnCounts[type] = count + 1;
        }

        private void OnDestroy()
        {
            On.RoR2.ShrineChanceBehavior.AddShrineStack -= KeepFailedChancePrice;
            On.RoR2.ShrineChanceBehavior.FixedUpdate -= RestoreChanceMultiplierAfterRefresh;
            // Unhooking comes before the reset, so any frozen chance shrine gets its real
            // multiplier back once the mod unloads.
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
            SceneDirector.onSpawnInteractableServer -= CountInteractable;
            // Only the clones this mod created are destroyed here. The original spawn cards are
            // left as they are.
            foreach (var spawnCard in spawnCardOverrides.Values)
            {
                Destroy(spawnCard);
            }
            spawnCardOverrides.Clear();
        }

        private enum InteractableType
        {
            Printer,
            Scrapper,
            EquipmentMultishop,
            TemporaryItemDispenser,
            ShrineOfOrder,
            GunnerTurret,
            CleansingPool,
            DroneScrapper
        }
    }
}
