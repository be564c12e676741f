/*
 * Exercises the plugin's changes to interactables: the shrine of chance, the shrine of order, the
 * lunar pod's drop and printer pickups. Each test builds components from the host helpers and
 * drives them through their game methods: AddShrineStack, FixedUpdate, Roll and Start. It then
 * compares fields or rolled pickups. Shrine odds are read inside the static purchase event, which
 * fires during the roll. The values seen there can therefore differ from the ones left on the
 * component afterwards. Every handler a test adds to that event is removed in a finally block, so
 * it cannot reach later tests.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace DirectorStageFixes.Tests
{
    public class InteractableTests : PluginHost
    {
        /// <summary>
        /// Priced at 10 with a 1.5 multiplier and a 0.3 failure chance. The instantiated copy is
        /// returned so that the plugin's handling of a woken purchasable applies to it.
        /// </summary>
        private static ShrineChanceBehavior ChanceShrine(PickupDropTable dropTable = null)
        {
            GameObject prefab = Purchasable("SHRINE_CHANCE_NAME", 10);
            ShrineChanceBehavior shrine = prefab.AddComponent<ShrineChanceBehavior>();
            shrine.costMultiplierPerPurchase = 1.5f;
            shrine.failureChance = 0.3f;
            shrine.failureWeight = 4f;
            shrine.tier1Weight = 5f;
            shrine.tier2Weight = 2f;
            shrine.tier3Weight = 1f;
            shrine.equipmentWeight = 1f;
            shrine.dropTable = dropTable;
            return Object.Instantiate(prefab).GetComponent<ShrineChanceBehavior>();
        }

        /// <summary>
        /// Item numbers are wrapped straight into PickupIndex values, and Item reads them back
        /// through PickupCatalog. That is why DropTable(50) is expected to yield item 50.
        /// </summary>
        private static PickupDropTable DropTable(params int[] items)
        {
            PickupDropTable dropTable = ScriptableObject.CreateInstance<PickupDropTable>();
            dropTable.pickups.AddRange(items.Select(item => new PickupIndex(item)));
            return dropTable;
        }

        private static int Item(UniquePickup pickup)
        {
            return (int)PickupCatalog.GetPickupDef(pickup.pickupIndex).itemIndex;
        }

        [Fact]
        public void TheShrineOfChanceKeepsItsPriceAndRollsAtLowerOdds()
        {
            LoadPlugin();
            new GameObject("Run").AddComponent<Run>();
            ShrineChanceBehavior shrine = ChanceShrine();
            ShrineChanceBehavior withDropTable = ChanceShrine(DropTable(10));
            Interactor player = new GameObject("Player").AddComponent<Interactor>();
            List<(float, float)> duringRolls = new List<(float, float)>();
            // Records alternate because each loop pass uses shrine and then withDropTable.
            // Even-numbered entries therefore belong to the plain shrine and odd-numbered ones to
            // the shrine with a drop table.
            System.Action<bool, Interactor> roll = (failed, user) =>
                duringRolls.Add(duringRolls.Count % 2 == 0
                    ? (shrine.failureChance, shrine.failureWeight)
                    : (withDropTable.failureChance, withDropTable.failureWeight));
            ShrineChanceBehavior.onShrineChancePurchaseGlobal += roll;
            try
            {
                for (int use = 0; use < 3; use++)
                {
                    foreach (ShrineChanceBehavior used in new[] { shrine, withDropTable })
                    {
                        used.AddShrineStack(player);
                        // After every purchase and update, the price must still be 10 and the
                        // multiplier 1.5, so repeated use never raises the cost.
                        used.FixedUpdate();
                        Assert.Equal(10, used.GetComponent<PurchaseInteraction>().cost);
                        Assert.Equal(1.5f, used.costMultiplierPerPurchase);
                    }
                }
            }
            finally
            {
                ShrineChanceBehavior.onShrineChancePurchaseGlobal -= roll;
            }
            // During its rolls the plain shrine shows a 0.55 failure chance and a failure weight
            // near 11. The weight is compared with a tolerance because it is a float.
            Assert.Equal(3, duringRolls.Count(odds => odds.Item1 == 0.55f && System.Math.Abs(odds.Item2 - 11f) < 1e-4f));
            // The shrine with a drop table also rolls at 0.55, but its failure weight stays at 4.
            Assert.Equal(3, duringRolls.Count(odds => odds == (0.55f, 4f)));
            // Afterwards the plain shrine is back at 0.3 and 4, so the lowered odds exist only
            // while the purchase event runs.
            Assert.Equal((0.3f, 4f), (shrine.failureChance, shrine.failureWeight));
        }

        [Fact]
        public void AHeldShrineMultiplierIsPutBackByTheNextStageAndByUnloading()
        {
            LoadPlugin();
            Stage("golemplains", 0, 0, Category("Chests", 1, Card("iscChest1", 1000, 1)));
            ShrineChanceBehavior shrine = ChanceShrine();
            Interactor player = new GameObject("Player").AddComponent<Interactor>();
            // Right after a purchase the multiplier reads 1. The next Populate stands in for the
            // next stage and puts the prefab's 1.5 back.
            shrine.AddShrineStack(player);
            Assert.Equal(1f, shrine.costMultiplierPerPurchase);
            Populate();
            Assert.Equal(1.5f, shrine.costMultiplierPerPurchase);
            shrine.AddShrineStack(player);
            // A second purchase comes just before unloading, so the 1.5 seen afterwards is
            // restored by the unload itself.
            UnloadPlugin();
            Assert.Equal(1.5f, shrine.costMultiplierPerPurchase);
        }

        [Fact]
        public void TheShrineOfOrderGivesItsUserOneIrradiantPearl()
        {
            LoadPlugin();
            ShrineRestackBehavior shrine = new GameObject("ShrineRestack").AddComponent<ShrineRestackBehavior>();
            GameObject player = new GameObject("Player");
            CharacterBody body = player.AddComponent<CharacterBody>();
            // The first three calls lack a master, a body and an inventory in turn. Only the last
            // call reaches an inventory, and the total is exactly one pearl.
            shrine.AddShrineStack(player.AddComponent<Interactor>());
            shrine.AddShrineStack(new GameObject("Bodiless").AddComponent<Interactor>());
            body.master = player.AddComponent<CharacterMaster>();
            shrine.AddShrineStack(player.GetComponent<Interactor>());
            body.master.inventory = player.AddComponent<Inventory>();
            shrine.AddShrineStack(player.GetComponent<Interactor>());
            Assert.Equal(1, body.master.inventory.GetItemCount(RoR2Content.Items.ShinyPearl.itemIndex));
        }

        [Fact]
        public void TheLunarPodRollsARegularPearlAndOtherChestsTheirOwnTable()
        {
            LoadPlugin();
            new GameObject("Run").AddComponent<Run>();
            // Every chest gets a drop table holding only item 50. A regular pearl from the lunar
            // token therefore shows that the plugin replaced the roll, while CHEST1 keeps 50.
            ChestBehavior Chest(string token)
            {
                GameObject prefab = Purchasable(token, 1);
                prefab.AddComponent<ChestBehavior>().dropTable = DropTable(50);
                ChestBehavior chest = Object.Instantiate(prefab).GetComponent<ChestBehavior>();
                chest.Roll();
                return chest;
            }
            Assert.Equal((int)RoR2Content.Items.Pearl.itemIndex, Item(Chest("LUNAR_CHEST_NAME").currentPickup));
            Assert.Equal(50, Item(Chest("CHEST1_NAME").currentPickup));
        }

        [Theory]
        [InlineData(true, new[] { 10, 11, 12 })]
        [InlineData(false, new[] { 10, 21 })]
        public void ThePrintersOfAStageStartWithDifferentItems(bool withDropTable, int[] expected)
        {
            LoadPlugin();
            GameObject prefab = new GameObject("Duplicator");
            ShopTerminalBehavior printer = prefab.AddComponent<ShopTerminalBehavior>();
            printer.dropTable = withDropTable ? DropTable(10, 11, 12) : null;
            // Every copy starts on pickup 10 and would keep it unless the plugin rerolls on Start.
            printer.SetPickup(new UniquePickup(new PickupIndex(10)), false);
            Stage("golemplains", 0, 0, Category("Duplicator", 1, Card("iscDuplicator", 1, 1, prefab)));
            Run.instance.availableItemDropList.AddRange(new[] { new PickupIndex(10), new PickupIndex(21) });
            // Two passes show the result holds for a second stage's population too.
            for (int stage = 0; stage < 2; stage++)
            {
                List<ShopTerminalBehavior> printers = Populate().spawned.Select(spawned => spawned.GetComponent<ShopTerminalBehavior>()).ToList();
                printers.ForEach(spawned => spawned.Start());
                Assert.Equal(5, printers.Count);
                // Where(spawned => spawned) relies on Unity's object truth test, so destroyed or
                // missing printers are dropped. Five spawn. With a drop table, three remain
                // holding 10, 11 and 12. Without one, two remain holding the run's 10 and 21.
                Assert.Equal(expected, printers.Where(spawned => spawned).Select(spawned => Item(spawned.CurrentPickup())).OrderBy(item => item));
            }
        }
    }
}
