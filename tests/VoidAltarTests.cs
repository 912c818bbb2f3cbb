/*
 * Exercises the separate Void donation altar through in-game scene loads and interactions,
 * checking where and when it spawns, what it charges, what each connection is shown, and what it
 * rewards. Each test starts a fresh game before entering the bazaar, except the price test, which
 * relies on DonateAtBothAltars to set up both altars. The static helpers read inventory totals,
 * per-connection price views and hologram text so the tests can assert them as single tuples.
 */
using BazaarIsMyHaven;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EvmeTec;
using RoR2;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class VoidAltarTests
{
    /// <summary>
    /// Counts an item as Void when its tier is at or after VoidTier1 in the ItemTier enum, so it
    /// relies on Void tiers following the other tiers in that enum.
    /// </summary>
    private static bool IsVoid(ItemIndex index) => ItemCatalog.GetItemDef(index).tier >= ItemTier.VoidTier1;
    private static bool IsVoid(PickupIndex pickup) => IsVoid(PickupCatalog.GetPickupDef(pickup).itemIndex);

    private static void AssertHeld(int scrap, int voidItems) =>
        Assert.Equal((scrap, voidItems), (Game.Count(Game.A, "ScrapWhiteSuppressed"), ItemCatalog.allItems.Where(IsVoid).Sum(Game.A.master.inventory.GetItemCountPermanent)));

    private static void AssertSeen(PlayerCharacterMasterController player, int cost, string context, params string[] tokens)
    {
        foreach (string token in tokens)
        {
            // Reads the view recorded for this player's client connection, so a connection that
            // was never sent a view fails the lookup.
            InstancedPurchaseView.ClientView seen = Game.Altar(token).GetComponent<DonationPriceView>().sent[player.networkUser.connectionToClient];
            Assert.Equal((cost, context), (seen.cost, seen.contextToken));
        }
    }

    private static TMPro.TMP_Text Hologram(string token) => Game.Altar(token).GetComponent<HologramProjector>().content.GetComponent<CostHologramContent>().targetTextMesh;

    /// <summary>A1: one marked, viewed, beamless Void altar 7 m right of the yellow one per visit, disabled for earlier donors; none elsewhere or as a client.</summary>
    [Fact]
    public void VoidAltarAppearsOncePerBazaarVisit()
    {
        Game.Start();
        // On the moon, even a purchase named like the newt statue must not produce a Void altar.
        Host.LoadScene("moon");
        new GameObject().AddComponent<PurchaseInteraction>().displayNameToken = "NEWT_STATUE_NAME";
        Host.Seconds(1.5f);
        Assert.Null(Game.VoidAltar);
        Host.LoadScene("bazaar");
        // With the server inactive the game acts as a client, and no altar may spawn.
        NetworkServer.active = false;
        Host.Seconds(1.5f);
        Assert.Null(Game.VoidAltar);
        NetworkServer.active = true;
        Host.Seconds(1.5f);
        GameObject altar = Game.VoidAltar, yellow = Game.YellowAltar;
        PurchaseInteraction purchase = altar.GetComponent<PurchaseInteraction>();
        // Unity's Vector3 equality is approximate, so tiny float error from the offset still
        // passes.
        Assert.True(altar.transform.position == yellow.transform.position + yellow.transform.right * 7f);
        Assert.All(new[] { purchase.displayNameToken, purchase.contextToken }, token => Assert.StartsWith("<color=#FF7ACD>", token));
        Assert.True(altar.GetComponent<DonationPriceView>().VoidAltar && Game.Altar("ZALVALOR_VOID_PRICE_SIGN").GetComponent<DonationPriceView>().VoidAltar);
        Assert.NotNull(altar.GetComponent<DonationRewardDisplay>());
        Assert.DoesNotContain(Enumerable.Range(0, altar.transform.childCount), index => altar.transform.GetChild(index).name.Contains("Beam"));
        Game.Give(Game.A, "ScrapWhiteSuppressed", 2);
        Host.Interact(Game.A, altar);
        // Destroying the altar after the donation checks that no second altar spawns during the
        // same visit.
        Object.Destroy(altar);
        Host.Seconds(1.5f);
        Assert.Null(Game.VoidAltar);
        // Clears the plugin's private attempted flag by reflection so it tries again in the same
        // scene; the later check still finds exactly one altar.
        typeof(VoidDonation).GetField("attempted", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Chainloader.PluginInfos["Zalvalor.SeparateVoidDonation"].Instance, false);
        Host.Seconds(1.5f);
        Assert.Single(Object.FindObjectsOfType<PurchaseInteraction>(), p => p.displayNameToken.Contains("Void Donation Altar"));
        var sent = Game.VoidAltar.GetComponent<DonationPriceView>().sent;
        // The master that donated above now gets an unavailable view, while the other master still
        // gets an available one.
        Assert.Equal((false, true), (sent[Game.A.networkUser.connectionToClient].available, sent[Game.B.networkUser.connectionToClient].available));
        Assert.True(PriceSigns.IsHiddenFor(Game.VoidAltar, Game.A));
    }

    /// <summary>A2: price 2 then 4, scrap first, one void reward, then disabled; too few items, a second try and an empty reward pool take nothing.</summary>
    [Fact]
    public void VoidDonationTakesScrapFirstAndRaisesPrice()
    {
        Game.Start();
        // Zeroed so the reward outcome does not depend on that chance.
        Game.Setting<float>("Zalvalor.SeparateVoidDonation", "Rewards", "QualityChancePercent").Value = 0;
        Game.Give(Game.A, "ScrapWhiteSuppressed", 3);
        Game.Give(Game.A, "BleedOnHitVoid", 3);
        Game.EnterBazaar();
        Assert.Equal(Interactability.Available, Host.Interact(Game.A, Game.VoidAltar));
        // First price is 2: scrap goes 3 to 1, and Void items go 3 to 4 after one Void reward.
        AssertHeld(1, 4);
        Assert.Equal(Interactability.Disabled, Host.Interact(Game.A, Game.VoidAltar));
        Assert.True(PriceSigns.IsHiddenFor(Game.VoidAltar, Game.A));
        AssertHeld(1, 4);
        Game.EnterBazaar();
        Assert.Equal(Interactability.Available, Host.Interact(Game.A, Game.VoidAltar));
        // Price 4 on the next visit: the last scrap is taken, then 3 Void items, so 4 minus 3 plus
        // the reward leaves 2.
        AssertHeld(0, 2);
        Game.EnterBazaar();
        Assert.Equal(Interactability.ConditionsNotMet, Host.Interact(Game.A, Game.VoidAltar));
        AssertHeld(0, 2);
        Game.Give(Game.A, "ScrapWhiteSuppressed", 6);
        Run run = Run.instance;
        // Emptying all four Void drop lists leaves no possible reward, so the donation must take
        // nothing even with 6 scrap on hand.
        foreach (var list in new[] { run.availableVoidTier1DropList, run.availableVoidTier2DropList, run.availableVoidTier3DropList, run.availableVoidBossDropList }) list.Clear();
        Host.Interact(Game.A, Game.VoidAltar);
        AssertHeld(6, 2);
        Assert.Contains(LogOutput.Lines, line => line.Contains("No enabled Void rewards; no items were taken."));
    }

    /// <summary>A4: each connection sees its own cost and text on both altars and their signs; the host sees its own on the shared purchase.</summary>
    [Fact]
    public void EachPlayerSeesOwnPrices()
    {
        Game.DonateAtBothAltars();
        Host.Seconds(1);
        foreach ((PlayerCharacterMasterController player, int voidCost, int yellowCost) in new[] { (Game.A, 4, 5), (Game.B, 2, 3) })
        {
            // The Void context text carries its own colour tag, while the yellow text has none.
            AssertSeen(player, voidCost, "<color=#FF7ACD>Donate " + voidCost + " Void scrap/items (scrap first)</color>", "Void Donation Altar", "ZALVALOR_VOID_PRICE_SIGN");
            AssertSeen(player, yellowCost, "Donate " + yellowCost + " yellow items for 1 yellow item", "NEWT_STATUE_NAME", "BAZAAR_PRICE_SIGN");
        }
        // The shared purchase costs match the first entry's prices, not the other player's.
        Assert.Equal((4, 5), (Game.VoidAltar.GetComponent<PurchaseInteraction>().cost, Game.YellowAltar.GetComponent<PurchaseInteraction>().cost));
    }

    /// <summary>A5: the Void sign hologram shows the void price text in white; the yellow sign keeps its own.</summary>
    [Fact]
    public void VoidSignHologramShowsVoidPriceText()
    {
        Game.Start();
        Game.EnterBazaar();
        TMPro.TMP_Text voidText = Hologram("ZALVALOR_VOID_PRICE_SIGN"), yellowText = Hologram("BAZAAR_PRICE_SIGN");
        // The text mesh colour stays white so the colour tag inside the text decides the shown
        // colour.
        Assert.Equal(("<color=#FF7ACD>2 Void scrap/items</color>", Color.white), (voidText.text, voidText.color));
        Assert.Equal(("3 Item(s)", Color.yellow), (yellowText.text, yellowText.color));
    }

    /// <summary>A12: each allowed player is shown a void-tier reward; a player who donated is shown none.</summary>
    [Fact]
    public void RewardDisplayShowsVoidPreviewWhileAllowed()
    {
        Game.Start();
        Game.Give(Game.A, "ScrapWhiteSuppressed", 2);
        Game.EnterBazaar();
        // The same collection is read again after the interaction, so its entries must reflect
        // later updates.
        var shown = Game.VoidAltar.GetComponent<DonationRewardDisplay>().Shown;
        Assert.True(IsVoid(shown[Game.A]) && IsVoid(shown[Game.B]));
        Host.Interact(Game.A, Game.VoidAltar);
        // After donating, that master's entry is cleared to PickupIndex.none rather than removed.
        Assert.Equal(PickupIndex.none, shown[Game.A]);
    }
}
