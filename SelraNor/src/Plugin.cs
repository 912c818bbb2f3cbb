/*
 * Gives a fixed list of void items from a companion item plugin their own quality-tier variants,
 * then adds per-item bonuses through game events, method detours, IL patches and a stat callback.
 * Awake creates two hidden stacking buffs and an enlarged rocket clone, subscribes the handlers
 * and installs the patches. LoadContent runs during quality content loading and fills Items and
 * Groups, keyed by item class name, then adds the tier description tokens. Every handler reads
 * those dictionaries through Power, which weights each tier's effective count by Strength, so each
 * bonus scales with one summed, tier-weighted number. Per-body counters and timers live on a
 * BodyState component that State creates on demand.
 */
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using ItemQualities.ContentManagement;
using R2API;
using RoR2;
using System.Collections.Generic;
using UnityEngine.Networking;
using System.Reflection;
using System.Linq;
using EntityStates;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using UnityEngine;
using RoR2.Projectile;

namespace SelraNor;

/// <summary>
/// The three hard dependencies carry minimum versions, so BepInEx loads this plugin only after
/// them; the scrap plugin is optional.
/// </summary>
[BepInPlugin("Zalvalor.VanillaVoidQuality", "Vanilla Void Quality", "0.1.0")]
[BepInDependency("Zalvalor.SeparateVoidDonation", "1.7.0")]
[BepInDependency("com.eviegc.MarkForScrap", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("com.Gorakh.ItemQualities", "0.8.5")]
[BepInDependency("com.Zenithrium.vanillaVoid", "1.7.2")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance;
    /// <summary>
    /// Collects every Hook and ILHook created here and those added by ConsumableSupport.Install and
    /// ScrapCompatibility.Install; nothing in this class disposes them.
    /// </summary>
    private readonly List<System.IDisposable> hooks = new();
    /// <summary>
    /// Filled only in LoadContent. Until then, or for any id that was skipped, Power returns 0 and
    /// Highest returns -1, so every bonus stays off.
    /// </summary>
    internal static readonly Dictionary<string, ItemQualityGroup> Groups = new();
    /// <summary>
    /// Holds the item instances under the same keys so that reflection can later reach LensOrrery's
    /// bonus buff and VoidShell's drop table.
    /// </summary>
    internal static readonly Dictionary<string, vanillaVoid.Items.ItemBase> Items = new();
    /// <summary>
    /// Indexed by the QualityTier value cast to int, 0 to 3. For example, two tier-0 copies plus
    /// one tier-2 copy give a power of 2*1 + 1*4 = 6.
    /// </summary>
    internal static readonly float[] Strength = { 1f, 2f, 4f, 6f };
    internal static BuffDef DashRefund, WatchHits;
    /// <summary>
    /// Only item classes with these names get a quality group. The last three have no case in
    /// Description and get the default text.
    /// </summary>
    private static readonly string[] ids =
    {
        "AbyssalAdze","ClockworkMechanism","EnhancementVials","ExtraterrestrialExhaust",
        "CryoCanister","VoidShell","CorrosiveCore","CrystalLotus","ExeBlade","DashQuill",
        "VoidFin","LensOrrery","ConsumedClockworkMechanism","EmptyVials","ShatteredVials"
    };
    /// <summary>
    /// Stays null when the source rocket prefab is missing; Fire then raises damage without
    /// swapping the prefab.
    /// </summary>
    private static GameObject largeRocket;

    void Awake()
    {
        Instance = this;
        // Builds a new list from the current entries, appends an id;version entry for this plugin
        // and assigns the list back.
        var network = new List<string>(NetworkModCompatibilityHelper.networkModList);
        network.Add("Zalvalor.VanillaVoidQuality;0.1.0");
        NetworkModCompatibilityHelper.networkModList = network;

        QualityContentManager.LoadContentAsync += LoadContent;
        // ValidateCatalog is deferred until the quality catalog exists, because only then can
        // GetQualityTier report a tier for each variant index.
        QualityCatalog.Availability.CallWhenAvailable(ValidateCatalog);

        DashRefund = ScriptableObject.CreateInstance<BuffDef>();
        DashRefund.name = "SelraNorDashRefund";
        DashRefund.canStack = true; DashRefund.isHidden = true;
        ContentAddition.AddBuffDef(DashRefund);
        WatchHits = ScriptableObject.CreateInstance<BuffDef>();
        WatchHits.name = "SelraNorWatchHits";
        WatchHits.canStack = true; WatchHits.isHidden = true;
        ContentAddition.AddBuffDef(WatchHits);
        if (vanillaVoid.Items.ExtraterrestrialExhaust.RocketProjectile)
        {
            // The clone is registered for networking under a new name. Fire matches prefabs by the
            // name "RocketProjectile", so rockets fired with this clone are not rolled again.
            largeRocket = PrefabAPI.InstantiateClone(
                vanillaVoid.Items.ExtraterrestrialExhaust.RocketProjectile,
                "ZalvalorQualityRocketProjectile", true);
            largeRocket.transform.localScale *= 1.5f;
            var explosion = largeRocket.GetComponent<ProjectileImpactExplosion>();
            // The blast radius is scaled only when the clone carries a ProjectileImpactExplosion;
            // otherwise only its transform grows.
            if (explosion) explosion.blastRadius *= 1.5f;
            ContentAddition.AddProjectile(largeRocket);
        }
        CharacterBody.onBodyStartGlobal += BodyStarted;
        GlobalEventManager.onCharacterDeathGlobal += Death;
        On.RoR2.HealthComponent.TakeDamage += TakeDamage;
        On.RoR2.GlobalEventManager.OnHitEnemy += Hit;
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += Fire;
        On.RoR2.HoldoutZoneController.Awake += Holdout;
        RecalculateStatsAPI.GetStatCoefficients += Stats;
        // Any pattern lookup that fails in here throws, which ends Awake before the consumable and
        // scrap hooks and the final log line.
        InstallSpecificHooks();
        ConsumableSupport.Install(hooks);
        ScrapCompatibility.Install(hooks);
        Logger.LogInfo("Vanilla Void Quality 0.1.0: custom quality groups and item-specific bonuses enabled.");
    }

    /// <summary>
    /// Runs four checks per group. A variant counts as missing when its index is None, equals the
    /// base item, or is reported at another tier; with all 15 ids present that is 60 checks. It
    /// only logs and disables nothing.
    /// </summary>
    void ValidateCatalog()
    {
        int missing = 0, correct = 0;
        foreach (var group in Groups) for (int tier = 0; tier < 4; tier++)
        {
            var index = group.Value.GetItemIndex((QualityTier)tier);
            if (index == ItemIndex.None || index == group.Value.BaseItemIndex ||
                QualityCatalog.GetQualityTier(index) != (QualityTier)tier)
            {
                missing++; Logger.LogError("Missing quality variant: " + group.Key + " / " + (QualityTier)tier);
            }
            else correct++;
        }
        Logger.LogInfo("Vanilla Void Quality ready: " + Groups.Count + " groups, " + correct +
            " quality variants. Void Scrap names and Mark for Scrap compatibility enabled when installed.");
    }

    /// <summary>
    /// Reads the companion plugin's Items field by reflection at any visibility and casts each
    /// element to ItemBase. Items that are not on the id list, or have no ItemDef, are skipped. The
    /// scrap content loads last, after every group exists.
    /// </summary>
    System.Collections.IEnumerator LoadContent(QualityContentLoadArgs args)
    {
        var plugin = Chainloader.PluginInfos["com.Zenithrium.vanillaVoid"].Instance;
        var itemList = (System.Collections.IEnumerable)plugin.GetType().GetField("Items", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(plugin);
        foreach (vanillaVoid.Items.ItemBase item in itemList)
        {
            var id = item.GetType().Name;
            if (System.Array.IndexOf(ids, id) < 0 || !item.ItemDef) continue;
            Items[id] = item;
            Groups[id] = args.CreateItemQualityGroup(item.ItemDef);

            for (int tier = 0; tier < 4; tier++)
            {
                // The token is built from the upper-cased ItemDef name and the upper-cased tier
                // enum name, and both the pickup and description strings keep a {0} placeholder
                // ahead of the quality line.
                var token = "ITEM_" + item.ItemDef.name.ToUpperInvariant() + "_" + ((QualityTier)tier).ToString().ToUpperInvariant();
                var mechanical = Description(id, tier);
                LanguageAPI.Add(token + "_PICKUP", "{0}\n<sprite name=\"Quality\"> " + mechanical);
                LanguageAPI.Add(token + "_DESC", "{0}\n<sprite name=\"Quality\"> " + mechanical);
            }
            Logger.LogInfo("Registered quality variants: " + item.ItemName);
        }
        yield return ScrapCompatibility.LoadContent(args);
    }

    /// <summary>
    /// Tiers that have no variant index add nothing. A null inventory or an unknown id gives 0.
    /// </summary>
    internal static float Power(Inventory inventory, string id)
    {
        if (!inventory || !Groups.TryGetValue(id, out var group)) return 0f;
        float total = 0f;
        for (int tier = 0; tier < 4; tier++)
        {
            var index = group.GetItemIndex((QualityTier)tier);
            if (index != ItemIndex.None) total += inventory.GetItemCountEffective(index) * Strength[tier];
        }
        return total;
    }

    internal static float Power(CharacterBody body, string id)
        => body ? Power(body.inventory, id) : 0f;

    /// <summary>
    /// Scans from tier 3 down and returns the first tier with a positive effective count, so five
    /// tier-0 copies and one tier-2 copy give 2. Returns -1 when nothing is held.
    /// </summary>
    internal static int Highest(CharacterBody body, string id)
    {
        if (!body || !body.inventory || !Groups.TryGetValue(id, out var group)) return -1;
        for (int tier = 3; tier >= 0; tier--) if (group.GetItemIndex((QualityTier)tier) != ItemIndex.None &&
            body.inventory.GetItemCountEffective(group.GetItemIndex((QualityTier)tier)) > 0) return tier;
        return -1;
    }

    /// <summary>
    /// Percent is clamped to 100, and any value of 0 or below fails without calling CheckRoll. The
    /// body's master, or null, is passed on to the roll.
    /// </summary>
    internal static bool Roll(float percent, CharacterBody body)
        => percent > 0 && Util.CheckRoll(Mathf.Min(100, percent), body ? body.master : null);

    /// <summary>
    /// Returns the existing BodyState or attaches a new one, so callers never receive null.
    /// </summary>
    internal static BodyState State(CharacterBody body)
    {
        var state = body.GetComponent<BodyState>();
        return state ? state : body.gameObject.AddComponent<BodyState>();
    }

    /// <summary>
    /// Player bodies get their state at spawn; other bodies get it lazily the first time a handler
    /// asks.
    /// </summary>
    void BodyStarted(CharacterBody body) { if (body.isPlayerControlled) State(body); }

    /// <summary>
    /// Clients pass straight through. Every change to info.damage happens before orig runs, so the
    /// game's own damage handling sees the raised value.
    /// </summary>
    void TakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
    {
        if (!NetworkServer.active) { orig(self, info); return; }
        var attacker = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
        if (self.body && self.body.isPlayerControlled && info.damage > 0 && info.procCoefficient > 0)
        {
            // Only hits that can proc count toward WatchHits. The cap of 25 equals the largest
            // ClockworkMechanism hit limit in Stats.
            var state = State(self.body); state.ResetStage();
            if (self.body.GetBuffCount(WatchHits) < 25) self.body.AddBuff(WatchHits);
        }
        if (attacker && self.body && self.alive && info.damage > 0)
        {
            var marked = self.GetComponent<Vulnerable>();
            // An active mark multiplies damage by one plus its bonus, so a bonus of 0.3 gives
            // ×1.3. The mark is checked before the Adze multiplier, and the two multiply.
            if (marked && marked.Until > Time.fixedTime) info.damage *= 1f + marked.Bonus;
            float wounded = Power(attacker, "AbyssalAdze");
            if (wounded > 0 && info.procCoefficient > 0 && self.combinedHealthFraction < .5f)
            {
                var state = State(attacker);
                // The counter belongs to the attacker and is shared across all targets under half
                // combined health. The tenth such hit resets it and multiplies damage; with a
                // power of 2 that is ×2.
                if (++state.WoundedHits >= 10) { state.WoundedHits = 0; info.damage *= 1f + .5f * wounded; }
            }
            orig(self, info);
        }
        else orig(self, info);
    }

    void Hit(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig, GlobalEventManager self, DamageInfo info, GameObject victim)
    {
        // The original runs first, so the game's own on-hit effects have already applied before
        // these bonuses.
        orig(self, info, victim);
        if (!NetworkServer.active || info.rejected || info.procCoefficient <= 0 || !info.attacker || !victim) return;
        var attacker = info.attacker.GetComponent<CharacterBody>();
        var target = victim.GetComponent<CharacterBody>();
        if (!attacker || !target) return;
        float corrosive = Power(attacker, "CorrosiveCore");
        // Crits slow the target for 2 + power seconds, capped at 12, so a power of 1 gives 3s and
        // a power of 10 or more gives 12s.
        if (corrosive > 0 && info.crit) target.AddTimedBuff(RoR2Content.Buffs.Slow50, Mathf.Min(12f, 2f + corrosive));

        float vials = Power(attacker, "EnhancementVials");
        float orrery = Power(attacker, "LensOrrery");
        if (vials <= 0 && orrery <= 0) return;
        var state = State(attacker);
        // The chance is (5 + 0.5 × consumed, with consumed capped at 20) × proc coefficient; eight
        // consumed items at proc 1 give 9%. The 0.5s cooldown is set only on success. The burst
        // hits at proc 0 through TakeDamage directly, so it does not come back through this
        // handler or the Adze counter.
        if (vials > 0 && Time.fixedTime >= state.NextVial && Roll((5f + Mathf.Min(20, ConsumedCount(attacker.inventory)) * .5f) * info.procCoefficient, attacker))
        {
            state.NextVial = Time.fixedTime + .5f;
            Area(attacker, target.corePosition, 10f, 2.5f * vials, 3f);
        }
        // Only non-crits roll, at 20 × power × proc. The 0.1s cooldown starts after any successful
        // roll, even one that ends up adding no buff.
        if (orrery > 0 && !info.crit && Time.fixedTime >= state.NextOrrery &&
            Roll(20f * orrery * info.procCoefficient, attacker))
        {
            if (Items.TryGetValue("LensOrrery", out var lensItem))
            {
                // The bonus buff is read through a property lookup that accepts static or
                // instance, at any visibility. A stack is added only when the item's variant
                // setting is 0 and the current stacks are below the per-count setting times the
                // effective count of the base item.
                var bonus = (BuffDef)lensItem.GetType().GetProperty("OrreryDamageBonus",
                    BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(lensItem, null);
                var lens = lensItem as vanillaVoid.Items.LensOrrery;
                if (bonus && lens != null && lens.itemVariant.Value == 0 &&
                    attacker.GetBuffCount(bonus) < vanillaVoid.Items.LensOrrery.buffStacksPerCount.Value *
                    attacker.inventory.GetItemCountEffective(lensItem.ItemDef))
                    attacker.AddBuff(bonus);
            }
            state.NextOrrery = Time.fixedTime + .1f;
        }
    }

    static int ConsumedCount(Inventory inventory)
    {
        int count = 0;
        // Each base item once: its count already holds its quality copies.
        foreach (var index in inventory.itemAcquisitionOrder.Select(i => QualityCatalog.GetItemIndexOfQuality(i, QualityTier.None)).Distinct())
        {
            var def = ItemCatalog.GetItemDef(index);
            if (def && def.isConsumed) count += inventory.GetItemCountEffective(index);
            if (count >= 20) return 20;
        }
        return count;
    }

    void Fire(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig, ProjectileManager self, FireProjectileInfo info)
    {
        // Only server-side launches of the plain rocket prefab that have an owner are considered.
        // An owner with no CharacterBody gets a power of 0.
        if (NetworkServer.active && info.projectilePrefab && info.projectilePrefab.name == "RocketProjectile" && info.owner)
        {
            var owner = info.owner.GetComponent<CharacterBody>();
            float power = Power(owner, "ExtraterrestrialExhaust");
            if (power > 0 && Roll(15f * power, owner))
            {
                // A power of 2 gives a 30% chance and a ×2.5 damage multiplier. The same launch is
                // kept; no extra projectile is fired.
                info.damage *= 2f + .25f * power;
                if (largeRocket) info.projectilePrefab = largeRocket;
            }
        }
        orig(self, info);
    }

    void Death(DamageReport report)
    {
        if (!NetworkServer.active || !report.attackerBody || !report.victimBody) return;
        var body = report.attackerBody;
        float cryo = Power(body, "CryoCanister"), quill = Power(body, "DashQuill");
        if (cryo <= 0 && quill <= 0) return;
        var state = State(body);
        // Any Slow50, Slow80 or slow-named buff on the victim qualifies. Each qualifying kill
        // resets the frost timer to now plus 3 + power seconds, capped at 12, and grows the radius
        // by 2, capped at 20.
        if (cryo > 0 && (report.victimBody.HasBuff(RoR2Content.Buffs.Slow50) ||
            report.victimBody.HasBuff(RoR2Content.Buffs.Slow80) ||
            IsVanillaVoidSlowed(report.victimBody)))
        { state.FrostUntil = Time.fixedTime + Mathf.Min(12f, 3f + cryo);
          state.FrostRadius = Mathf.Min(20f, state.FrostRadius + 2f); }
        // Only airborne kills count, and at most min(20, 2 × power) refunds are given, each adding
        // a DashRefund stack. This method only increments AirRefunds and never resets it.
        if (quill > 0 && body.characterMotor && !body.characterMotor.isGrounded &&
            state.AirRefunds < Mathf.Min(20f, 2f * quill)) { state.AirRefunds++; body.AddBuff(DashRefund); }
    }

    /// <summary>
    /// Checks every buff index in the catalog on every call and matches names that contain "Slow"
    /// or "Freeze" in any letter case.
    /// </summary>
    internal static bool IsVanillaVoidSlowed(CharacterBody body)
    {
        for (int i = 0; i < BuffCatalog.buffCount; i++)
        {
            var index = (BuffIndex)i;
            if (!body.HasBuff(index)) continue;
            var def = BuffCatalog.GetBuffDef(index);
            if (def && (def.name.IndexOf("Slow", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                def.name.IndexOf("Freeze", System.StringComparison.OrdinalIgnoreCase) >= 0)) return true;
        }
        return false;
    }

    internal static void Area(CharacterBody owner, Vector3 position, float radius, float coefficient, float slowDuration)
    {
        if (!NetworkServer.active || !owner || !owner.teamComponent) return;
        // Works on a copy of the body list, because the damage dealt below can kill bodies while
        // the loop is still running.
        var bodies = new List<CharacterBody>(CharacterBody.readOnlyInstancesList);
        foreach (var target in bodies)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive || !target.teamComponent ||
                target.teamComponent.teamIndex == owner.teamComponent.teamIndex ||
                target.teamComponent.teamIndex == TeamIndex.Neutral) continue;
            // Compares squared distances to avoid a square root; a radius of 10 tests against 100.
            if ((target.corePosition - position).sqrMagnitude > radius * radius) continue;
            // The slow is applied even when the coefficient is 0. Damage is the owner's base
            // damage times the coefficient, at proc 0.
            target.AddTimedBuff(RoR2Content.Buffs.Slow50, slowDuration);
            if (coefficient > 0)
                target.healthComponent.TakeDamage(new DamageInfo { attacker = owner.gameObject,
                    damage = owner.damage * coefficient, position = target.corePosition,
                    procCoefficient = 0f, damageColorIndex = DamageColorIndex.Item });
        }
    }

    void Stats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
    {
        // The highest tier held picks the hit limit, while the bonus uses the summed power of
        // every tier.
        int highest = Highest(body, "ClockworkMechanism");
        if (highest < 0) return;
        var state = State(body); state.ResetStage();
        int[] limit = { 12, 15, 20, 25 };
        // One tier-0 copy plus one tier-1 copy give limit 15 and power 3, so +30% damage while
        // WatchHits stays below 15 stacks.
        if (body.GetBuffCount(WatchHits) < limit[highest]) args.damageMultAdd += .1f * Power(body, "ClockworkMechanism");
    }

    void Holdout(On.RoR2.HoldoutZoneController.orig_Awake orig, HoldoutZoneController self)
    {
        orig(self);
        // The modifier is added after the zone's own Awake and then runs on every charge-rate
        // calculation for that zone.
        self.calcChargeRate += (ref float rate) =>
        {
            float power = 0f;
            foreach (var body in CharacterBody.readOnlyInstancesList)
                if (body && body.isPlayerControlled && body.teamComponent &&
                    body.teamComponent.teamIndex == TeamIndex.Player && self.IsBodyInChargingRadius(body))
                    power += Power(body, "CrystalLotus");
            // The lotus power of player-team bodies inside the radius is summed, then capped. A
            // total of 5 gives ×2, and 10 or more gives the ×3 maximum.
            rate *= 1f + Mathf.Min(2f, power * .2f);
        };
    }

    /// <summary>
    /// The signature matches the hooked VoidShell method, with the instance first, so Hook can bind
    /// to it; ReplaceDelivery receives that original as its first argument.
    /// </summary>
    private delegate bool OriginalDelivery(vanillaVoid.Items.VoidShell self, bool original,
        EntityStates.DeepVoidPortalBattery.Charged state);
    private delegate bool ReplaceDelivery(OriginalDelivery orig,
        vanillaVoid.Items.VoidShell self, bool original, EntityStates.DeepVoidPortalBattery.Charged state);

    /// <summary>
    /// Installs four patch sites in order. Each throws when its target pattern is absent, which
    /// stops the sites after it from being installed.
    /// </summary>
    void InstallSpecificHooks()
    {
        var vanillaAssembly = typeof(vanillaVoid.Items.ItemBase).Assembly;

        var bladeType = vanillaAssembly.GetType("vanillaVoid.Items.ExeBlade");
        var blade = bladeType.GetMethod("ExeBladeExtraDeath", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        hooks.Add(new ILHook(blade, il =>
        {
            var c = new ILCursor(il);
            // The code after victimIsElite branches on its value, so the extra condition has to be
            // inserted right after that getter returns.
            if (!c.TryGotoNext(MoveType.After, x => x.MatchCallOrCallvirt(typeof(RoR2.DamageReport).GetProperty("victimIsElite").GetGetMethod())))
                throw new System.Exception("Blade elite condition not found");
            c.Emit(OpCodes.Ldarg_1);
            // The boolean is the victimIsElite result left on the stack, paired with the
            // DamageReport from argument 1. The blade condition also passes for boss victims whose
            // attacker holds any ExeBlade quality.
            c.EmitDelegate<System.Func<bool, RoR2.DamageReport, bool>>((elite, r)
                => elite || (r.victimBody && r.victimBody.isBoss && Power(r.attackerBody, "ExeBlade") > 0));
        }));

        // Every HealthComponent.TakeDamage call is replaced by ClutchDamage, which takes the same
        // two stack values, so the IL stays balanced. The delegate is emitted before the call, and
        // Remove then drops the original call.
        var clutch = vanillaAssembly.GetType("vanillaVoid.Misc.ClutchNetBehavior").GetMethod("ServerClutchEffects", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        hooks.Add(new ILHook(clutch, il =>
        {
            var c = new ILCursor(il);
            int replaced = 0;
            while (c.TryGotoNext(MoveType.Before, x => IsCall(x, "RoR2.HealthComponent", "TakeDamage")))
            {
                c.EmitDelegate<System.Action<RoR2.HealthComponent, RoR2.DamageInfo>>(ClutchDamage);
                c.Remove(); replaced++;
            }
            if (replaced != 2) throw new System.Exception("Expected both Clutch damage paths in Vanilla Void 1.7.2");
        }));

        // The method is found by its exact private name. The detour runs the original first,
        // returns its result unchanged and adds the bonus rewards afterwards.
        var delivery = vanillaAssembly.GetType("vanillaVoid.Items.VoidShell").GetMethod("<OverrideBatteryChargedEnter>b__51_2", BindingFlags.Instance | BindingFlags.NonPublic);
        hooks.Add(new Hook(delivery, new ReplaceDelivery((orig, self, original, state) =>
        {
            var result = orig(self, original, state);
            BonusDelivery(state);
            return result;
        })));
        var exeBurstType = vanillaAssembly.GetType("vanillaVoid.Items.SwordToken");
        // Only nested types that declare MoveNext and whose names contain
        // ExeBladeDelayedExecutions are patched.
        foreach (var nested in exeBurstType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            var next = nested.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (next == null || nested.Name.IndexOf("ExeBladeDelayedExecutions", System.StringComparison.Ordinal) < 0)
                continue;
            hooks.Add(new ILHook(next, il =>
            {
                var c = new ILCursor(il);
                // Only the first TakeDamage call in each MoveNext is replaced.
                if (!c.TryGotoNext(MoveType.Before, x => IsCall(x, "RoR2.HealthComponent", "TakeDamage")))
                    throw new System.Exception("Blade burst damage call not found");
                c.EmitDelegate<System.Action<RoR2.HealthComponent, RoR2.DamageInfo>>((target, info) =>
                {
                    var owner = info.attacker ? info.attacker.GetComponent<RoR2.CharacterBody>() : null;
                    // A power of 4 gives ×2 damage; an attacker with no body gives a power of 0
                    // and ×1.
                    info.damage *= 1f + .25f * Power(owner, "ExeBlade");
                    target.TakeDamage(info);
                });
                c.Remove();
            }));
        }
    }

    /// <summary>
    /// Only the declaring type's full name and the method name are compared, so any overload
    /// matches. Instructions whose operand is not a method reference never match.
    /// </summary>
    static bool IsCall(Instruction i, string type, string name)
        => i.Operand is MethodReference m && m.DeclaringType.FullName == type && m.Name == name;

    /// <summary>
    /// The mark is set before forwarding the damage, so the TakeDamage hook already amplifies this
    /// same kick. The damage is forwarded whether or not the mark was applied.
    /// </summary>
    static void ClutchDamage(RoR2.HealthComponent target, RoR2.DamageInfo info)
    {
        var attacker = info.attacker ? info.attacker.GetComponent<RoR2.CharacterBody>() : null;
        float fin = Power(attacker, "VoidFin");
        if (NetworkServer.active && target && fin > 0)
        {
            var marked = target.GetComponent<Vulnerable>();
            if (!marked) marked = target.gameObject.AddComponent<Vulnerable>();
            // An active bonus is never lowered. A power of 2 gives 0.3, but an active 0.6 stays at
            // 0.6; an expired mark counts as 0. The duration restarts at 5s either way.
            marked.Bonus = Mathf.Max(marked.Until > Time.fixedTime ? marked.Bonus : 0f, Mathf.Min(1f, .15f * fin));
            marked.Until = Time.fixedTime + 5f;
        }
        target.TakeDamage(info);
    }

    static void BonusDelivery(EntityStates.DeepVoidPortalBattery.Charged state)
    {
        // The identifier component type is looked up by name, so only objects that carry it
        // qualify.
        if (!NetworkServer.active || !state.outer || !state.outer.gameObject.GetComponent(typeof(vanillaVoid.Items.ItemBase).Assembly.GetType("vanillaVoid.Items.VoidShellIdentifierToken"))) return;
        if (state.outer.gameObject.GetComponent<DeliveryDone>()) return;
        // The marker is added before the run and drop-table checks, so a delivery that fails those
        // checks is still counted as done and will not pay out later.
        state.outer.gameObject.AddComponent<DeliveryDone>();
        if (!Run.instance || !Items.TryGetValue("VoidShell", out var item)) return;
        var table = item.GetType().GetField("dropTable", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(item) as PickupDropTable;
        if (!table) return;
        foreach (var master in PlayerCharacterMasterController.instances)
        {
            if (!master.master) continue;
            float chance = Mathf.Min(300f, 50f * Power(master.master.inventory, "VoidShell"));
            // The whole hundreds are guaranteed and the remainder is rolled. A power of 3 gives
            // 150, which is one reward plus a 50% roll. A power of 6 or more gives 300, with a
            // remainder of 0, for exactly three.
            int extras = (int)(chance / 100f) + (Util.CheckRoll(chance % 100f, master.master) ? 1 : 0);
            for (int i = 0; i < extras; i++)
            {
                // One unique drop is drawn from the run's treasure RNG for each extra. It spawns
                // three units above the object and is launched upward.
                var drops = (PickupIndex[])table.GetType().GetMethod("GenerateUniqueDropsPreReplacement", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(table, new object[] { 1, Run.instance.treasureRng });
                if (drops != null && drops.Length > 0 && drops[0] != PickupIndex.none)
                    PickupDropletController.CreatePickupDroplet(new UniquePickup(drops[0]), state.outer.transform.position + Vector3.up * 3f, Vector3.up * 10f);
            }
        }
    }

    static string Description(string id, int tier)
    {
        // The text uses the same formulas as the handlers, evaluated for one stack of this tier.
        // At tier 2, with strength 4, AbyssalAdze reads +200%.
        float strength = Strength[tier];
        switch (id)
        {
            case "AbyssalAdze": return "Every 10th proc-capable hit against an enemy below 50% health deals +" + (50f * strength) + "% total damage per stack of this quality.";
            case "ClockworkMechanism": return "+" + (10 * strength) + "% damage per stack until hit " + (new[] { 12, 15, 20, 25 })[tier] + " times this stage (highest quality determines hit limit).";
            case "EnhancementVials": return "5% proc-scaled chance on hit to burst for " + (250f * strength) + "% damage per stack, slowing enemies within 10m for 3s. +0.5% chance per consumed item, capped at +10%. Maximum 2 bursts/s; bursts cannot proc.";
            case "ExtraterrestrialExhaust": return (15 * strength) + "% chance per stack for a rocket to deal " + ((2 + .25f * strength) * 100) + "% of its normal damage. No extra rockets. Mixed qualities add their power.";
            case "CryoCanister": return "Killing slowed enemies creates a frost aura for " + System.Math.Min(12, 3 + strength) + "s. Deals " + (100f * strength) + "% damage per second per stack and slows. Kills grow radius from 6m up to 20m. No proc chains.";
            case "VoidShell": return (50 * strength) + "% chance per stack for an extra reward at each Cornucopia delivery. 100% guarantees one; capped at 3 extra rewards per player/delivery.";
            case "CorrosiveCore": return "Critical hits slow enemies for " + System.Math.Min(12, 2 + strength) + "s, enabling corrosion. Stacks extend duration, capped at 12s.";
            case "CrystalLotus": return "+" + (20 * strength) + "% holdout charging speed per stack while inside (team cap +200%). In special boss arenas, pulse every 15s within 20m: slow enemies for " + System.Math.Min(10, 2 + strength) + "s.";
            case "ExeBlade": return "Boss kills also trigger the blade. Its existing burst deals +" + (25 * strength) + "% damage per stack. Does not add extra death triggers beyond the item's normal behavior.";
            case "DashQuill": return "Airborne kills restore one used air dash, up to " + (2 * strength) + " per stack per airtime (cap 20). Landing resets the allowance.";
            case "VoidFin": return "Kicked enemies take +" + System.Math.Min(100, 15 * strength) + "% damage for 5s. Stacks raise the bonus, capped at +100%; repeated kicks refresh duration.";
            case "LensOrrery": return (20 * strength) + "% proc-scaled chance per stack for non-critical hits to add an extra Orrery damage stack. Maximum 10 triggers/s. Intended for original item variant 0.";
            default: return "Consumed form retains its quality for restoration; no active quality bonus.";
        }
    }
}
