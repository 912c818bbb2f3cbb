// Stand-in for the game (RoR2, RoR2.Projectile, RoR2.ContentManagement, EntityStates, HG): catalogs
// that hold what was registered, inventories that count, purchases that take their cost, bodies
// with health, buffs and stats, damage and death events, scrappers, projectiles, holdout zones and
// runs with stages. Methods that mods hook begin with one Detours.Enter call.
using MonoMod.RuntimeDetour;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;

namespace HG
{
    /// <summary>
    /// Stands in for the game's content load, catalogs and gameplay objects so that mod code can
    /// run against it. CreateGameContent must run before LoadContent, because LoadContent joins the
    /// base items it fills with the mods' additions, and a catalog entry's array position becomes
    /// its index. Pickup indices reuse item indices one to one, so every pickup lookup depends on
    /// the item catalog already being set. Each hookable method first calls Detours.Enter and, when
    /// that returns true, skips its own body, taking any return value from Detours.Result. The
    /// internal Reset methods clear static events and instances between uses.
    /// </summary>
    public static class ArrayUtils { }
}

namespace EntityStates
{
    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public virtual void OnEnter() { }
    }
}

namespace EntityStates.DeepVoidPortalBattery
{
    /// <summary>The battery has finished charging and delivers.</summary>
    public class Charged : EntityState
    {
        public override void OnEnter()
        {
            if (MonoMod.RuntimeDetour.Detours.Enter(System.Reflection.MethodBase.GetCurrentMethod(), this)) return;
        }
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>The game's content load: each step runs to its end, nested enumerators and load handles included.</summary>
    public static class ContentManager
    {
        public static readonly List<Func<IEnumerator>> loadSteps = new List<Func<IEnumerator>>();
        public static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }
    }
}

namespace RoR2
{
    /// <summary>The game's own content and its load: base items, assets, then what mods added.</summary>
    public static class RoR2Application
    {
        public static Action onLoad;
        public static readonly List<ItemDef> baseItems = new List<ItemDef>();

        public static void CreateGameContent()
        {
            baseItems.Clear();
            Item("Syringe", ItemTier.Tier1); Item("Hoof", ItemTier.Tier1); Item("Feather", ItemTier.Tier2); Item("Behemoth", ItemTier.Tier3);
            Item("Knurl", ItemTier.Boss); Item("Pearl", ItemTier.Boss); Item("BeetleGland", ItemTier.Boss);
            Item("BleedOnHitVoid", ItemTier.VoidTier1); Item("TreasureCacheVoid", ItemTier.VoidTier1); Item("MissileVoid", ItemTier.VoidTier2);
            Item("ElementalRingVoid", ItemTier.VoidTier2); Item("ExtraLifeVoid", ItemTier.VoidTier3); Item("VoidMegaCrabItem", ItemTier.VoidBoss);
            Item("ScrapWhite", ItemTier.Tier1, ItemTag.Scrap); Item("ScrapGreen", ItemTier.Tier2, ItemTag.Scrap);
            Item("ScrapRed", ItemTier.Tier3, ItemTag.Scrap); Item("ScrapYellow", ItemTier.Boss, ItemTag.Scrap, ItemTag.PriorityScrap);
            foreach (string colour in new[] { "White", "Green", "Red" })
            {
                ItemDef scrap = Item("Scrap" + colour + "Suppressed", colour == "White" ? ItemTier.Tier1 : colour == "Green" ? ItemTier.Tier2 : ItemTier.Tier3, ItemTag.Scrap);
                UnityEngine.AddressableAssets.Addressables.assets["RoR2/DLC1/ScrapVoid/" + scrap.name + ".asset"] = scrap;
            }
            GameObject battery = GameObject.CreatePrefab("DeepVoidPortalBattery");
            battery.AddComponent<NetworkIdentity>();
            PurchaseInteraction purchase = battery.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = "DEEPVOIDBATTERY_NAME";
            purchase.contextToken = "DEEPVOIDBATTERY_CONTEXT";
            battery.AddComponent<EntityStateMachine>();
            battery.AddComponent<HologramProjector>();
            GameObject beam = GameObject.CreatePrefab("SignalBeam");
            beam.transform.SetParent(battery.transform);
            UnityEngine.AddressableAssets.Addressables.assets["RoR2/DLC1/DeepVoidPortalBattery/DeepVoidPortalBattery.prefab"] = battery;
        }

        private static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tier = tier;
            def.tags = tags;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.pickupToken = "ITEM_" + name.ToUpperInvariant() + "_PICKUP";
            def.descriptionToken = "ITEM_" + name.ToUpperInvariant() + "_DESC";
            baseItems.Add(def);
            return def;
        }

        /// <summary>Runs the load steps, then builds the catalogs from the game's and the mods' content.</summary>
        public static void LoadContent()
        {
            foreach (Func<IEnumerator> step in RoR2.ContentManagement.ContentManager.loadSteps) RoR2.ContentManagement.ContentManager.Run(step());
            ItemCatalog.SetItemDefs(baseItems.Concat(R2API.ContentAddition.itemDefs));
            BuffCatalog.SetBuffDefs(new[] { RoR2Content.Buffs.Slow50, RoR2Content.Buffs.Slow80 }.Concat(R2API.ContentAddition.buffDefs));
            onLoad?.Invoke();
        }
    }

    public enum ItemIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss }
    public enum ItemTag { Any, Damage, Utility, Scrap, PriorityScrap, WorldUnique, HAND_Blacklist }
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Void }
    public enum Interactability { Disabled, ConditionsNotMet, Available }
    public enum CostTypeIndex { None, Money, WhiteItem, GreenItem, RedItem, BossItem }
    public enum DamageColorIndex { Default, Item }

    public class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool canRemove = true, isConsumed, hidden;
        public ItemTag[] tags = new ItemTag[0];
        public ItemIndex itemIndex = ItemIndex.None;
        public string nameToken, pickupToken, descriptionToken;
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static int itemCount => defs.Length;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, defs.Length).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static ItemIndex FindItemIndex(string name)
        {
            for (int i = 0; i < defs.Length; i++) if (defs[i].name == name) return (ItemIndex)i;
            return ItemIndex.None;
        }
        public static void SetItemDefs(IEnumerable<ItemDef> items)
        {
            defs = items.ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].itemIndex = (ItemIndex)i;
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object other) => other is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "none";
    }

    public sealed class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string internalName;
    }

    /// <summary>One pickup per item, in item order.</summary>
    public static class PickupCatalog
    {
        public static PickupDef GetPickupDef(PickupIndex pickup)
        {
            ItemDef item = ItemCatalog.GetItemDef((ItemIndex)pickup.value);
            return item == null ? null : new PickupDef { pickupIndex = pickup, itemIndex = item.itemIndex, internalName = "ItemIndex." + item.name };
        }
        public static PickupIndex FindPickupIndex(ItemIndex item) => ItemCatalog.GetItemDef(item) == null ? PickupIndex.none : new PickupIndex((int)item);
        public static PickupIndex FindScrapIndexForItemTier(ItemTier tier)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), null, tier)) return (PickupIndex)Detours.Result;
            string scrap = tier == ItemTier.Tier1 ? "ScrapWhite" : tier == ItemTier.Tier2 ? "ScrapGreen" : tier == ItemTier.Tier3 ? "ScrapRed" : tier == ItemTier.Boss ? "ScrapYellow" : null;
            return scrap == null ? PickupIndex.none : FindPickupIndex(ItemCatalog.FindItemIndex(scrap));
        }
    }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem, isRental;
        public UniquePickup(PickupIndex pickup) { pickupIndex = pickup; isTempItem = false; isRental = false; }
    }

    public static class Language
    {
        public static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out string text) ? text : token;
    }

    public static class Chat
    {
        public static readonly List<string> log = new List<string>();
        public static event Action<string> onChatChanged;
        public static void AddMessage(string message) { log.Add(message); onChatChanged?.Invoke(message); }
    }

    public static class NetworkModCompatibilityHelper
    {
        public static IEnumerable<string> networkModList = new string[0];
    }

    public sealed class Xoroshiro128Plus
    {
        private readonly System.Random random;
        /// <summary>
        /// The real game's Xoroshiro128Plus is its own xoroshiro128+ generator, while this stub
        /// wraps System.Random seeded with the seed truncated to int, so the same seed gives
        /// different sequences than the game.
        /// </summary>
        public Xoroshiro128Plus(ulong seed) { random = new System.Random((int)seed); }
        public T NextElementUniform<T>(IList<T> list) => list[random.Next(list.Count)];
    }

    public static class Util
    {
        /// <summary>The game's shared roll source; a host may seed it.</summary>
        public static System.Random rng = new System.Random();
        /// <summary>
        /// The master argument is ignored here, whereas the game's CheckRoll applies the master's
        /// luck to the roll, so luck items have no effect in this stub.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance >= 100f || percentChance > 0f && rng.NextDouble() * 100 < percentChance;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => new LayerMask { value = 1 << intVal };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.EntityState state;
        public void SetState(EntityStates.EntityState next) { next.outer = this; state = next; next.OnEnter(); }
    }

    public class NetworkUser : NetworkBehaviour
    {
        public NetworkUserId id;
        public NetworkConnection connectionToClient;
        public CharacterMaster master;
    }

    public struct NetworkUserId
    {
        public ulong value;
        public string strValue;
        public byte subId;
    }

    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public PlayerCharacterMasterController cachedMasterController => cachedMaster ? cachedMaster.playerCharacterMasterController : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public Inventory inventory;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public TeamIndex teamIndex = TeamIndex.Monster;
        internal CharacterBody body;
        public CharacterBody GetBody() => body;
        private void Awake() { inventory = GetComponent<Inventory>(); playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>(); }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        private void Awake() => instances.Add(this);
        private void OnDestroy() => instances.Remove(this);
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>();
        private readonly Dictionary<ItemIndex, float> temporary = new Dictionary<ItemIndex, float>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public readonly HashSet<ItemIndex> disabledItems = new HashSet<ItemIndex>();
        public bool inventoryDisabled;
        public event Action onInventoryChanged;

        public int GetItemCountPermanent(ItemIndex index)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, index)) return (int)Detours.Result;
            return OwnStack(index);
        }
        /// <summary>The item's own permanent stack, which no mod's hook raises.</summary>
        internal int OwnStack(ItemIndex index) => permanent.TryGetValue(index, out int count) ? count : 0;
        public int GetItemCountPermanent(ItemDef item) => item ? GetItemCountPermanent(item.itemIndex) : 0;
        /// <summary>Permanent and temporary copies together, while the item is not disabled.</summary>
        public int GetItemCountEffective(ItemIndex index)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, index)) return (int)Detours.Result;
            if (IsItemDisabled(index)) return 0;
            return (permanent.TryGetValue(index, out int count) ? count : 0) + (int)Math.Ceiling(GetTempItemDecayValue(index));
        }
        public int GetItemCountEffective(ItemDef item) => item ? GetItemCountEffective(item.itemIndex) : 0;
        public bool IsItemDisabled(ItemIndex index) => disabledItems.Contains(index);
        public void GiveItemPermanent(ItemIndex index, int count)
        {
            if (index == ItemIndex.None || count <= 0) return;
            permanent[index] = (permanent.TryGetValue(index, out int had) ? had : 0) + count;
            Changed(index);
        }
        public void GiveItemPermanent(ItemDef item, int count) => GiveItemPermanent(item.itemIndex, count);
        public void GiveItem(ItemIndex index, int count = 1) => GiveItemPermanent(index, count);
        public void RemoveItemPermanent(ItemIndex index, int count)
        {
            if (!permanent.TryGetValue(index, out int had) || count <= 0) return;
            permanent[index] = Math.Max(0, had - count);
            Changed(index);
        }
        public void RemoveItemPermanent(ItemDef item, int count) => RemoveItemPermanent(item.itemIndex, count);
        public float GetTempItemDecayValue(ItemIndex index) => temporary.TryGetValue(index, out float value) ? value : 0f;
        public void GiveItemTemp(ItemIndex index, float amount)
        {
            if (index == ItemIndex.None || amount <= 0) return;
            temporary[index] = GetTempItemDecayValue(index) + amount;
            Changed(index);
        }
        public void RemoveItemTemp(ItemIndex index, float amount)
        {
            temporary[index] = Math.Max(0f, GetTempItemDecayValue(index) - amount);
            Changed(index);
        }
        private void Changed(ItemIndex index)
        {
            if (!itemAcquisitionOrder.Contains(index)) itemAcquisitionOrder.Add(index);
            onInventoryChanged?.Invoke();
        }
    }

    public class BuffDef : ScriptableObject
    {
        public bool canStack, isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        private static BuffDef[] defs = new BuffDef[0];
        public static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
        public static void SetBuffDefs(IEnumerable<BuffDef> buffs)
        {
            defs = buffs.ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Slow50 = Make("bdSlow50"), Slow80 = Make("bdSlow80");
            private static BuffDef Make(string name) { BuffDef def = ScriptableObject.CreateInstance<BuffDef>(); def.name = name; return def; }
        }
    }

    public class TeamComponent : MonoBehaviour { public TeamIndex teamIndex; }

    public class CharacterMotor : MonoBehaviour
    {
        public bool isGrounded = true;
        /// <summary>Lands or leaves the ground.</summary>
        public void SetGrounded(bool grounded) => isGrounded = grounded;
    }

    public class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex buff, float until)> timedBuffs = new List<(BuffIndex, float)>();
        public CharacterMaster master;
        public float baseDamage = 12f, damage = 12f;
        public bool isBoss, isElite;
        private bool statsDirty = true;

        public Inventory inventory => master ? master.inventory : null;
        public bool isPlayerControlled => master && master.playerCharacterMasterController;
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up;

        private void Awake() => instances.Add(this);
        private void Start()
        {
            if (master) { master.body = this; master.inventory.onInventoryChanged += () => statsDirty = true; }
            onBodyStartGlobal?.Invoke(this);
        }
        private void OnDestroy() => instances.Remove(this);
        internal static void Reset() => onBodyStartGlobal = null;

        public int GetBuffCount(BuffIndex buff) => buffs.TryGetValue(buff, out int count) ? count : 0;
        public int GetBuffCount(BuffDef buff) => buff ? GetBuffCount(buff.buffIndex) : 0;
        public bool HasBuff(BuffIndex buff) => GetBuffCount(buff) > 0;
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public void SetBuffCount(BuffIndex buff, int count)
        {
            BuffDef def = BuffCatalog.GetBuffDef(buff);
            if (def == null) return;
            buffs[buff] = def.canStack ? Math.Max(0, count) : Math.Min(1, Math.Max(0, count));
            statsDirty = true;
        }
        public void AddBuff(BuffDef buff) => SetBuffCount(buff.buffIndex, GetBuffCount(buff) + 1);
        public void AddTimedBuff(BuffDef buff, float duration)
        {
            AddBuff(buff);
            float until = Time.fixedTime + duration;
            if (!buff.canStack) { until = Math.Max(until, Time.fixedTime + GetBuffTimeLeft(buff)); timedBuffs.RemoveAll(t => t.buff == buff.buffIndex); }
            timedBuffs.Add((buff.buffIndex, until));
        }
        /// <summary>Seconds left on the longest timed copy of a buff.</summary>
        public float GetBuffTimeLeft(BuffDef buff) => timedBuffs.Where(t => t.buff == buff.buffIndex).Select(t => t.until - Time.fixedTime).DefaultIfEmpty(0f).Max();

        private void FixedUpdate()
        {
            foreach (var timed in timedBuffs.ToArray())
                if (timed.until <= Time.fixedTime) { timedBuffs.Remove(timed); SetBuffCount(timed.buff, GetBuffCount(timed.buff) - 1); }
            if (statsDirty) RecalculateStats();
        }

        public void RecalculateStats()
        {
            statsDirty = false;
            var args = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Raise(this, args);
            // The game's RecalculateStats derives health, speed, armor, attack speed, crit and
            // more from items, buffs and level, but this stub only sets damage from baseDamage and
            // the hooks' damageMultAdd.
            damage = baseDamage * (1f + args.damageMultAdd);
        }
    }

    public class DamageInfo
    {
        public GameObject attacker;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody attackerBody, victimBody;
        public DamageReport(DamageInfo info, HealthComponent victim)
        {
            damageInfo = info;
            attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim.body;
        }
        public bool victimIsElite => victimBody && victimBody.isElite;
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health = 100f, fullHealth = 100f;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0;
        public float combinedHealthFraction => health / fullHealth;

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, damageInfo)) return;
            if (!alive || damageInfo.rejected) return;
            // Damage is subtracted raw, while the game's TakeDamage applies armor, barrier, shield
            // and other modifiers first.
            health -= damageInfo.damage;
            GlobalEventManager.RaiseDamage(new DamageReport(damageInfo, this));
            if (!alive) GlobalEventManager.RaiseDeath(new DamageReport(damageInfo, this));
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathGlobal, onServerDamageDealt;
        private void Awake() => instance = this;
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            // Left empty in this stub, while the game's OnHitEnemy applies the attacker's on-hit
            // item effects.
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, damageInfo, victim)) return;
        }
        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
        internal static void RaiseDamage(DamageReport report) => onServerDamageDealt?.Invoke(report);
        internal static void Reset() => onCharacterDeathGlobal = onServerDamageDealt = null;
    }

    public class Interactor : MonoBehaviour
    {
        public void AttemptInteraction(GameObject interactableObject) => PerformInteraction(interactableObject);
        public void PerformInteraction(GameObject interactableObject)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, interactableObject)) return;
            IInteractable interactable = interactableObject ? interactableObject.GetComponent<IInteractable>() : null;
            if (interactable != null && interactable.GetInteractability(this) == Interactability.Available) interactable.OnInteractionBegin(this);
        }
    }

    public interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public sealed class CostTypeDef
    {
        public ItemTier itemTier;
        public CostTypeIndex index;

        public sealed class PayCostResults { public readonly List<ItemIndex> itemsTaken = new List<ItemIndex>(); }
        public sealed class PayCostContext
        {
            public CostTypeDef costTypeDef;
            public int cost;
            public Interactor activator;
            public GameObject purchasedObject;
            public Xoroshiro128Plus rng;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public Inventory activatorInventory;
            public PurchaseInteraction purchaseInteraction;
            public PayCostResults results;
        }

        private bool TakesItems => index >= CostTypeIndex.WhiteItem;

        public bool IsAffordable(int cost, Interactor activator)
        {
            // Money and None costs are always affordable here, while the game checks that the
            // activator's master has enough money for a Money cost.
            if (!TakesItems) return true;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body && body.inventory && Owned(body.inventory, ItemIndex.None).Sum(i => body.inventory.OwnStack(i)) >= cost;
        }

        private IEnumerable<ItemIndex> Owned(Inventory inventory, ItemIndex avoided) => ItemCatalog.allItems.Where(i =>
        {
            ItemDef def = ItemCatalog.GetItemDef(i);
            return def.tier == itemTier && def.canRemove && i != avoided && inventory.OwnStack(i) > 0;
        });

        /// <summary>The older call: its context holds only these five values.</summary>
        public PayCostResults PayCost(int cost, Interactor activator, GameObject purchasedObject, Xoroshiro128Plus rng, ItemIndex avoidedItemIndex)
        {
            var results = new PayCostResults();
            PayCost(new PayCostContext { costTypeDef = this, cost = cost, activator = activator, purchasedObject = purchasedObject, rng = rng, avoidedItemIndex = avoidedItemIndex, results = results }, results);
            return results;
        }

        /// <summary>Takes the cost in items of the tier, at random, from the context's inventory.</summary>
        public void PayCost(PayCostContext context, PayCostResults results)
        {
            Inventory inventory = context.activatorInventory;
            // Money costs are not deducted in this stub, unlike the game, which takes the money
            // from the activator's master.
            if (!TakesItems || !inventory) return;
            for (int paid = 0; paid < context.cost; paid++)
            {
                List<ItemIndex> owned = Owned(inventory, context.avoidedItemIndex).ToList();
                if (owned.Count == 0) owned = Owned(inventory, ItemIndex.None).ToList();
                if (owned.Count == 0) return;
                ItemIndex taken = context.rng != null ? context.rng.NextElementUniform(owned) : owned[0];
                inventory.RemoveItemPermanent(taken, 1);
                results.itemsTaken.Add(taken);
            }
        }

        public string BuildCostString(int cost) => index == CostTypeIndex.Money ? "$" + cost : index == CostTypeIndex.None ? "" : cost + " Item(s)";
        public Color ColorFor() => index == CostTypeIndex.BossItem ? Color.yellow : new Color(0.9f, 0.9f, 0.9f);
    }

    public static class CostTypeCatalog
    {
        private static readonly Dictionary<CostTypeIndex, CostTypeDef> defs = new Dictionary<CostTypeIndex, CostTypeDef>
        {
            [CostTypeIndex.None] = new CostTypeDef { index = CostTypeIndex.None },
            [CostTypeIndex.Money] = new CostTypeDef { index = CostTypeIndex.Money },
            [CostTypeIndex.WhiteItem] = new CostTypeDef { index = CostTypeIndex.WhiteItem, itemTier = ItemTier.Tier1 },
            [CostTypeIndex.GreenItem] = new CostTypeDef { index = CostTypeIndex.GreenItem, itemTier = ItemTier.Tier2 },
            [CostTypeIndex.RedItem] = new CostTypeDef { index = CostTypeIndex.RedItem, itemTier = ItemTier.Tier3 },
            [CostTypeIndex.BossItem] = new CostTypeDef { index = CostTypeIndex.BossItem, itemTier = ItemTier.Boss },
        };
        public static CostTypeDef GetCostTypeDef(CostTypeIndex index) => defs[index];
    }

    public class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        public string displayNameToken = "", contextToken = "";
        public int cost;
        public CostTypeIndex costType;
        public bool available = true;
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(7);
        public event Action<Interactor> onPurchase;

        public string NetworkdisplayNameToken { get => displayNameToken; set { displayNameToken = value; SetDirtyBit(1u); } }
        public string NetworkcontextToken { get => contextToken; set { contextToken = value; SetDirtyBit(2u); } }
        public CostTypeIndex NetworkcostType { get => costType; set { costType = value; SetDirtyBit(4u); } }
        public bool Networkavailable { get => available; set { available = value; SetDirtyBit(8u); } }
        public int Networkcost { get => cost; set { cost = value; SetDirtyBit(16u); } }

        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, activator)) return (bool)Detours.Result;
            return CostTypeCatalog.GetCostTypeDef(costType).IsAffordable(cost, activator);
        }

        public Interactability GetInteractability(Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, activator)) return (Interactability)Detours.Result;
            if (!available) return Interactability.Disabled;
            return CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, activator)) return;
            if (!CanBeAffordedByInteractor(activator)) return;
            CharacterBody body = activator.GetComponent<CharacterBody>();
            var results = new CostTypeDef.PayCostResults();
            CostTypeCatalog.GetCostTypeDef(costType).PayCost(new CostTypeDef.PayCostContext
            {
                costTypeDef = CostTypeCatalog.GetCostTypeDef(costType), cost = cost, activator = activator, purchasedObject = gameObject, rng = rng,
                activatorBody = body, activatorMaster = body ? body.master : null, activatorInventory = body ? body.inventory : null, purchaseInteraction = this, results = results
            }, results);
            onPurchase?.Invoke(activator);
        }

        /// <summary>Fills a cost hologram with this purchase's cost.</summary>
        public void UpdateHologramContent(GameObject hologramContentObject, Transform viewerBody)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, hologramContentObject, viewerBody)) return;
            CostHologramContent content = hologramContentObject.GetComponent<CostHologramContent>();
            if (!content) return;
            content.displayValue = cost;
            content.costType = costType;
        }
    }

    /// <summary>Shows its object's purchase cost on a hologram above it.</summary>
    public class HologramProjector : MonoBehaviour
    {
        public GameObject content;
        private void Start()
        {
            content = new GameObject("CostHologramContent");
            content.transform.SetParent(transform);
            content.transform.position = transform.position + Vector3.up;
            CostHologramContent cost = content.AddComponent<CostHologramContent>();
            cost.targetTextMesh = content.AddComponent<TextMeshPro>();
        }
        private void Update()
        {
            PurchaseInteraction purchase = GetComponent<PurchaseInteraction>();
            if (purchase && content) purchase.UpdateHologramContent(content, null);
        }
    }

    public class CostHologramContent : MonoBehaviour
    {
        public int displayValue;
        public CostTypeIndex costType;
        public TMP_Text targetTextMesh;
        private void FixedUpdate()
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this)) return;
            if (!targetTextMesh) return;
            CostTypeDef def = CostTypeCatalog.GetCostTypeDef(costType);
            targetTextMesh.text = def.BuildCostString(displayValue);
            targetTextMesh.color = def.ColorFor();
        }
    }

    public class ScrapperController : NetworkBehaviour
    {
        /// <summary>Takes one of the item and gives the scrap of its tier.</summary>
        public void BeginScrapping(Interactor activator, UniquePickup pickup)
        {
            Inventory inventory = activator.GetComponent<CharacterBody>().inventory;
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            ItemDef item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex);
            if (item == null || inventory.GetItemCountPermanent(item.itemIndex) < 1) return;
            PickupDef scrap = PickupCatalog.GetPickupDef(PickupCatalog.FindScrapIndexForItemTier(item.tier));
            if (scrap == null) return;
            inventory.RemoveItemPermanent(item.itemIndex, 1);
            inventory.GiveItemPermanent(scrap.itemIndex, 1);
        }
    }

    public class PickupPickerController : NetworkBehaviour, IInteractable
    {
        public struct Option { public bool available; public UniquePickup pickup; }
        public Option[] options = new Option[0];
        private Interactor chooser;

        public Interactability GetInteractability(Interactor activator) => Interactability.Available;
        public void OnInteractionBegin(Interactor activator)
        {
            chooser = activator;
            options = GetGeneratedOptionsFromInteractor(activator).ToArray();
        }

        /// <summary>The scrapper's menu: each owned, removable item of the four scrappable tiers that is not scrap.</summary>
        public List<Option> GetGeneratedOptionsFromInteractor(Interactor activator)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, activator)) return (List<Option>)Detours.Result;
            var list = new List<Option>();
            Inventory inventory = activator ? activator.GetComponent<CharacterBody>()?.inventory : null;
            if (!inventory) return list;
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def.tier <= ItemTier.Tier3 || def.tier == ItemTier.Boss)
                    if (def.canRemove && !def.ContainsTag(ItemTag.Scrap) && inventory.GetItemCountPermanent(index) > 0)
                        list.Add(new Option { available = true, pickup = new UniquePickup(PickupCatalog.FindPickupIndex(index)) });
            }
            return list;
        }

        public void SubmitChoice(int index)
        {
            ScrapperController scrapper = GetComponent<ScrapperController>();
            if (scrapper && chooser && index >= 0 && index < options.Length && options[index].available) scrapper.BeginScrapping(chooser, options[index].pickup);
        }
    }

    public class GenericPickupController : MonoBehaviour { public UniquePickup pickup; }

    public static class PickupDropletController
    {
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            droplet.AddComponent<GenericPickupController>().pickup = pickup;
        }
    }

    public class PickupDropTable : ScriptableObject
    {
        public List<PickupIndex> candidates = new List<PickupIndex>();
        public PickupIndex[] GenerateUniqueDropsPreReplacement(int maxDrops, Xoroshiro128Plus rng)
        {
            var pool = new List<PickupIndex>(candidates);
            var drops = new List<PickupIndex>();
            while (drops.Count < maxDrops && pool.Count > 0) { PickupIndex pick = rng.NextElementUniform(pool); pool.Remove(pick); drops.Add(pick); }
            return drops.ToArray();
        }
    }

    public class HoldoutZoneController : MonoBehaviour
    {
        public delegate void CalcChargeRateDelegate(ref float rate);
        public event CalcChargeRateDelegate calcChargeRate;
        public float baseChargeDuration = 90f, baseRadius = 60f, charge;

        private void Awake()
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this)) return;
        }
        public bool IsBodyInChargingRadius(CharacterBody body) => (body.transform.position - transform.position).sqrMagnitude <= baseRadius * baseRadius;
        private void Update()
        {
            // The zone charges at this rate whether or not anyone stands in its radius, while the
            // game only advances the charge when players are inside.
            float rate = 1f / baseChargeDuration;
            calcChargeRate?.Invoke(ref rate);
            charge = Math.Min(1f, charge + rate * Time.deltaTime);
        }
    }

    /// <summary>One per scene; each stage start is announced.</summary>
    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        private void Start() => onStageStartGlobal?.Invoke(this);
        internal static void Reset() => onStageStartGlobal = null;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public int stageClearCount;
        public Xoroshiro128Plus treasureRng = new Xoroshiro128Plus(1);
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableBossDropList = new List<PickupIndex>(),
            availableVoidTier1DropList = new List<PickupIndex>(), availableVoidTier2DropList = new List<PickupIndex>(),
            availableVoidTier3DropList = new List<PickupIndex>(), availableVoidBossDropList = new List<PickupIndex>();

        private void Start()
        {
            instance = this;
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(index);
                if (def.hidden || def.ContainsTag(ItemTag.Scrap)) continue;
                // Only Tier1, Boss and the void tiers get drop lists here, whereas the game's Run
                // also builds lists for Tier2, Tier3, Lunar and equipment, so items of those tiers
                // are left out.
                List<PickupIndex> list = def.tier == ItemTier.Tier1 ? availableTier1DropList : def.tier == ItemTier.Boss ? availableBossDropList
                    : def.tier == ItemTier.VoidTier1 ? availableVoidTier1DropList : def.tier == ItemTier.VoidTier2 ? availableVoidTier2DropList
                    : def.tier == ItemTier.VoidTier3 ? availableVoidTier3DropList : def.tier == ItemTier.VoidBoss ? availableVoidBossDropList : null;
                list?.Add(PickupCatalog.FindPickupIndex(index));
            }
            onRunStartGlobal?.Invoke(this);
        }
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
        internal static void Reset() { instance = null; onRunStartGlobal = onRunDestroyGlobal = null; }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner;
        public Vector3 position;
        public Quaternion rotation;
        public float damage;
        public bool crit;
    }

    public class ProjectileController : MonoBehaviour { public GameObject owner; public GameObject prefab; }
    public class ProjectileDamage : MonoBehaviour { public float damage; }
    public class ProjectileImpactExplosion : MonoBehaviour { public float blastRadius = 5f; }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;
        private void Awake() => instance = this;
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, fireProjectileInfo)) return;
            GameObject projectile = UnityEngine.Object.Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>() ?? projectile.AddComponent<ProjectileController>();
            controller.owner = fireProjectileInfo.owner;
            controller.prefab = fireProjectileInfo.projectilePrefab;
            (projectile.GetComponent<ProjectileDamage>() ?? projectile.AddComponent<ProjectileDamage>()).damage = fireProjectileInfo.damage;
        }
    }
}
