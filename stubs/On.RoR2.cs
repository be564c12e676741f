// Stand-in for the generated hook assembly (namespace On.RoR2): for each game method that the plugin
// hooks, the orig_ and hook_ delegates and a static event. The stand-in game method runs its hooks,
// the one added last outermost, each handed the next as orig; the innermost orig is the method's
// own body.
using System;
using R = RoR2;

namespace On.RoR2
{
    internal static class HookChain
    {
        /// <summary>
        /// Subscribing to an event here patches nothing; the hooks are read only when Wrap runs, so
        /// a hook added or removed afterwards does not change a delegate already built. MonoMod's
        /// generated On events instead apply or undo a detour on the game method as each hook is
        /// added or removed. With no hooks subscribed, body comes back unchanged.
        /// </summary>
        internal static TOrig Wrap<THook, TOrig>(THook hooks, TOrig body, Func<THook, TOrig, TOrig> link)
            where THook : Delegate
        {
            foreach (Delegate hook in hooks?.GetInvocationList() ?? new Delegate[0])
            {
                body = link((THook)hook, body);
            }
            return body;
        }
    }

    public static class SceneDirector
    {
        public delegate void orig_Start(R.SceneDirector self);

        public delegate void hook_Start(orig_Start orig, R.SceneDirector self);

        public delegate void orig_PopulateScene(R.SceneDirector self);

        public delegate void hook_PopulateScene(orig_PopulateScene orig, R.SceneDirector self);

        public delegate R.DirectorCard orig_SelectCard(
            R.SceneDirector self,
            R.WeightedSelection<R.DirectorCard> deck,
            int maxCost);

        public delegate R.DirectorCard hook_SelectCard(
            orig_SelectCard orig,
            R.SceneDirector self,
            R.WeightedSelection<R.DirectorCard> deck,
            int maxCost);

        public static event hook_Start Start;

        public static event hook_PopulateScene PopulateScene;

        public static event hook_SelectCard SelectCard;

        internal static orig_Start WrapStart(orig_Start body) =>
            HookChain.Wrap(Start, body, (hook, orig) => self => hook(orig, self));

        internal static orig_PopulateScene WrapPopulateScene(orig_PopulateScene body) =>
            HookChain.Wrap(PopulateScene, body, (hook, orig) => self => hook(orig, self));

        internal static orig_SelectCard WrapSelectCard(orig_SelectCard body) =>
            HookChain.Wrap(SelectCard, body, (hook, orig) => (self, deck, maxCost) => hook(orig, self, deck, maxCost));
    }

    public static class CampDirector
    {
        public delegate R.WeightedSelection<R.DirectorCard> orig_GenerateInteractableCardSelection(R.CampDirector self);

        public delegate R.WeightedSelection<R.DirectorCard> hook_GenerateInteractableCardSelection(
            orig_GenerateInteractableCardSelection orig,
            R.CampDirector self);

        public static event hook_GenerateInteractableCardSelection GenerateInteractableCardSelection;

        internal static orig_GenerateInteractableCardSelection WrapGenerateInteractableCardSelection(
            orig_GenerateInteractableCardSelection body) =>
            HookChain.Wrap(GenerateInteractableCardSelection, body, (hook, orig) => self => hook(orig, self));
    }

    public static class ShrineChanceBehavior
    {
        public delegate void orig_AddShrineStack(R.ShrineChanceBehavior self, R.Interactor activator);

        public delegate void hook_AddShrineStack(
            orig_AddShrineStack orig,
            R.ShrineChanceBehavior self,
            R.Interactor activator);

        public delegate void orig_FixedUpdate(R.ShrineChanceBehavior self);

        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.ShrineChanceBehavior self);

        public static event hook_AddShrineStack AddShrineStack;

        public static event hook_FixedUpdate FixedUpdate;

        internal static orig_AddShrineStack WrapAddShrineStack(orig_AddShrineStack body) =>
            HookChain.Wrap(AddShrineStack, body, (hook, orig) => (self, activator) => hook(orig, self, activator));

        internal static orig_FixedUpdate WrapFixedUpdate(orig_FixedUpdate body) =>
            HookChain.Wrap(FixedUpdate, body, (hook, orig) => self => hook(orig, self));
    }

    public static class ShrineRestackBehavior
    {
        public delegate void orig_AddShrineStack(R.ShrineRestackBehavior self, R.Interactor interactor);

        public delegate void hook_AddShrineStack(
            orig_AddShrineStack orig,
            R.ShrineRestackBehavior self,
            R.Interactor interactor);

        public static event hook_AddShrineStack AddShrineStack;

        internal static orig_AddShrineStack WrapAddShrineStack(orig_AddShrineStack body) =>
            HookChain.Wrap(AddShrineStack, body, (hook, orig) => (self, interactor) => hook(orig, self, interactor));
    }

    public static class ChestBehavior
    {
        public delegate void orig_Roll(R.ChestBehavior self);

        public delegate void hook_Roll(orig_Roll orig, R.ChestBehavior self);

        public static event hook_Roll Roll;

        internal static orig_Roll WrapRoll(orig_Roll body) =>
            HookChain.Wrap(Roll, body, (hook, orig) => self => hook(orig, self));
    }

    public static class PurchaseInteraction
    {
        public delegate void orig_Awake(R.PurchaseInteraction self);

        public delegate void hook_Awake(orig_Awake orig, R.PurchaseInteraction self);

        public static event hook_Awake Awake;

        internal static orig_Awake WrapAwake(orig_Awake body) =>
            HookChain.Wrap(Awake, body, (hook, orig) => self => hook(orig, self));
    }

    public static class ShopTerminalBehavior
    {
        public delegate void orig_Start(R.ShopTerminalBehavior self);

        public delegate void hook_Start(orig_Start orig, R.ShopTerminalBehavior self);

        public static event hook_Start Start;

        internal static orig_Start WrapStart(orig_Start body) =>
            HookChain.Wrap(Start, body, (hook, orig) => self => hook(orig, self));
    }
}
