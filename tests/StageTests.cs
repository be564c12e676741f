/*
 * Tests the plugin's stage population changes: per-scene base credits, per-type spawn caps, card
 * rules for category weights, card weights and credit costs, printer stage gates, and the camp
 * director's deck. Each test loads the plugin with optional settings text, builds a stage with
 * Stage, runs Populate and reads what the director captured. Several checks also confirm that
 * source cards and selections are left untouched. Others confirm that nothing changes while the
 * server is inactive.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace DirectorStageFixes.Tests
{
    public class StageTests : PluginHost
    {
        [Fact]
        public void AConfiguredSceneStartsWithItsBaseCreditsAndGetsItsOwnValueBack()
        {
            LoadPlugin();
            // golemplains, with 100 credits of its own, populates with 280, and its field reads
            // 100 again afterwards. moon2 has no configured base credit and keeps its 100.
            ClassicStageInfo stage = Stage("golemplains", 100, 0, Category("Chests", 1, Card("iscChest1", 1000, 1)));
            Assert.Equal(280, Populate().credit);
            Assert.Equal(100, stage.sceneDirectorInteractibleCredits);
            Stage("moon2", 100, 0, Category("Chests", 1, Card("iscChest1", 1000, 1)));
            Assert.Equal(100, Populate().credit);
        }

        [Fact]
        public void TypesStopAtTheirCapsWithOneCapForAllPrintersAndCountsStartAfreshEachStage()
        {
            // Printers are capped at 3 and scrappers at 0.
            LoadPlugin("[Spawn Limits]\nPrinters = 3\nScrappers = 0\n");
            Stage(
                "golemplains",
                0,
                0,
                Category("Duplicator", 10, Card("iscDuplicator", 1, 1), Card("iscDuplicatorLarge", 1, 1)),
                Category("Misc", 10, Card("iscScrapper", 1, 1), Card("iscShrineRestackSnowy", 10, 1), Card("iscShrineRestackQuest", 10, 1), Card("iscChest1", 1, 1)));
            // Running two populations shows that the counts reset on each stage instead of adding
            // up.
            for (int stage = 0; stage < 2; stage++)
            {
                Population population = Populate();
                // The two printer cards share a single cap of 3.
                Assert.Equal(3, population.Count("iscDuplicator") + population.Count("iscDuplicatorLarge"));
                Assert.Equal(0, population.Count("iscScrapper"));
                // Only one of the two restack shrine variants spawns, so both count toward the
                // same limit.
                Assert.Equal(1, population.Count("iscShrineRestackSnowy") + population.Count("iscShrineRestackQuest"));
                // 280 credits, minus 3 for the printers and 5 for the restack shrine (repriced
                // from 10 to 5, as the card rules test shows), leaves 272 one-credit chests.
                Assert.Equal(280 - 3 - 5, population.Count("iscChest1"));
            }
        }

        [Fact]
        public void AnotherDirectorsPickIsNotCapped()
        {
            LoadPlugin("[Spawn Limits]\nScrappers = 0\n");
            WeightedSelection<DirectorCard> deck = new WeightedSelection<DirectorCard>(1);
            deck.AddChoice(Card("iscScrapper", 1, 1), 1f);
            // SelectCard is called directly, outside any stage population, and still returns the
            // scrapper despite its cap of 0.
            Assert.NotNull(new GameObject("Director").AddComponent<SceneDirector>().SelectCard(deck, 10));
        }

        [Fact]
        public void PrintersThatMissedTheCardRulesStillWaitForTheirStages()
        {
            LoadPlugin();
            Stage("golemplains", 0, 0, Category("Duplicator", 1, Card("iscDuplicator", 1000, 1)));
            // This handler is added after the plugin's and swaps in the wild and military
            // printers. With no stages cleared, neither of them spawns.
            Action<SceneDirector, DirectorCardCategorySelection> addedLater = (director, selection) =>
                selection.categories[0].cards = new[] { Card("iscDuplicatorWild", 1, 1), Card("iscDuplicatorMilitary", 1, 1) };
            SceneDirector.onGenerateInteractableCardSelection += addedLater;
            try
            {
                Assert.Empty(Populate().cards);
            }
            finally
            {
                SceneDirector.onGenerateInteractableCardSelection -= addedLater;
            }
        }

        [Fact]
        public void CardRulesSetCategoryWeightsCardWeightsAndCostsOnClonedSpawnCards()
        {
            // Sets the TC-280 card's credit cost, which is expected to come out as 25 on the mega
            // drone card.
            LoadPlugin("[Drone Tweaks]\nTC-280 Director Credit Cost = 25\n");
            DirectorCard goldChest = Card("iscGoldChest", 50, 1);
            Stage(
                "moon2",
                0,
                3,
                Category("Drones", 14, Card("iscBrokenDrone1", 15, 7), Card("iscBrokenMegaDrone", 40, 1)),
                Category("Drones", 0.5f, Card("iscBrokenDrone2", 15, 3)),
                Category("Chests", 10, Card("iscChest1", 15, 20), goldChest),
                Category("Shrines", 8, Card("iscShrineChance", 20, 4), Card("iscShrineRestack", 30, 3)),
                Category("Misc", 2, Card("iscVoidCoinBarrel", 10, 7)),
                Category("Mixed", 1, Card("iscBrokenMegaDrone", 40, 1), Card("iscShrineRestackSandy", 30, 1), Card("iscChest2", 15, 3)));
            Population population = Populate();
            // Of the two categories named Drones, the first goes from 14 to 10 and the second from
            // 0.5 to 0.
            Assert.Equal(new[] { 10f, 0f }, new[] { population.selection.categories[0].selectionWeight, population.selection.categories[1].selectionWeight });
            Assert.Equal(14, population.Find("Drones", "iscBrokenDrone1").selectionWeight);
            Assert.Equal(1, population.Find("Drones", "iscBrokenMegaDrone").selectionWeight);
            Assert.Equal(25, population.Find("Drones", "iscBrokenMegaDrone").cost);
            DirectorCard budgetedGoldChest = population.Find("Chests", "iscGoldChest");
            // The budgeted gold chest costs 40, while the test's own card still reads 50, so the
            // change is made on a clone.
            Assert.Equal(40, budgetedGoldChest.cost);
            Assert.Equal(50, goldChest.cost);
            // The restack shrine goes from cost 30 and weight 3 to cost 5 and weight 1.
            Assert.Equal(5, population.Find("Shrines", "iscShrineRestack").cost);
            Assert.Equal(1, population.Find("Shrines", "iscShrineRestack").selectionWeight);
            // The chance shrine goes from weight 4 to 20, and the void stalk from 7 to 2.
            Assert.Equal(20, population.Find("Shrines", "iscShrineChance").selectionWeight);
            Assert.Equal(2, population.Find("Misc", "iscVoidCoinBarrel").selectionWeight);
            // In the mixed category the mega drone goes from 1 to 5, the sandy restack from 1 to 2
            // and the second chest from 3 to 30.
            Assert.Equal(5, population.Find("Mixed", "iscBrokenMegaDrone").selectionWeight);
            Assert.Equal(2, population.Find("Mixed", "iscShrineRestackSandy").selectionWeight);
            Assert.Equal(30, population.Find("Mixed", "iscChest2").selectionWeight);
            // A second population reuses the same cloned spawn card rather than making another.
            Assert.Same(budgetedGoldChest.spawnCard, Populate().Find("Chests", "iscGoldChest").spawnCard);
        }

        [Theory]
        [InlineData(0, "", false, 0)]
        [InlineData(1, "", true, 0)]
        [InlineData(2, "", true, 0)]
        [InlineData(3, "", true, 6)]
        [InlineData(3, "Red Printer Weight Multiplier = 0.3", true, 1)]
        [InlineData(3, "Red Printer Weight Multiplier = 0", true, 0)]
        public void PrintersWaitForTheirStages(int stageClearCount, string setting, bool yellow, int redWeight)
        {
            LoadPlugin("[Printer Tweaks]\n" + setting + "\n");
            Stage(
                "moon2",
                0,
                stageClearCount,
                Category("Duplicator", 5, Card("iscDuplicator", 10, 3), Card("iscDuplicatorWild", 10, 1), Card("iscDuplicatorMilitary", 10, 3)));
            Population population = Populate();
            // A card that is absent compares as false, so this passes both when the yellow printer
            // is missing and when its minimum completions differ from 1.
            Assert.Equal(yellow, population.Find("Duplicator", "iscDuplicatorWild")?.minimumStageCompletions == 1);
            // The red printer's weight is 0 when its card is absent. From three clears it reads 6
            // from a card weight of 3, and the multiplier setting can lower that further.
            Assert.Equal(redWeight, population.Find("Duplicator", "iscDuplicatorMilitary")?.selectionWeight ?? 0);
        }

        [Fact]
        public void TheShrineOfShapingHasHalfItsWeightInTheDeck()
        {
            LoadPlugin();
            WeightedSelection<DirectorCard> deck =
                Selection(Category("Shrines", 10, Card("iscShrineColossusAccess", 10, 1), Card("iscShrineChance", 10, 1)))
                    .GenerateDirectorCardWeightedSelection();
            // In a category weighted 10, the two cards each start at weight 1. Shaping gets 2.5,
            // half of the chance shrine's 5.
            Assert.Equal(2.5f, deck.GetChoice(0).weight);
            Assert.Equal(5f, deck.GetChoice(1).weight);
        }

        [Fact]
        public void TheCampDeckHasTheVoidStalkAtItsCostAndWeightAndLeavesItsSourceAlone()
        {
            LoadPlugin("[Interactable Costs]\nVoid Stalk Director Credit Cost = 7\n");
            DirectorCard stageStalk = Card("iscVoidCoinBarrel", 10, 5);
            Stage("golemplains", 0, 0, Category("Misc", 1, stageStalk, Card("iscChest1", 10, 5)));
            CampDirector camp = new GameObject("Camp").AddComponent<CampDirector>();
            // With no deck of its own, the camp takes its cards from the stage. The void stalk
            // comes first.
            DirectorCard fromStage = camp.GenerateInteractableCardSelection().GetChoice(0).value;
            DirectorCardCategorySelection own = Selection(Category("Void", 1, Card("iscVoidCoinBarrel", 10, 3)));
            camp.interactableDirectorCards = own;
            DirectorCard fromCamp = camp.GenerateInteractableCardSelection().GetChoice(0).value;
            // Whichever deck the stalk comes from, it gets the configured cost of 7 and a weight
            // of 2.
            Assert.Equal(new[] { 7, 2, 7, 2 }, new[] { fromStage.cost, fromStage.selectionWeight, fromCamp.cost, fromCamp.selectionWeight });
            // The stage card and the camp's own card keep their original cost and weight, and the
            // camp still holds the same selection object.
            Assert.Equal(new[] { 10, 5, 3 }, new[] { stageStalk.cost, stageStalk.selectionWeight, own.categories[0].cards[0].selectionWeight });
            Assert.Same(own, camp.interactableDirectorCards);
        }

        [Fact]
        public void WhileTheServerIsNotActiveTheStagePopulatesUnchanged()
        {
            LoadPlugin("[Spawn Limits]\nScrappers = 0\n");
            Stage("golemplains", 0, 0, Category("Drones", 14, Card("iscScrapper", 1, 1)));
            NetworkServer.active = false;
            // With the server inactive, the scrapper cap of 0 and the drone category's weight
            // change do not apply. All five one-credit scrappers spawn, and the weight stays 14.
            Population population = Populate(false);
            Assert.Equal(5, population.Count("iscScrapper"));
            Assert.Equal(14f, population.selection.categories[0].selectionWeight);
        }
    }
}
