// Stand-in for the game (namespace RoR2): the scene director that fills a stage with
// interactables, the camp director, the card selections and weighted decks, the run and its
// random generator, and the interactables, pickups and items that the plugin touches. Each game
// method that the plugin hooks runs its hooks around a plain body. Not the game itself.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
    }

    public static class SceneCatalog
    {
        public static SceneDef currentSceneDef;
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;

        private void Awake()
        {
            instance = this;
        }
    }

    public class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance;

        public int sceneDirectorInteractibleCredits;

        public DirectorCardCategorySelection interactableCategories;

        private void Awake()
        {
            instance = this;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;

        public int stageClearCount;

        /// <summary>
        /// Seeded with a fixed 0 in this stub, so every run draws the same sequence; the game seeds
        /// treasureRng from the run's seed.
        /// </summary>
        public Xoroshiro128Plus treasureRng = new Xoroshiro128Plus(0UL);

        /// <summary>
        /// What a printer without a drop table draws its pickup from.
        /// </summary>
        public List<PickupIndex> availableItemDropList = new List<PickupIndex>();

        private void Awake()
        {
            instance = this;
        }
    }

    /// <summary>
    /// The xoroshiro128+ generator, seeded through splitmix64.
    /// </summary>
    public class Xoroshiro128Plus
    {
        private ulong state0;

        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix64(ref seed);
            state1 = SplitMix64(ref seed);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0;
                ulong s1 = state1 ^ s0;
                ulong result = state0 + state1;
                state0 = RotateLeft(s0, 24) ^ s1 ^ (s1 << 16);
                state1 = RotateLeft(s1, 37);
                return result;
            }
        }

        /// <summary>
        /// A float in [0, 1).
        /// </summary>
        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1UL << 24);

        /// <summary>
        /// An int in [minInclusive, maxExclusive).
        /// </summary>
        public int RangeInt(int minInclusive, int maxExclusive)
        {
            return minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        }

        private static ulong RotateLeft(ulong x, int k)
        {
            return (x << k) | (x >> (64 - k));
        }

        private static ulong SplitMix64(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public int directorCreditCost;

        /// <summary>
        /// The object that spawning clones.
        /// </summary>
        public GameObject prefab;
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;

        public object spawnCardReference;

        public int selectionWeight;

        public int minimumStageCompletions;

        public int spawnDistance;

        public bool preventOverhead;

        public string requiredUnlockable;

        public string forbiddenUnlockable;

        public object requiredUnlockableDef;

        public object forbiddenUnlockableDef;

        public bool isExclusivelyElite;

        public object eliteDef;

        public int cost => GetSpawnCard().directorCreditCost;

        public SpawnCard GetSpawnCard()
        {
            return spawnCard;
        }
    }

    public class DirectorCardCategorySelection : ScriptableObject
    {
        public delegate void CalcCardWeightDelegate(DirectorCard card, ref float weight);

        public static event CalcCardWeightDelegate calcCardWeight;

        public Category[] categories = new Category[0];

        public struct Category
        {
            public string name;

            public float selectionWeight;

            public DirectorCard[] cards;
        }

        /// <summary>
        /// Each category gets its own new card array; the cards themselves are shared.
        /// </summary>
        public void CopyFrom(DirectorCardCategorySelection other)
        {
            categories = Array.ConvertAll(other.categories, category =>
            {
                category.cards = (DirectorCard[])category.cards.Clone();
                return category;
            });
        }

        /// <summary>
        /// Each card whose stage gate the run has passed, weighted by its selection weight after
        /// calcCardWeight, over the sum of its category's card weights, times the category weight.
        /// </summary>
        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection()
        {
            WeightedSelection<DirectorCard> deck = new WeightedSelection<DirectorCard>(8);
            int stageClearCount = Run.instance ? Run.instance.stageClearCount : 0;
            foreach (Category category in categories)
            {
                float sum = 0f;
                Array.ForEach(category.cards, card => sum += card.selectionWeight);
                foreach (DirectorCard card in category.cards)
                {
                    // Only the stage gate is checked here; the game also skips cards whose
                    // required unlockable is locked or whose forbidden unlockable is unlocked.
                    if (sum <= 0f || card.minimumStageCompletions > stageClearCount)
                    {
                        continue;
                    }
                    float weight = card.selectionWeight;
                    calcCardWeight?.Invoke(card, ref weight);
                    deck.AddChoice(card, weight / sum * category.selectionWeight);
                }
            }
            return deck;
        }
    }

    public class WeightedSelection<T>
    {
        private readonly List<ChoiceInfo> choices;

        public WeightedSelection(int capacity = 8)
        {
            choices = new List<ChoiceInfo>(capacity);
        }

        public struct ChoiceInfo
        {
            public T value;

            public float weight;
        }

        public int Count => choices.Count;

        private float totalWeight;

        public void AddChoice(ChoiceInfo choice)
        {
            choices.Add(choice);
            totalWeight += choice.weight;
        }

        public void AddChoice(T value, float weight)
        {
            AddChoice(new ChoiceInfo { value = value, weight = weight });
        }

        public ChoiceInfo GetChoice(int i)
        {
            return choices[i];
        }

        /// <summary>
        /// The choice at this point of the total weight, a value in [0, 1).
        /// </summary>
        public T Evaluate(float normalizedIndex)
        {
            float point = normalizedIndex * totalWeight;
            foreach (ChoiceInfo choice in choices)
            {
                if (point < choice.weight)
                {
                    return choice.value;
                }
                point -= choice.weight;
            }
            return choices[choices.Count - 1].value;
        }
    }

    public class SceneDirector : MonoBehaviour
    {
        public static event Action<SceneDirector, DirectorCardCategorySelection> onGenerateInteractableCardSelection;

        public static event Action<SceneDirector, GameObject, DirectorCard> onSpawnInteractableServer;

        public int interactableCredit;

        /// <summary>
        /// Fixed seed 1 in this stub; the game seeds the scene director's generator from the run's
        /// stage generator at Start.
        /// </summary>
        private readonly Xoroshiro128Plus rng = new Xoroshiro128Plus(1UL);

        /// <summary>
        /// The engine's Start, server only: the stage's credits, then the population.
        /// </summary>
        public void Start()
        {
            On.RoR2.SceneDirector.WrapStart(self =>
            {
                if (!NetworkServer.active)
                {
                    return;
                }
                // Credits are taken exactly as the stage gives them here; the game's
                // SceneDirector.Start scales them by the participating player count.
                self.interactableCredit = ClassicStageInfo.instance.sceneDirectorInteractibleCredits;
                self.PopulateScene();
            })(this);
        }

        public void PopulateScene()
        {
            On.RoR2.SceneDirector.WrapPopulateScene(self =>
            {
                DirectorCardCategorySelection selection = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
                selection.CopyFrom(ClassicStageInfo.instance.interactableCategories);
                onGenerateInteractableCardSelection?.Invoke(self, selection);
                WeightedSelection<DirectorCard> deck = selection.GenerateDirectorCardWeightedSelection();
                DirectorCard card;
                while ((card = self.SelectCard(deck, self.interactableCredit)) != null)
                {
                    GameObject spawned = Instantiate(card.GetSpawnCard().prefab);
                    self.interactableCredit -= card.cost;
                    onSpawnInteractableServer?.Invoke(self, spawned, card);
                }
            })(this);
        }

        /// <summary>
        /// Picks by weight a card of the deck that costs no more than maxCost, or null.
        /// </summary>
        public DirectorCard SelectCard(WeightedSelection<DirectorCard> deck, int maxCost)
        {
            return On.RoR2.SceneDirector.WrapSelectCard((self, cards, credit) =>
            {
                WeightedSelection<DirectorCard> affordable = new WeightedSelection<DirectorCard>(8);
                for (int i = 0; i < cards.Count; i++)
                {
                    WeightedSelection<DirectorCard>.ChoiceInfo choice = cards.GetChoice(i);
                    if (choice.weight > 0f && choice.value.cost <= credit)
                    {
                        affordable.AddChoice(choice);
                    }
                }
                return affordable.Count > 0 ? affordable.Evaluate(self.rng.nextNormalizedFloat) : null;
            })(this, deck, maxCost);
        }
    }

    public class CampDirector : MonoBehaviour
    {
        public DirectorCardCategorySelection interactableDirectorCards;

        /// <summary>
        /// The deck from the camp's own selection, or from the stage's categories when it has none.
        /// </summary>
        public WeightedSelection<DirectorCard> GenerateInteractableCardSelection()
        {
            return On.RoR2.CampDirector.WrapGenerateInteractableCardSelection(self =>
                (self.interactableDirectorCards
                    ? self.interactableDirectorCards
                    : ClassicStageInfo.instance.interactableCategories).GenerateDirectorCardWeightedSelection())(this);
        }
    }

    public enum CostTypeIndex
    {
        None,
        Money
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;

        public CostTypeIndex costType;

        public int cost;

        public int solitudeCost;

        public bool available = true;

        /// <summary>
        /// Sets the cost as the server does for all clients.
        /// </summary>
        public int Networkcost
        {
            get => cost;
            // This setter only stores the value; the game's generated setter also marks the field
            // dirty so that clients receive it.
            set => cost = value;
        }

        private void Awake()
        {
            On.RoR2.PurchaseInteraction.WrapAwake(self => { })(this);
        }
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public Inventory inventory;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();

        public void GiveItemPermanent(ItemIndex itemIndex, int count)
        {
            itemStacks[itemIndex] = GetItemCount(itemIndex) + count;
        }

        public int GetItemCount(ItemIndex itemIndex)
        {
            return itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }
    }

    public enum ItemIndex
    {
        None = -1
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex;
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static readonly ItemDef Pearl = new ItemDef { name = "Pearl", itemIndex = (ItemIndex)1 };

            public static readonly ItemDef ShinyPearl = new ItemDef { name = "ShinyPearl", itemIndex = (ItemIndex)2 };
        }
    }

    /// <summary>
    /// In the stand-in each pickup above 0 is the item of the same index; 0 is no pickup.
    /// </summary>
    public struct PickupIndex
    {
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }
    }

    public class PickupDef
    {
        public ItemIndex itemIndex;
    }

    public static class PickupCatalog
    {
        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            return pickupIndex.value > 0 ? new PickupDef { itemIndex = (ItemIndex)pickupIndex.value } : null;
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
        }
    }

    public class PickupDropTable : ScriptableObject
    {
        public List<PickupIndex> pickups = new List<PickupIndex>();

        public bool canDropBeReplaced = true;

        public UniquePickup GenerateDrop(Xoroshiro128Plus rng)
        {
            return new UniquePickup(pickups[rng.RangeInt(0, pickups.Count)]);
        }

        /// <summary>
        /// Adds up to count different pickups, drawn in random order.
        /// </summary>
        public void GenerateDistinctPickups(List<UniquePickup> dest, int count, Xoroshiro128Plus rng, bool allowLoop)
        {
            List<PickupIndex> left = new List<PickupIndex>(pickups);
            for (int i = 0; i < count && left.Count > 0; i++)
            {
                int pick = rng.RangeInt(0, left.Count);
                dest.Add(new UniquePickup(left[pick]));
                left.RemoveAt(pick);
            }
        }

        public int GetPickupCount()
        {
            return pickups.Count;
        }
    }

    public class PearlPickupDropTable : PickupDropTable
    {
        public PearlPickupDropTable()
        {
            pickups.Add(new PickupIndex((int)RoR2Content.Items.Pearl.itemIndex));
        }
    }

    public class ChestBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;

        public UniquePickup currentPickup;

        public void Roll()
        {
            On.RoR2.ChestBehavior.WrapRoll(self =>
                self.currentPickup = self.dropTable.GenerateDrop(Run.instance.treasureRng))(this);
        }
    }

    public class ShrineChanceBehavior : MonoBehaviour
    {
        public static event Action<bool, Interactor> onShrineChancePurchaseGlobal;

        public float costMultiplierPerPurchase;

        public float failureChance;

        public float failureWeight;

        public float tier1Weight;

        public float tier2Weight;

        public float tier3Weight;

        public float equipmentWeight;

        public PickupDropTable dropTable;

        /// <summary>
        /// One roll: fails on a draw under failureChance with a drop table, else by weight between
        /// failureWeight and the tier weights. The purchase stays unavailable until FixedUpdate.
        /// </summary>
        public void AddShrineStack(Interactor activator)
        {
            On.RoR2.ShrineChanceBehavior.WrapAddShrineStack((self, user) =>
            {
                float draw = Run.instance.treasureRng.nextNormalizedFloat;
                bool failed = self.dropTable
                    ? draw < self.failureChance
                    : draw * (self.failureWeight + self.tier1Weight + self.tier2Weight + self.tier3Weight + self.equipmentWeight) < self.failureWeight;
                // A payout drops no pickup in this stub, whereas the game's shrine drops an item
                // on success.
                onShrineChancePurchaseGlobal?.Invoke(failed, user);
                self.GetComponent<PurchaseInteraction>().available = false;
            })(this, activator);
        }

        /// <summary>
        /// The refresh: a used shrine's price grows by its multiplier and it is available again.
        /// </summary>
        public void FixedUpdate()
        {
            On.RoR2.ShrineChanceBehavior.WrapFixedUpdate(self =>
            {
                PurchaseInteraction purchase = self.GetComponent<PurchaseInteraction>();
                // Reopens on the next FixedUpdate with no refresh delay and no use limit; the
                // game's shrine waits out a refresh timer and stays closed after its maximum
                // purchase count.
                if (!purchase.available)
                {
                    purchase.Networkcost = (int)(purchase.cost * self.costMultiplierPerPurchase);
                    purchase.available = true;
                }
            })(this);
        }
    }

    public class ShrineRestackBehavior : MonoBehaviour
    {
        /// <summary>
        /// The game's inventory shuffle, which the stand-in leaves plain.
        /// </summary>
        public void AddShrineStack(Interactor interactor)
        {
            On.RoR2.ShrineRestackBehavior.WrapAddShrineStack((self, user) => { })(this, interactor);
        }
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public PickupDropTable dropTable;

        public bool pickupIndexIsHidden;

        private UniquePickup pickup;

        public UniquePickup CurrentPickup()
        {
            return pickup;
        }

        public void SetPickup(UniquePickup newPickup, bool newHidden)
        {
            pickup = newPickup;
            pickupIndexIsHidden = newHidden;
        }

        public void GenerateNewPickupServer()
        {
            Xoroshiro128Plus rng = Run.instance.treasureRng;
            List<PickupIndex> dropList = Run.instance.availableItemDropList;
            SetPickup(
                dropTable ? dropTable.GenerateDrop(rng) : new UniquePickup(dropList[rng.RangeInt(0, dropList.Count)]),
                pickupIndexIsHidden);
        }

        /// <summary>
        /// The engine's Start: a terminal with no pickup gets its first one.
        /// </summary>
        public void Start()
        {
            On.RoR2.ShopTerminalBehavior.WrapStart(self =>
            {
                if (self.pickup.pickupIndex.value == 0)
                {
                    self.GenerateNewPickupServer();
                }
            })(this);
        }
    }
}
