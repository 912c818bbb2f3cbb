// Stand-in for the vanillaVoid 1.7.2 mod: its plugin with the Items list, the item definitions, and
// the item behaviours the quality plugin hooks: the blade's execution burst, the fin's kick, the
// shell's Cornucopia delivery, the quill's air dashes, the lens's orrery stacks, the exhaust's
// rockets, and the consumer items that break at low health and come back at the next stage.
using BepInEx;
using BepInEx.Configuration;
using EntityStates.DeepVoidPortalBattery;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using RoR2.Projectile;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using vanillaVoid.Items;

namespace vanillaVoid
{
    [BepInPlugin("com.Zenithrium.vanillaVoid", "vanillaVoid", "1.7.2")]
    public class vanillaVoidPlugin : BaseUnityPlugin
    {
        public List<ItemBase> Items = new List<ItemBase>();

        private void Awake()
        {
            Items.AddRange(new ItemBase[]
            {
                new AbyssalAdze(), new ClockworkMechanism(), new EnhancementVials(), new ExtraterrestrialExhaust(), new CryoCanister(),
                new VoidShell(), new CorrosiveCore(), new CrystalLotus(), new ExeBlade(), new DashQuill(), new VoidFin(), new LensOrrery(),
                new ConsumedClockworkMechanism(), new EmptyVials(), new ShatteredVials()
            });
            foreach (ItemBase item in Items) item.Init(Config);
        }

        internal static ItemBase Find<T>() where T : ItemBase => ((vanillaVoidPlugin)BepInEx.Bootstrap.Chainloader.PluginInfos["com.Zenithrium.vanillaVoid"].Instance).Items.OfType<T>().First();
    }
}

namespace vanillaVoid.Misc
{
    /// <summary>On the fin's holder: the server side of a kick, by a grounded or an airborne kick.</summary>
    public class ClutchNetBehavior : MonoBehaviour
    {
        public void ServerClutchEffects(CharacterBody target, bool airborne)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, target, airborne)) return;
            CharacterBody owner = GetComponent<CharacterBody>();
            if (!NetworkServer.active || !owner || !target || !target.healthComponent) return;
            if (airborne)
            {
                target.healthComponent.TakeDamage(new DamageInfo { attacker = gameObject, damage = owner.damage * 3f, procCoefficient = 1f, position = target.corePosition });
            }
            else
            {
                target.healthComponent.TakeDamage(new DamageInfo { attacker = gameObject, damage = owner.damage * 1.5f, procCoefficient = 1f, position = target.corePosition });
            }
        }
    }
}

namespace vanillaVoid.Items
{
    public abstract class ItemBase
    {
        public ItemDef ItemDef;
        public abstract string ItemName { get; }
        protected virtual ItemTier Tier => ItemTier.VoidTier2;

        public virtual void Init(ConfigFile config)
        {
            CreateItem();
            Hooks();
        }

        protected void CreateItem()
        {
            ItemDef = ScriptableObject.CreateInstance<ItemDef>();
            ItemDef.name = GetType().Name;
            ItemDef.tier = Tier;
            ItemDef.isConsumed = Tier == ItemTier.NoTier;
            ItemDef.canRemove = !ItemDef.isConsumed;
            string token = "VV_ITEM_" + GetType().Name.ToUpperInvariant();
            ItemDef.nameToken = token + "_NAME";
            ItemDef.pickupToken = token + "_PICKUP";
            ItemDef.descriptionToken = token + "_DESC";
            LanguageAPI.Add(ItemDef.nameToken, ItemName);
            ContentAddition.AddItemDef(ItemDef);
        }

        public virtual void Hooks() { }

        public int GetCount(CharacterBody body) => body && body.inventory ? body.inventory.GetItemCountEffective(ItemDef) : 0;
    }

    /// <summary>
    /// Abyssal Adze, Cryo Canister, Corrosive Core and Crystal Lotus get no hooks in this stub, so
    /// holding them changes nothing here, unlike the mod, where each item has its own effect.
    /// </summary>
    public class AbyssalAdze : ItemBase { public override string ItemName => "Abyssal Adze"; protected override ItemTier Tier => ItemTier.VoidTier1; }
    public class CryoCanister : ItemBase { public override string ItemName => "Cryo Canister"; protected override ItemTier Tier => ItemTier.VoidTier1; }
    public class CorrosiveCore : ItemBase { public override string ItemName => "Corrosive Core"; }
    public class CrystalLotus : ItemBase { public override string ItemName => "Crystal Lotus"; }
    /// <summary>Gives a player's body the fin's kick (ClutchNetBehavior).</summary>
    public class VoidFin : ItemBase
    {
        public override string ItemName => "Void Fin";
        public override void Hooks() => CharacterBody.onBodyStartGlobal += body =>
        {
            if (body.isPlayerControlled && !body.GetComponent<Misc.ClutchNetBehavior>()) body.gameObject.AddComponent<Misc.ClutchNetBehavior>();
        };
    }
    public class ConsumedClockworkMechanism : ItemBase { public override string ItemName => "Clockwork Mechanism (Broken)"; protected override ItemTier Tier => ItemTier.NoTier; }

    /// <summary>Breaks into its consumed form when the holder falls below a quarter health; mended at the next stage.</summary>
    public class ClockworkMechanism : ItemBase
    {
        public override string ItemName => "Clockwork Mechanism";
        protected override ItemTier Tier => ItemTier.VoidTier1;
        public override void Hooks()
        {
            GlobalEventManager.onServerDamageDealt += OnDamageDealt;
            Stage.onStageStartGlobal += OnStageStart;
        }
        private void OnDamageDealt(DamageReport report)
        {
            if (report.victimBody && report.victimBody.healthComponent.combinedHealthFraction < 0.25f) BreakMechanisms(report.victimBody.inventory);
        }
        private void OnStageStart(Stage stage)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) RepairMechanisms(player.master.inventory);
        }
        private void BreakMechanisms(Inventory inventory)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, inventory)) return;
            ItemDef consumed = vanillaVoidPlugin.Find<ConsumedClockworkMechanism>().ItemDef;
            int count = inventory.GetItemCountPermanent(ItemDef);
            if (count > 0)
            {
                inventory.RemoveItemPermanent(ItemDef, count);
                inventory.GiveItemPermanent(consumed, count);
            }
            float temporary = inventory.GetTempItemDecayValue(ItemDef.itemIndex);
            if (temporary > 0f)
            {
                inventory.RemoveItemTemp(ItemDef.itemIndex, temporary);
                inventory.GiveItemTemp(consumed.itemIndex, temporary);
            }
        }
        private void RepairMechanisms(Inventory inventory)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, inventory)) return;
            ItemDef consumed = vanillaVoidPlugin.Find<ConsumedClockworkMechanism>().ItemDef;
            int count = inventory.GetItemCountPermanent(consumed);
            if (count > 0)
            {
                inventory.RemoveItemPermanent(consumed.itemIndex, count);
                inventory.GiveItem(ItemDef.itemIndex, count);
            }
            float temporary = inventory.GetTempItemDecayValue(consumed.itemIndex);
            if (temporary > 0f)
            {
                inventory.RemoveItemTemp(consumed.itemIndex, temporary);
                inventory.GiveItemTemp(ItemDef.itemIndex, temporary);
            }
        }
    }

    /// <summary>At low health the vials heal the holder and empty: kept vials into Empty Vials, temporary ones into Shattered Vials.</summary>
    public class EnhancementVials : ItemBase
    {
        public override string ItemName => "Enhancement Vials";
        protected override ItemTier Tier => ItemTier.VoidTier1;
        public override void Hooks() => GlobalEventManager.onServerDamageDealt += OnDamageDealt;
        private void OnDamageDealt(DamageReport report)
        {
            if (report.victimBody && report.victimBody.healthComponent.combinedHealthFraction < 0.25f) DrinkVials(report.victimBody);
        }
        private void DrinkVials(CharacterBody body)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, body)) return;
            Inventory inventory = body.inventory;
            int count = inventory.GetItemCountPermanent(ItemDef);
            float temporary = inventory.GetTempItemDecayValue(ItemDef.itemIndex);
            if (count <= 0 && temporary <= 0f) return;
            body.healthComponent.health = body.healthComponent.fullHealth;
            if (count > 0)
            {
                inventory.RemoveItemPermanent(ItemDef, count);
                inventory.GiveItemPermanent(vanillaVoidPlugin.Find<EmptyVials>().ItemDef, count);
            }
            if (temporary > 0f)
            {
                inventory.RemoveItemTemp(ItemDef.itemIndex, temporary);
                inventory.GiveItemTemp(vanillaVoidPlugin.Find<ShatteredVials>().ItemDef.itemIndex, temporary);
            }
        }
    }

    /// <summary>Empty Vials fill again at each stage start.</summary>
    public class EmptyVials : ItemBase
    {
        public override string ItemName => "Empty Vials";
        protected override ItemTier Tier => ItemTier.NoTier;
        public override void Hooks() => Stage.onStageStartGlobal += OnStageStart;
        private void OnStageStart(Stage stage)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) RefillVials(player.master.inventory);
        }
        private void RefillVials(Inventory inventory)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, inventory)) return;
            int count = inventory.GetItemCountPermanent(ItemDef);
            if (count <= 0) return;
            inventory.RemoveItemPermanent(ItemDef, count);
            inventory.GiveItemPermanent(vanillaVoidPlugin.Find<EnhancementVials>().ItemDef, count);
        }
    }

    /// <summary>Temporary vials that shattered are mended at each stage start.</summary>
    public class ShatteredVials : ItemBase
    {
        public override string ItemName => "Shattered Vials";
        protected override ItemTier Tier => ItemTier.NoTier;
        public override void Hooks() => Stage.onStageStartGlobal += OnStageStart;
        private void OnStageStart(Stage stage)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) MendVials(player.master.inventory);
        }
        private void MendVials(Inventory inventory)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, inventory)) return;
            float temporary = inventory.GetTempItemDecayValue(ItemDef.itemIndex);
            if (temporary <= 0f) return;
            inventory.RemoveItemTemp(ItemDef.itemIndex, temporary);
            inventory.GiveItemTemp(vanillaVoidPlugin.Find<EnhancementVials>().ItemDef.itemIndex, temporary);
        }
    }

    public class ExtraterrestrialExhaust : ItemBase
    {
        public static GameObject RocketProjectile;
        public override string ItemName => "Extraterrestrial Exhaust";
        protected override ItemTier Tier => ItemTier.VoidTier3;
        public override void Hooks()
        {
            RocketProjectile = GameObject.CreatePrefab("RocketProjectile");
            RocketProjectile.AddComponent<ProjectileImpactExplosion>().blastRadius = 4f;
            ContentAddition.AddProjectile(RocketProjectile);
        }
        /// <summary>On a skill use each stack fires one rocket.</summary>
        public void FireRockets(CharacterBody body)
        {
            for (int i = 0; i < GetCount(body); i++)
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = RocketProjectile, owner = body.gameObject, damage = body.damage, position = body.corePosition, rotation = Quaternion.identity });
        }
    }

    public class VoidShellIdentifierToken : MonoBehaviour { }

    /// <summary>Cornucopia batteries marked with the identifier token deliver the shell's rewards when they finish charging.</summary>
    public class VoidShell : ItemBase
    {
        public PickupDropTable dropTable;
        public override string ItemName => "Void Shell";
        public override void Hooks()
        {
            dropTable = ScriptableObject.CreateInstance<PickupDropTable>();
            RoR2Application.onLoad += () => dropTable.candidates = Run.instance ? Run.instance.availableTier1DropList : ItemCatalog.allItems.Where(i => ItemCatalog.GetItemDef(i).tier == ItemTier.Tier1 && !ItemCatalog.GetItemDef(i).ContainsTag(ItemTag.Scrap)).Select(PickupCatalog.FindPickupIndex).ToList();
            On.EntityStates.DeepVoidPortalBattery.Charged.OnEnter += OverrideBatteryChargedEnter;
        }
        private void OverrideBatteryChargedEnter(On.EntityStates.DeepVoidPortalBattery.Charged.orig_OnEnter orig, Charged self)
        {
            orig(self);
            if (NetworkServer.active && self.outer.GetComponent<VoidShellIdentifierToken>()) OverrideBatteryChargedEnter__b__51_2(true, self);
        }
        /// <summary>Drops the delivery: one reward from the table. Renamed to the compiler's lambda name in the build.</summary>
        private bool OverrideBatteryChargedEnter__b__51_2(bool deliver, Charged state)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, deliver, state)) return (bool)Detours.Result;
            if (!deliver) return false;
            PickupIndex[] drops = dropTable.GenerateUniqueDropsPreReplacement(1, Run.instance.treasureRng);
            if (drops.Length > 0) PickupDropletController.CreatePickupDroplet(new UniquePickup(drops[0]), state.outer.transform.position + Vector3.up * 3f, Vector3.up * 10f);
            return true;
        }
    }

    /// <summary>Kills of elites set off delayed executions around the victim.</summary>
    public class ExeBlade : ItemBase
    {
        public override string ItemName => "Executioner's Blade";
        public override void Hooks() => GlobalEventManager.onCharacterDeathGlobal += ExeBladeExtraDeath;
        private void ExeBladeExtraDeath(DamageReport report)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, report)) return;
            if (!report.attackerBody || GetCount(report.attackerBody) <= 0) return;
            if (!report.victimIsElite) return;
            SwordToken token = report.attackerBody.GetComponent<SwordToken>() ?? report.attackerBody.gameObject.AddComponent<SwordToken>();
            token.StartCoroutine(token.ExeBladeDelayedExecutions(report.victimBody.corePosition));
        }
    }

    public class SwordToken : MonoBehaviour
    {
        public IEnumerator ExeBladeDelayedExecutions(Vector3 position) => new ExeBladeDelayedExecutionsEnumerator { owner = GetComponent<CharacterBody>(), position = position };

        /// <summary>Waits half a second, then hits each enemy within 10 m of the kill for 300% damage.</summary>
        private sealed class ExeBladeDelayedExecutionsEnumerator : IEnumerator
        {
            public CharacterBody owner;
            public Vector3 position;
            private int state;
            public object Current { get; private set; }
            public void Reset() { }

            public bool MoveNext()
            {
                if (Detours.Enter(MethodBase.GetCurrentMethod(), this)) return (bool)Detours.Result;
                if (state == 0)
                {
                    state = 1;
                    Current = new WaitForSeconds(0.5f);
                    return true;
                }
                if (state != 1 || !owner) return false;
                state = 2;
                CharacterBody[] bodies = CharacterBody.readOnlyInstancesList.ToArray();
                for (int i = 0; i < bodies.Length; i++)
                {
                    CharacterBody target = bodies[i];
                    if (!target || target == owner || !target.healthComponent || !target.healthComponent.alive || (target.corePosition - position).sqrMagnitude > 100f) continue;
                    if (target.teamComponent && owner.teamComponent && target.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                    target.healthComponent.TakeDamage(new DamageInfo { attacker = owner.gameObject, damage = owner.damage * 3f, procCoefficient = 0f, position = target.corePosition });
                }
                return false;
            }
        }
    }

    /// <summary>Gives the holder extra air dashes; landing refills them.</summary>
    public class DashQuill : ItemBase
    {
        public override string ItemName => "Dash Quill";
        public override void Hooks() => CharacterBody.onBodyStartGlobal += body =>
        {
            if (!body.isPlayerControlled || body.GetComponent<AirdashToken>()) return;
            AirdashToken token = body.gameObject.AddComponent<AirdashToken>();
            token.quill = this;
        };

        public class AirdashToken : MonoBehaviour
        {
            internal DashQuill quill;
            public int dashCurrent, dashMax;
            private void FixedUpdate()
            {
                CharacterBody body = GetComponent<CharacterBody>();
                dashMax = quill.GetCount(body);
                if (body.characterMotor && body.characterMotor.isGrounded) dashCurrent = dashMax;
            }
            /// <summary>Uses one air dash while airborne.</summary>
            public bool TryDash()
            {
                if (dashCurrent <= 0) return false;
                dashCurrent--;
                return true;
            }
        }
    }

    /// <summary>Crits grant orrery damage stacks, up to a cap per lens.</summary>
    public class LensOrrery : ItemBase
    {
        public static ConfigEntry<int> buffStacksPerCount;
        public ConfigEntry<int> itemVariant;
        public BuffDef OrreryDamageBonus { get; private set; }
        public override string ItemName => "Lens-Maker's Orrery";
        protected override ItemTier Tier => ItemTier.VoidTier3;
        /// <summary>
        /// No hook in this stub grants OrreryDamageBonus, and itemVariant is bound but never read,
        /// so crits give no orrery stacks here, unlike the mod.
        /// </summary>
        public override void Init(ConfigFile config)
        {
            buffStacksPerCount = config.Bind("Lens-Maker's Orrery", "Stacks Per Count", 5, "Orrery stacks allowed per lens.");
            itemVariant = config.Bind("Lens-Maker's Orrery", "Item Variant", 0, "0: damage stacks on crit. 1: crit chance only.");
            OrreryDamageBonus = ScriptableObject.CreateInstance<BuffDef>();
            OrreryDamageBonus.name = "OrreryDamageBonus";
            OrreryDamageBonus.canStack = true;
            ContentAddition.AddBuffDef(OrreryDamageBonus);
            base.Init(config);
        }
    }
}
