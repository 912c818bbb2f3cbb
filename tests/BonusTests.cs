/*
 * Checks how each quality tier of the vanillaVoid items scales its effect, by asserting exact
 * health, damage, buff or pickup numbers. Setup restarts the game, loads a scene, gives player A
 * the item and spawns a 1000-health monster 3 m away. Each test then drives time and combat
 * through Host and fixes every chance roll by setting Util.rng to a FixedRoll. Util.rng and the
 * Game players are static, so the tests rely on running one at a time, which Game.cs sets for the
 * assembly. The numbers trace to Power 1, 2 and 4 for Uncommon, Rare and Epic copies, on a base
 * damage of 12.
 */
using RoR2;
using RoR2.Projectile;
using System.Linq;
using UnityEngine;
using vanillaVoid.Items;
using Xunit;

public class BonusTests
{
    /// <summary>
    /// Returns the same roll on every NextDouble call, so a test picks a value just below or just
    /// above a chance to force the proc on or off.
    /// </summary>
    private sealed class FixedRoll(double value) : System.Random { public override double NextDouble() => value; }

    /// <summary>
    /// Restarts the game on each call, so items, buffs and monsters never carry over between tests;
    /// the 1000-health monster is the value the health asserts subtract from.
    /// </summary>
    private static (CharacterBody Player, CharacterBody Monster) Setup(string item, int count = 1)
    {
        Game.Start();
        Host.LoadScene("moon2");
        Game.Give(Game.A, item, count);
        return (Host.Body(Game.A), Host.AddMonster(new Vector3(0, 0, 3), 1000));
    }

    /// <summary>
    /// Takes the item instance held by the loaded plugin, so a test can call item code such as
    /// FireRockets directly.
    /// </summary>
    private static T VanillaItem<T>() => Object.FindObjectsOfType<vanillaVoid.vanillaVoidPlugin>()[0].Items.OfType<T>().First();

    private static BuffDef Slow => RoR2Content.Buffs.Slow50;

    private static float Health(CharacterBody body) => body.healthComponent.health;

    // Every 10th proc-capable hit below half health deals x(1 + 0.5 Power).
    [Fact]
    public void AbyssalAdzeBoostsEveryTenthHitOnWoundedEnemies()
    {
        var (player, monster) = Setup("AbyssalAdzeRare");
        for (int hit = 0; hit < 5; hit++) Host.Hit(player, monster, 1);
        // 400 is below half of the monster's 1000 health; the five hits made before this, at full
        // health, must not count toward the tenth hit.
        monster.healthComponent.health = 400;
        // The first hit passes 0 as its fourth argument, so it is not proc-capable and not
        // counted; after this loop 9 hits are counted and health has fallen by exactly 10.
        for (int hit = 0; hit < 10; hit++) Host.Hit(player, monster, 1, hit == 0 ? 0 : 1);
        Assert.Equal(390, Health(monster));
        // This is the tenth counted hit: x(1 + 0.5 x 2) at Rare doubles the 1 damage, so health
        // drops from 390 to 388.
        Host.Hit(player, monster, 1);
        Assert.Equal(388, Health(monster));
    }

    // +10% x Power until hit the highest tier's limit this stage.
    [Fact]
    public void ClockworkMechanismBonusLastsUntilHitLimit()
    {
        var (player, monster) = Setup("ClockworkMechanismRare");
        Game.Give(Game.A, "ClockworkMechanismUncommon", 1);
        // Rare gives Power 2 and Uncommon Power 1, so the bonus is +30% and damage reads 12 x 1.3
        // = 15.6 after 14 hits taken; the frame lets stats recalculate.
        for (int hit = 0; hit < 14; hit++) Host.Hit(monster, player, 1);
        Host.Frames(1);
        Assert.Equal(15.6f, player.damage, 3);
        // The fifteenth hit reaches the limit set by the highest tier held and ends the bonus, so
        // damage falls back to 12.
        Host.Hit(monster, player, 1);
        Host.Frames(1);
        Assert.Equal(12, player.damage);
        // Keeps the body through the scene change, so the same body can show the bonus restored on
        // the new stage.
        Object.DontDestroyOnLoad(player);
        Host.LoadScene("stage2");
        Host.Seconds(1);
        Assert.Equal(15.6f, player.damage, 3);
    }

    // Hits may burst 250% x Power in 10 m, slowing 3 s; chance, cooldown and consumed cap.
    [Fact]
    public void EnhancementVialsBurstOnHit()
    {
        var (player, monster) = Setup("EnhancementVialsRare");
        Game.Give(Game.A, "EmptyVials", 21);
        // At 14 m, far is 11 m from the near monster, outside a 10 m burst around it, so it stays
        // unslowed.
        var far = Host.AddMonster(new Vector3(0, 0, 14), 1000);
        // With 0.152 the hit on far, made with the default fourth argument, does not burst, while
        // the hits passing 1.1 do.
        Util.rng = new FixedRoll(0.152);
        Host.Hit(player, far, 1);
        Host.Hit(player, monster, 1, 1.1f);
        // Lands inside the cooldown, so it deals its 1 damage with no second burst.
        Host.Hit(player, monster, 1, 1.1f);
        // Two hits of 1 plus one burst of 250% x 2 x 12 = 60.
        Assert.Equal(1000 - 2 - 60, Health(monster), 3);
        Assert.Equal(3, monster.GetBuffTimeLeft(Slow), 3);
        Assert.False(far.HasBuff(Slow));
        // Waits out the cooldown so the next hit can burst again, adding another 1 + 60.
        Host.Seconds(0.6f);
        Host.Hit(player, monster, 1, 1.1f);
        Assert.Equal(1000 - 3 - 120, Health(monster), 3);
    }

    // Plain and quality consumed vials count once each: 10 give a 10% chance at Power 1.
    [Fact]
    public void EnhancementVialsCountEachConsumedItemOnce()
    {
        var (player, monster) = Setup("EnhancementVialsUncommon");
        Game.Give(Game.A, "EmptyVials", 5);
        Game.Give(Game.A, "EmptyVialsRare", 5);
        // Five plain and five Rare consumed vials count as ten, a 10% chance at Uncommon Power 1,
        // so 0.101 misses and 0.099 bursts.
        Util.rng = new FixedRoll(0.101);
        Host.Hit(player, monster, 1);
        Host.Seconds(0.6f);
        Util.rng = new FixedRoll(0.099);
        Host.Hit(player, monster, 1);
        // One burst of 250% x 1 x 12 = 30 plus two hits of 1.
        Assert.Equal(1000 - 2 - 30, Health(monster), 3);
    }

    // Rockets have 15% x Power chance to deal x(2 + 0.25 Power) as the 1.5x clone.
    [Fact]
    public void ExtraterrestrialExhaustEnlargesRockets()
    {
        var (player, _) = Setup("ExtraterrestrialExhaustEpic");
        // At Epic Power 4 the chance is 60%: 0.61 fires a plain rocket, and 0.59 fires the
        // enlarged clone with 12 x (2 + 0.25 x 4) = 36 damage.
        foreach (double roll in new[] { 0.61, 0.59 })
        {
            Util.rng = new FixedRoll(roll);
            VanillaItem<ExtraterrestrialExhaust>().FireRockets(player);
        }
        var rockets = Object.FindObjectsOfType<ProjectileDamage>();
        Assert.Equal(("RocketProjectile", 12f, "ZalvalorQualityRocketProjectile", 36f, 1.5f, 6f), (rockets[0].name, rockets[0].damage,
            rockets[1].name, rockets[1].damage, rockets[1].transform.localScale.x, rockets[1].GetComponent<ProjectileImpactExplosion>().blastRadius));
    }

    // Slowed kills start a pulsing frost aura that grows by 2 m up to 20 and falls back to 6.
    [Fact]
    public void CryoCanisterFrostAuraGrowsWithSlowedKills()
    {
        var (player, monster) = Setup("CryoCanisterRare");
        // These two monsters sit just inside and just outside 20 m, the aura's largest radius.
        var ring = Host.AddMonster(new Vector3(0, 0, 19.5f), 1000);
        var outside = Host.AddMonster(new Vector3(0, 0, 20.5f), 1000);
        void Kill(bool slowed)
        {
            // Victims spawn with 1 health, so the 5-damage hit kills them; only those given Slow
            // first count as slowed kills.
            var victim = Host.AddMonster(Vector3.zero, 1);
            if (slowed) victim.AddTimedBuff(Slow, 1);
            Host.Hit(player, victim, 5);
        }
        for (int kill = 0; kill < 8; kill++) Kill(true);
        Host.Seconds(6);
        float before = Health(monster);
        Kill(false);
        Host.Seconds(1);
        // The unslowed kill adds no growth; the monster at 19.5 m has taken 10 pulses of 12, and
        // the one at 20.5 m none.
        Assert.Equal((1000 - 12 * 10, 1000, before), (Health(ring), Health(outside), Health(monster)));
        Kill(true);
        Host.Seconds(1);
        Assert.Equal((before - 24, 1000 - 12 * 10), (Health(monster), Health(ring)));
    }

    // Deliveries give min(300%, 50% x Power) extra drops per player, once per battery.
    [Fact]
    public void VoidShellAddsDeliveryRewards()
    {
        // A holds two Legendary shells and B three Uncommon ones, so each player's extra drops
        // come from their own Power.
        Setup("VoidShellLegendary", 2);
        Game.Give(Game.B, "VoidShellUncommon", 3);
        var prefab = (GameObject)UnityEngine.AddressableAssets.Addressables.assets["RoR2/DLC1/DeepVoidPortalBattery/DeepVoidPortalBattery.prefab"];
        GameObject Battery() => Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).AddComponent<VoidShellIdentifierToken>().gameObject;
        int Deliver(GameObject battery, double roll)
        {
            Util.rng = new FixedRoll(roll);
            battery.GetComponent<EntityStateMachine>().SetState(new EntityStates.DeepVoidPortalBattery.Charged());
            return Object.FindObjectsOfType<GenericPickupController>().Length;
        }
        var first = Battery();
        // One base drop, A's capped 300% gives 3, and B's 150% gives 1 plus 1 more because 0.49
        // passes the remaining 50%, for 6 pickups.
        Assert.Equal(1 + 3 + 2, Deliver(first, 0.49));
        // Delivering the same battery again adds only its base drop, since extras are paid once
        // per battery.
        Assert.Equal(7, Deliver(first, 0.49));
        // A new battery pays extras again; with 0.51 B's 50% part fails, adding 1 + 3 + 1.
        Assert.Equal(7 + 1 + 3 + 1, Deliver(Battery(), 0.51));
    }

    // Crits slow the target for 2 + Power s, 12 at most; a later crit keeps the slow until its own end.
    [Fact]
    public void CorrosiveCoreCritsSlow()
    {
        var (player, monster) = Setup("CorrosiveCoreEpic");
        Host.Hit(player, monster, 1);
        Assert.False(monster.HasBuff(Slow));
        // Only the crit slows: 2 + 4 at Epic gives 6 s.
        Host.Hit(player, monster, 1, 1, true);
        Assert.Equal(6, monster.GetBuffTimeLeft(Slow), 3);
        Game.Give(Game.A, "CorrosiveCoreLegendary", 2);
        // The two Legendary copies push 2 + Power past the cap, so this crit sets 12 s over the
        // shorter slow.
        Host.Hit(player, monster, 1, 1, true);
        Assert.Equal(12, monster.GetBuffTimeLeft(Slow), 3);
        // 5 s of the 12 are still left after 7 s.
        Host.Seconds(7);
        Assert.True(monster.HasBuff(Slow));
    }

    // Arena slow pulses every 15 s; holdout charge x(1 + min(2, 0.2 x Power inside)).
    [Fact]
    public void CrystalLotusSpeedsHoldoutAndPulsesInArenas()
    {
        var (player, monster) = Setup("CrystalLotusRare");
        var far = Host.AddMonster(new Vector3(0, 0, 25), 1000);
        // The first pulse slows the monster at 3 m but not the one at 25 m; the slow ends within
        // 6.5 s and returns by 16.5 s, one 15 s period later.
        Host.Seconds(0.5f);
        Assert.Equal((true, false), (monster.HasBuff(Slow), far.HasBuff(Slow)));
        Host.Seconds(6);
        Assert.False(monster.HasBuff(Slow));
        Host.Seconds(10);
        Assert.True(monster.HasBuff(Slow));
        Game.Give(Game.B, "CrystalLotusLegendary", 2);
        var partner = Host.Body(Game.B).transform;
        // Keeps B outside the zone, so only A's Power 2 counts: a base charge of 0.1 over 450
        // frames x 1.4 = 0.14.
        partner.position = new Vector3(100, 0, 0);
        var zone = new GameObject("Zone").AddComponent<HoldoutZoneController>();
        Host.Frames(450);
        Assert.Equal(0.14f, zone.charge, 3);
        // With B inside, the factor reaches its cap of 3, adding 0.30 over the next 450 frames.
        partner.position = Vector3.zero;
        Host.Frames(450);
        Assert.Equal(0.44f, zone.charge, 3);
    }

    // Boss kills trigger the blade, whose burst deals x(1 + 0.25 Power).
    [Fact]
    public void ExeBladeBurstsOnBossKills()
    {
        var (player, monster) = Setup("ExeBladeRare");
        var boss = Host.AddMonster(new Vector3(0, 0, 8), 10);
        // Marking the spawned monster as a boss makes its kill trigger the blade.
        boss.isBoss = true;
        Host.Hit(player, boss, 10);
        // The burst lands between 0.4 and 0.6 s after the kill, for 54, 1.5 times its damage
        // without Power, at Rare.
        Host.Seconds(0.4f);
        Assert.Equal(1000, Health(monster));
        Host.Seconds(0.2f);
        Assert.Equal(1000 - 54, Health(monster));
    }

    // Airborne kills restore air dashes, 2 x Power per airtime; landing resets.
    [Fact]
    public void DashQuillRefundsDashesOnAirborneKills()
    {
        var (player, _) = Setup("DashQuillUncommon");
        var (token, motor) = (player.GetComponent<DashQuill.AirdashToken>(), player.characterMotor);
        bool DashAfterKill()
        {
            Host.Hit(player, Host.AddMonster(Vector3.zero, 1), 5);
            // Waits a frame so the refund from the kill applies before dashing.
            Host.Frames(1);
            return token.TryDash();
        }
        motor.SetGrounded(false);
        // At Uncommon, two kills refund two dashes in one airtime; the third kill refunds none.
        Assert.Equal((true, true, true, false), (token.TryDash(), DashAfterKill(), DashAfterKill(), DashAfterKill()));
        motor.SetGrounded(true);
        // Landing for a frame resets the airtime count, so a kill refunds again.
        Host.Frames(1);
        motor.SetGrounded(false);
        Assert.Equal((true, true), (token.TryDash(), DashAfterKill()));
    }

    // Both kick paths mark the target for +min(100%, 15% x Power) damage for 5 s.
    [Fact]
    public void VoidFinKicksMarkTargets()
    {
        var (player, monster) = Setup("VoidFinEpic");
        var other = Host.AddMonster(new Vector3(0, 0, 5), 1000);
        var clutch = player.GetComponent<vanillaVoid.Misc.ClutchNetBehavior>();
        // Marks monster through one kick path at Epic, 60%; that mark keeps its size after the
        // Legendary copies are given for the other kick.
        clutch.ServerClutchEffects(monster, false);
        Game.Give(Game.A, "VoidFinLegendary", 2);
        clutch.ServerClutchEffects(other, true);
        Host.Hit(player, monster, 10);
        // The 10-damage hit deals 10 x 1.6 = 16 to monster; the rest of each health loss comes
        // from the kicks.
        Assert.Equal((1000 - 28.8f - 16, 1000 - 72), (Health(monster), Health(other)));
        // Past the 5 s mark, the same hit deals only 10.
        Host.Seconds(5.1f);
        Host.Hit(player, monster, 10);
        Assert.Equal(1000 - 28.8f - 26, Health(monster), 3);
    }

    // Non-crit hits add orrery stacks: variant 0 only, 10 a second, up to the cap.
    [Fact]
    public void LensOrreryAddsBonusStacks()
    {
        var (player, monster) = Setup("LensOrreryUncommon");
        var lens = VanillaItem<LensOrrery>();
        void Rounds(int count, bool crit = false)
        {
            // Each round lands two hits and then waits 6 frames, so the rate limit allows at most
            // one stack per round.
            for (int round = 0; round < count; round++) { Host.Hit(player, monster, 1, 5, crit); Host.Hit(player, monster, 1, 5, crit); Host.Frames(6); }
        }
        // Variant 1 adds no stacks, and neither do crit hits under variant 0.
        lens.itemVariant.Value = 1;
        Rounds(1);
        lens.itemVariant.Value = 0;
        Rounds(1, true);
        Rounds(4);
        int stacks = player.GetBuffCount(lens.OrreryDamageBonus);
        Rounds(2);
        // Four plain rounds give 4 stacks; two more stop at 5, the cap.
        Assert.Equal((4, 5), (stacks, player.GetBuffCount(lens.OrreryDamageBonus)));
    }
}
