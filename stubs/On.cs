// Stand-in for the generated On.* hook events (MMHOOK): adding a handler hooks the game method
// through the MonoMod stand-in, removing it unhooks.
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace On
{
    /// <summary>Finds the hooked method from the hook's own signature: (orig, self, arguments) or (orig, arguments).</summary>
    internal static class Target
    {
        /// <summary>
        /// Each add and remove looks the method up again by name and by the hook's parameter types,
        /// whereas MMHOOK binds each event to one fixed method when it is generated.
        /// </summary>
        internal static MethodBase Of(Type type, string name, Delegate hook)
        {
            ParameterInfo[] parameters = hook.GetType().GetMethod("Invoke").GetParameters();
            int skip = parameters.Length > 1 && parameters[1].ParameterType == type ? 2 : 1;
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                parameters.Skip(skip).Select(p => p.ParameterType).ToArray(), null);
        }
        internal static void Add(Type type, string name, Delegate hook) => Detours.Add(Of(type, name, hook), hook);
        internal static void Remove(Type type, string name, Delegate hook) => Detours.Remove(Of(type, name, hook), hook);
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
        public static event hook_OnInteractionBegin OnInteractionBegin { add => Target.Add(typeof(R.PurchaseInteraction), "OnInteractionBegin", value); remove => Target.Remove(typeof(R.PurchaseInteraction), "OnInteractionBegin", value); }
        public static event hook_GetInteractability GetInteractability { add => Target.Add(typeof(R.PurchaseInteraction), "GetInteractability", value); remove => Target.Remove(typeof(R.PurchaseInteraction), "GetInteractability", value); }
        public static event hook_CanBeAffordedByInteractor CanBeAffordedByInteractor { add => Target.Add(typeof(R.PurchaseInteraction), "CanBeAffordedByInteractor", value); remove => Target.Remove(typeof(R.PurchaseInteraction), "CanBeAffordedByInteractor", value); }
        public static event hook_UpdateHologramContent UpdateHologramContent { add => Target.Add(typeof(R.PurchaseInteraction), "UpdateHologramContent", value); remove => Target.Remove(typeof(R.PurchaseInteraction), "UpdateHologramContent", value); }
    }

    public static class CostHologramContent
    {
        public delegate void orig_FixedUpdate(R.CostHologramContent self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, R.CostHologramContent self);
        public static event hook_FixedUpdate FixedUpdate { add => Target.Add(typeof(R.CostHologramContent), "FixedUpdate", value); remove => Target.Remove(typeof(R.CostHologramContent), "FixedUpdate", value); }
    }

    public static class PickupPickerController
    {
        public delegate List<R.PickupPickerController.Option> orig_GetGeneratedOptionsFromInteractor(R.PickupPickerController self, R.Interactor activator);
        public delegate List<R.PickupPickerController.Option> hook_GetGeneratedOptionsFromInteractor(orig_GetGeneratedOptionsFromInteractor orig, R.PickupPickerController self, R.Interactor activator);
        public static event hook_GetGeneratedOptionsFromInteractor GetGeneratedOptionsFromInteractor { add => Target.Add(typeof(R.PickupPickerController), "GetGeneratedOptionsFromInteractor", value); remove => Target.Remove(typeof(R.PickupPickerController), "GetGeneratedOptionsFromInteractor", value); }
    }

    public static class PickupCatalog
    {
        public delegate R.PickupIndex orig_FindScrapIndexForItemTier(R.ItemTier tier);
        public delegate R.PickupIndex hook_FindScrapIndexForItemTier(orig_FindScrapIndexForItemTier orig, R.ItemTier tier);
        public static event hook_FindScrapIndexForItemTier FindScrapIndexForItemTier { add => Target.Add(typeof(R.PickupCatalog), "FindScrapIndexForItemTier", value); remove => Target.Remove(typeof(R.PickupCatalog), "FindScrapIndexForItemTier", value); }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(R.HealthComponent self, R.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, R.HealthComponent self, R.DamageInfo damageInfo);
        public static event hook_TakeDamage TakeDamage { add => Target.Add(typeof(R.HealthComponent), "TakeDamage", value); remove => Target.Remove(typeof(R.HealthComponent), "TakeDamage", value); }
    }

    public static class GlobalEventManager
    {
        public delegate void orig_OnHitEnemy(R.GlobalEventManager self, R.DamageInfo damageInfo, UnityEngine.GameObject victim);
        public delegate void hook_OnHitEnemy(orig_OnHitEnemy orig, R.GlobalEventManager self, R.DamageInfo damageInfo, UnityEngine.GameObject victim);
        public static event hook_OnHitEnemy OnHitEnemy { add => Target.Add(typeof(R.GlobalEventManager), "OnHitEnemy", value); remove => Target.Remove(typeof(R.GlobalEventManager), "OnHitEnemy", value); }
    }

    public static class HoldoutZoneController
    {
        public delegate void orig_Awake(R.HoldoutZoneController self);
        public delegate void hook_Awake(orig_Awake orig, R.HoldoutZoneController self);
        public static event hook_Awake Awake { add => Target.Add(typeof(R.HoldoutZoneController), "Awake", value); remove => Target.Remove(typeof(R.HoldoutZoneController), "Awake", value); }
    }

    public static class Inventory
    {
        public delegate int orig_GetItemCount(R.Inventory self, R.ItemIndex itemIndex);
        public delegate int hook_GetItemCount(orig_GetItemCount orig, R.Inventory self, R.ItemIndex itemIndex);
        public static event hook_GetItemCount GetItemCountPermanent_ItemIndex { add => Target.Add(typeof(R.Inventory), "GetItemCountPermanent", value); remove => Target.Remove(typeof(R.Inventory), "GetItemCountPermanent", value); }
        public static event hook_GetItemCount GetItemCountEffective_ItemIndex { add => Target.Add(typeof(R.Inventory), "GetItemCountEffective", value); remove => Target.Remove(typeof(R.Inventory), "GetItemCountEffective", value); }
    }

    public static class Interactor
    {
        public delegate void orig_PerformInteraction(R.Interactor self, UnityEngine.GameObject interactableObject);
        public delegate void hook_PerformInteraction(orig_PerformInteraction orig, R.Interactor self, UnityEngine.GameObject interactableObject);
        public static event hook_PerformInteraction PerformInteraction { add => Target.Add(typeof(R.Interactor), "PerformInteraction", value); remove => Target.Remove(typeof(R.Interactor), "PerformInteraction", value); }
    }
}

namespace On.RoR2.Projectile
{
    using R = global::RoR2.Projectile;

    public static class ProjectileManager
    {
        public delegate void orig_FireProjectile_FireProjectileInfo(R.ProjectileManager self, R.FireProjectileInfo fireProjectileInfo);
        public delegate void hook_FireProjectile_FireProjectileInfo(orig_FireProjectile_FireProjectileInfo orig, R.ProjectileManager self, R.FireProjectileInfo fireProjectileInfo);
        public static event hook_FireProjectile_FireProjectileInfo FireProjectile_FireProjectileInfo { add => Target.Add(typeof(R.ProjectileManager), "FireProjectile", value); remove => Target.Remove(typeof(R.ProjectileManager), "FireProjectile", value); }
    }
}

namespace On.EntityStates.DeepVoidPortalBattery
{
    using R = global::EntityStates.DeepVoidPortalBattery;

    public static class Charged
    {
        public delegate void orig_OnEnter(R.Charged self);
        public delegate void hook_OnEnter(orig_OnEnter orig, R.Charged self);
        public static event hook_OnEnter OnEnter { add => Target.Add(typeof(R.Charged), "OnEnter", value); remove => Target.Remove(typeof(R.Charged), "OnEnter", value); }
    }
}
