/*
 * Checks that loading the plugin reprices certain gold-cost purchasables when their prefab is
 * instantiated on an active server. Each test wakes a prefab through the host helpers and reads
 * the resulting cost. Tokens outside that set, non-money cost types, an inactive server and an
 * unloaded plugin all leave the prefab's own price in place.
 */
using RoR2;
using UnityEngine.Networking;
using Xunit;

namespace DirectorStageFixes.Tests
{
    public class GoldPriceTests : PluginHost
    {
        [Fact]
        public void WokenPurchasesGetTheConfiguredBaseGoldCost()
        {
            LoadPlugin();
            Assert.Equal(300, Wake(Purchasable("GOLDCHEST_NAME", 400)).cost);
            Assert.Equal(30, Wake(Purchasable("RADIOTOWER_NAME", 45)).cost);
            Assert.Equal(15, Wake(Purchasable("TEMPORARYITEMSSHOP_TERMINAL_NAME", 20)).cost);
            // This shrine is the only case here whose solitudeCost is checked as well, and both
            // fields are expected to become 50.
            PurchaseInteraction goldShrine = Wake(Purchasable("SHRINE_GOLDSHORES_NAME", 100));
            Assert.Equal(50, goldShrine.cost);
            Assert.Equal(50, goldShrine.solitudeCost);
        }

        [Fact]
        public void OtherTokensAndOtherCostTypesKeepTheirPrice()
        {
            LoadPlugin();
            Assert.Equal(25, Wake(Purchasable("CHEST1_NAME", 25)).cost);
            // The legendary chest token with cost type None shows that the token alone does not
            // trigger a reprice.
            PurchaseInteraction lunarPaid = Wake(Purchasable("GOLDCHEST_NAME", 2, CostTypeIndex.None));
            Assert.Equal(2, lunarPaid.cost);
            Assert.Equal(2, lunarPaid.solitudeCost);
        }

        [Fact]
        public void NothingChangesWhileTheServerIsNotActive()
        {
            LoadPlugin();
            NetworkServer.active = false;
            Assert.Equal(400, Wake(Purchasable("GOLDCHEST_NAME", 400)).cost);
        }

        [Fact]
        public void SettingsFileValuesReachThePricesAndOutOfRangeValuesAreClamped()
        {
            // 99999 lies above the allowed range, so the radar scanner is expected to be clamped
            // to 10000.
            LoadPlugin("# written by the test\n[Purchase Costs]\nLegendary Chest Gold Cost = 123\nRadar Scanner Gold Cost = 99999\n");
            Assert.Equal(123, Wake(Purchasable("GOLDCHEST_NAME", 400)).cost);
            Assert.Equal(10000, Wake(Purchasable("RADIOTOWER_NAME", 45)).cost);
        }

        [Fact]
        public void AfterUnloadingAWokenChestKeepsItsOwnPrice()
        {
            LoadPlugin();
            // The wake happens after unloading, so the prefab's 400 stands.
            UnloadPlugin();
            Assert.Equal(400, Wake(Purchasable("GOLDCHEST_NAME", 400)).cost);
        }
    }
}
