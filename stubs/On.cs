// Stand-in for the generated On.* hook events (MMHOOK): adding a handler hooks the game method
// through the MonoMod stand-in, removing it unhooks.
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace On
{
    internal static class Target
    {
        internal static MethodBase Of(Type type, string name, params Type[] parameters) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, parameters, null);
    }
}

namespace On.RoR2
{
    using R = global::RoR2;

    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(R.PurchaseInteraction self, R.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, R.PurchaseInteraction self, R.Interactor activator);
        public delegate R.Interactability orig_GetInteractability(R.PurchaseInteraction self, R.Interactor activator);
        public delegate R.Interactability hook_GetInteractability(orig_GetInteractability orig, R.PurchaseInteraction self, R.Interactor activator);
        public delegate bool orig_CanBeAffordedByInteractor(R.PurchaseInteraction self, R.Interactor activator);
        public delegate bool hook_CanBeAffordedByInteractor(orig_CanBeAffordedByInteractor orig, R.PurchaseInteraction self, R.Interactor activator);
        public delegate void orig_UpdateHologramContent(R.PurchaseInteraction self, UnityEngine.GameObject hologramContentObject, UnityEngine.Transform viewerBody);
        public delegate void hook_UpdateHologramContent(orig_UpdateHologramContent orig, R.PurchaseInteraction self, UnityEngine.GameObject hologramContentObject, UnityEngine.Transform viewerBody);
        private static MethodBase M(string name, params Type[] parameters) => Target.Of(typeof(R.PurchaseInteraction), name, parameters);
        public static event hook_OnInteractionBegin OnInteractionBegin { add => Detours.Add(M("OnInteractionBegin", typeof(R.Interactor)), value); remove => Detours.Remove(M("OnInteractionBegin", typeof(R.Interactor)), value); }
        public static event hook_GetInteractability GetInteractability { add => Detours.Add(M("GetInteractability", typeof(R.Interactor)), value); remove => Detours.Remove(M("GetInteractability", typeof(R.Interactor)), value); }
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor { add => Detours.Add(M("CanBeAffordedByInteractor", typeof(R.Interactor)), value); remove => Detours.Remove(M("CanBeAffordedByInteractor", typeof(R.Interactor)), value); }
        public static event hook_UpdateHologramContent UpdateHologramContent { add => Detours.Add(M("UpdateHologramContent", typeof(UnityEngine.GameObject), typeof(UnityEngine.Transform)), value); remove => Detours.Remove(M("UpdateHologramContent", typeof(UnityEngine.GameObject), typeof(UnityEngine.Transform)), value); }
    }

    public static class CostHologramContent
    {
        public delegate void orig_FixedUpdate(R.CostHologramContent self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.CostHologramContent self);
        public static event hook_FixedUpdate FixedUpdate { add => Detours.Add(Target.Of(typeof(R.CostHologramContent), "FixedUpdate"), value); remove => Detours.Remove(Target.Of(typeof(R.CostHologramContent), "FixedUpdate"), value); }
    }

    public static class PickupPickerController
    {
        public delegate List<R.PickupPickerController.Option> orig_GetGeneratedOptionsFromInteractor(R.PickupPickerController self, R.Interactor activator);
        public delegate List<R.PickupPickerController.Option> hook_GetGeneratedOptionsFromInteractor(orig_GetGeneratedOptionsFromInteractor orig, R.PickupPickerController self, R.Interactor activator);
        public static event hook_GetGeneratedOptionsFromInteractor GetGeneratedOptionsFromInteractor { add => Detours.Add(Target.Of(typeof(R.PickupPickerController), "GetGeneratedOptionsFromInteractor", typeof(R.Interactor)), value); remove => Detours.Remove(Target.Of(typeof(R.PickupPickerController), "GetGeneratedOptionsFromInteractor", typeof(R.Interactor)), value); }
    }

    public static class PickupCatalog
    {
        public delegate R.PickupIndex orig_FindScrapIndexForItemTier(R.ItemTier tier);
        public delegate R.PickupIndex hook_FindScrapIndexForItemTier(orig_FindScrapIndexForItemTier orig, R.ItemTier tier);
        public static event hook_FindScrapIndexForItemTier FindScrapIndexForItemTier { add => Detours.Add(Target.Of(typeof(R.PickupCatalog), "FindScrapIndexForItemTier", typeof(R.ItemTier)), value); remove => Detours.Remove(Target.Of(typeof(R.PickupCatalog), "FindScrapIndexForItemTier", typeof(R.ItemTier)), value); }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(R.HealthComponent self, R.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, R.HealthComponent self, R.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage { add => Detours.Add(Target.Of(typeof(R.HealthComponent), "TakeDamage", typeof(R.DamageInfo)), value); remove => Detours.Remove(Target.Of(typeof(R.HealthComponent), "TakeDamage", typeof(R.DamageInfo)), value); }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(R.GlobalEventManager self, R.DamageInfo damageInfo, UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, R.GlobalEventManager self, R.DamageInfo damageInfo, UnityEngine.GameObject victim);
        public static event hook_OnHitEnemy OnHitEnemy { add => Detours.Add(Target.Of(typeof(R.GlobalEventManager), "OnHitEnemy", typeof(R.DamageInfo), typeof(UnityEngine.GameObject)), value); remove => Detours.Remove(Target.Of(typeof(R.GlobalEventManager), "OnHitEnemy", typeof(R.DamageInfo), typeof(UnityEngine.GameObject)), value); }
    }

    public static class HoldoutZoneController
    {
        public delegate void orig_Awake(R.HoldoutZoneController self);
        public delegate void hook_Awake(orig_Awake orig, R.HoldoutZoneController self);
        public static event hook_Awake Awake { add => Detours.Add(Target.Of(typeof(R.HoldoutZoneController), "Awake"), value); remove => Detours.Remove(Target.Of(typeof(R.HoldoutZoneController), "Awake"), value); }
    }

    public static class Inventory
    {
        public delegate int orig_GetItemCount(R.Inventory self, R.ItemIndex itemIndex);
        public delegate int hook_GetItemCount(orig_GetItemCount orig, R.Inventory self, R.ItemIndex itemIndex);
        public static event hook_GetItemCount GetItemCountPermanent_ItemIndex { add => Detours.Add(Target.Of(typeof(R.Inventory), "GetItemCountPermanent", typeof(R.ItemIndex)), value); remove => Detours.Remove(Target.Of(typeof(R.Inventory), "GetItemCountPermanent", typeof(R.ItemIndex)), value); }
        public static event hook_GetItemCount GetItemCountEffective_ItemIndex { add => Detours.Add(Target.Of(typeof(R.Inventory), "GetItemCountEffective", typeof(R.ItemIndex)), value); remove => Detours.Remove(Target.Of(typeof(R.Inventory), "GetItemCountEffective", typeof(R.ItemIndex)), value); }
    }

    public static class Interactor
    {
        public delegate void orig_PerformInteraction(R.Interactor self, UnityEngine.GameObject interactableObject);
        public delegate void hook_PerformInteraction(orig_PerformInteraction orig, R.Interactor self, UnityEngine.GameObject interactableObject);
        public static event hook_PerformInteraction PerformInteraction { add => Detours.Add(Target.Of(typeof(R.Interactor), "PerformInteraction", typeof(UnityEngine.GameObject)), value); remove => Detours.Remove(Target.Of(typeof(R.Interactor), "PerformInteraction", typeof(UnityEngine.GameObject)), value); }
    }
}

namespace On.RoR2.Projectile
{
    using R = global::RoR2.Projectile;

    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(R.ProjectileManager self, R.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, R.ProjectileManager self, R.FireProjectileInfo fireProjectileInfo);
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo { add => Detours.Add(Target.Of(typeof(R.ProjectileManager), "FireProjectile", typeof(R.FireProjectileInfo)), value); remove => Detours.Remove(Target.Of(typeof(R.ProjectileManager), "FireProjectile", typeof(R.FireProjectileInfo)), value); }
    }
}

namespace On.EntityStates.DeepVoidPortalBattery
{
    using R = global::EntityStates.DeepVoidPortalBattery;

    public static class Charged
    {
        public delegate void orig_OnEnter(R.Charged self);
        public delegate void hook_OnEnter(orig_OnEnter orig, R.Charged self);
        public static event hook_OnEnter OnEnter { add => Detours.Add(Target.Of(typeof(R.Charged), "OnEnter"), value); remove => Detours.Remove(Target.Of(typeof(R.Charged), "OnEnter"), value); }
    }
}
