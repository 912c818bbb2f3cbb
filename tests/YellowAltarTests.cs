/*
 * Checks the donation altars from the players' side. Each test starts a game through Game, enters
 * the Bazaar, gives items and interacts with an altar, then reads inventories, the chat log,
 * config entries or altar positions. The helpers count the three yellow item kinds, pull reward
 * item names out of chat and press Page Down to read its reply. The tests share static game state
 * and run one at a time, because the assembly attribute in Game turns off parallel tests.
 */
using BepInEx.Bootstrap;
using EvmeTec;
using ItemQualities;
using RoR2;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class YellowAltarTests
{
    /// <summary>
    /// The plugin's GUID: it looks up the plugin instance and its settings, and it names the config
    /// file as Guid + ".cfg".
    /// </summary>
    private const string Guid = "Zalvalor.SeparateVoidDonation";

    /// <summary>
    /// Counts only these plain item names, so a copy of a quality tier, such as KnurlUncommon, is
    /// not included.
    /// </summary>
    private static int Yellow(PlayerCharacterMasterController player) => Game.Count(player, "Knurl") + Game.Count(player, "Pearl") + Game.Count(player, "BeetleGland");

    /// <summary>
    /// A line such as "ABody received ItemIndex.Knurl …" splits on spaces and dots into "ABody",
    /// "received", "ItemIndex", "Knurl", so index 3 is the item name.
    /// </summary>
    private static string[] RewardNames(string body) =>
        Chat.log.Where(line => line.StartsWith(body + " received ItemIndex.")).Select(line => line.Split(' ', '.')[3]).ToArray();

    private static string PressPageDown()
    {
        Host.Press(KeyCode.PageDown);
        // The key's reply is read as the newest chat line.
        return Chat.log.Last();
    }

    /// <summary>A3: price 3 then +2 per own reward, one reward per visit, affordability on the personal price, refusals not counted.</summary>
    [Fact]
    public void YellowAltarChargesEachPlayerTheirOwnRisingPrice()
    {
        Game.Start();
        Game.EnterBazaar();
        // B pays 3 of the 7 and gets 1 reward, which leaves 7 - 3 + 1 = 5.
        Game.Give(Game.B, "Knurl", 7);
        Assert.Equal(Interactability.Available, Host.Interact(Game.B, Game.YellowAltar));
        Assert.Equal(5, Yellow(Game.B));
        Host.Interact(Game.B, Game.YellowAltar);
        Assert.Equal(5, Yellow(Game.B));
        // A second try in the same visit is refused and takes nothing.
        Assert.Equal("The altar has nothing more for you this visit.", Chat.log.Last());
        Game.EnterBazaar();
        Game.Give(Game.A, "Knurl", 3);
        Assert.Equal(Interactability.Available, Host.Interact(Game.A, Game.YellowAltar));
        Assert.Equal(1, Yellow(Game.A));
        // B's price is now 3 + 2 = 5, because the earlier refusal was not counted. Dropping B from
        // 5 to 4 items makes the altar unaffordable for B.
        Game.B.master.inventory.RemoveItemPermanent(Game.Item("Knurl"), 1);
        Assert.Equal(Interactability.ConditionsNotMet, Host.Interact(Game.B, Game.YellowAltar));
        Game.Give(Game.B, "Knurl", 1);
        Assert.Equal(Interactability.Available, Host.Interact(Game.B, Game.YellowAltar));
        // B pays 5 and gets 1 reward. A paid 3, so each player has a separate price.
        Assert.Equal(1, Yellow(Game.B));
    }

    /// <summary>A3, A8: a quality copy counts and pays once, as itself.</summary>
    [Fact]
    public void YellowAltarCountsQualityCopiesOnce()
    {
        Game.Start();
        Game.EnterBazaar();
        Game.Give(Game.A, "KnurlUncommon", 2);
        // Two quality copies fall short of the price of 3.
        Assert.Equal(Interactability.ConditionsNotMet, Host.Interact(Game.A, Game.YellowAltar));
        Game.Give(Game.A, "BeetleGland", 1);
        Host.Interact(Game.A, Game.YellowAltar);
        Assert.Equal(1, Yellow(Game.A));
    }

    /// <summary>A8: the yellow price leaves the inventory only while the plugin's payment fix is in place.</summary>
    [Fact]
    public void YellowPaymentTakesItemsThroughFullPaymentContext()
    {
        Game.Start();
        Game.EnterBazaar();
        Game.Give(Game.A, "Knurl", 3);
        Game.Give(Game.B, "Knurl", 3);
        Host.Interact(Game.A, Game.YellowAltar);
        // Disposing the payment fix after A's purchase shows the difference: A ends with 3 - 3 + 1
        // = 1, while B keeps 3 and gains 1.
        var paymentFix = typeof(VoidDonation).GetField("paymentFix", BindingFlags.NonPublic | BindingFlags.Instance);
        ((IDisposable)paymentFix.GetValue(Chainloader.PluginInfos[Guid].Instance)).Dispose();
        Host.Interact(Game.B, Game.YellowAltar);
        Assert.Equal(1, Yellow(Game.A));
        Assert.Equal(4, Yellow(Game.B));
    }

    /// <summary>A7: at 100% every reward unit at both altars is a quality tier, at 0% none is.</summary>
    [Fact]
    public void QualityChanceDecidesRewardTierAtBothAltars()
    {
        Game.Start();
        var chance = Game.Setting<float>(Guid, "Rewards", "QualityChancePercent");
        Game.EnterBazaar();
        foreach (var (player, percent) in new[] { (Game.A, 100f), (Game.B, 0f) })
        {
            chance.Value = percent;
            Game.Give(player, "Knurl", 3);
            Game.Give(player, "BleedOnHitVoid", 2);
            Host.Interact(player, Game.YellowAltar);
            Host.Interact(player, Game.VoidAltar);
        }
        // At 100% both of A's rewards, one from each altar, carry their tier name as a suffix. At
        // 0% both of B's rewards have no tier.
        Assert.Equal(2, RewardNames("ABody").Count(name => name.EndsWith(QualityCatalog.GetQualityTier(Game.Item(name)).ToString())));
        Assert.Equal(2, RewardNames("BBody").Count(name => QualityCatalog.GetQualityTier(Game.Item(name)) == QualityTier.None));
    }

    /// <summary>A7: tiers split 70/20/8/2, the chance is clamped to 0..100 and NaN never upgrades.</summary>
    [Fact]
    public void QualityRollFollowsTierSharesAndClampedChance()
    {
        Func<double, double, double, int> select = DonationQualityRoll.Select;
        // The second argument is checked against chance/100 with a strict less-than, and -1 means
        // no upgrade. For example, (50, .4999) upgrades but (50, .5) does not. The clamp turns 500
        // into 100, so a roll of 1 still fails, and it turns -5 into 0. The third argument picks
        // the tier at the cut points .70, .90 and .98.
        Assert.Equal(new[] { 0, 1, 1, 2, 2, 3, 3, -1, -1, -1, 0, -1 }, new[] {
            select(100, 0, .6999), select(100, 0, .7), select(100, 0, .8999), select(100, 0, .9), select(100, 0, .9799), select(100, 0, .98),
            select(100, .9999, .9999), select(500, 1, 0), select(-5, 0, 0), select(50, .5, 0), select(50, .4999, 0), select(double.NaN, 0, 0) });
    }

    /// <summary>A7: without ItemQualities the plugin warns once at load and both altars give plain rewards.</summary>
    [Fact]
    public void WithoutItemQualitiesRewardsStayPlain()
    {
        // This scenario runs in its own process, and the test checks that process's combined
        // output.
        string output = Game.RunAlone("no-quality");
        Assert.Single(output.Split('\n'), line => line.Contains("Quality mod API unavailable; donation rewards remain ordinary."));
        string[] rewards = output.Split('\n').Where(line => line.StartsWith("ABody received ItemIndex.")).ToArray();
        Assert.Equal(2, rewards.Length);
        Assert.DoesNotContain(rewards, line => new[] { "Uncommon ", "Rare ", "Epic ", "Legendary " }.Any(line.Contains));
    }

    /// <summary>A9: Page Down saves both positions 3.5 m either side of the floor point, and the next visit uses them.</summary>
    [Fact]
    public void PageDownSavesAltarPositionsForNextVisit()
    {
        Game.Start();
        Game.EnterBazaar();
        // Standing at x = 10 puts the altars at 10 - 3.5 = 6.5 and 10 + 3.5 = 13.5, with y set to
        // 0.
        Host.Body(Game.A).transform.position = new Vector3(10, 1, 0);
        Assert.StartsWith("Both altar positions saved", PressPageDown());
        string config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Guid + ".cfg"));
        Assert.Contains("UseSavedPositions = True", config);
        Assert.Contains("YellowPosition = 6.5,0,0", config);
        Assert.Contains("VoidPosition = 13.5,0,0", config);
        Game.EnterBazaar();
        Assert.Equal(new Vector3(6.5f, 0, 0), Game.YellowAltar.transform.position);
        Assert.Equal(new Vector3(13.5f, 0, 0), Game.VoidAltar.transform.position);
    }

    /// <summary>A9: Page Down is refused with its message when not in the Bazaar, not host, off the floor or without a character.</summary>
    [Fact]
    public void PageDownRefusalsSaveNothing()
    {
        Game.Start();
        Host.LoadScene("golemplains");
        Assert.StartsWith("Enter the Bazaar", PressPageDown());
        Game.EnterBazaar();
        // Host status is turned back on before the next check, so the later refusals are reached.
        NetworkServer.active = false;
        Assert.StartsWith("Only the host", PressPageDown());
        NetworkServer.active = true;
        Host.Body(Game.A).transform.position = Vector3.up * 100;
        Assert.StartsWith("Stand near the floor", PressPageDown());
        UnityEngine.Object.Destroy(Host.Body(Game.A).gameObject);
        Assert.StartsWith("Could not find your character", PressPageDown());
        // After all four refusals, saved positions stay off.
        Assert.False(Game.Setting<bool>(Guid, "Placement", "UseSavedPositions").Value);
    }
}
