/*
 * Checks what the quality plugin registers: four tiered variants with their texts for each
 * vanillaVoid item and void scrap, consumed items keeping their tier, and the MarkForScrap hooks.
 * The ContentBreaker plugin loads after the quality plugin and runs a static action in its Awake.
 * This lets StartBroken alter content during startup, so a test can check the resulting error or
 * exception. Each test calls Start itself and so begins from a fresh game.
 */
using BepInEx;
using BepInEx.Logging;
using ItemQualities;
using MarkForScrap.Utils;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using static Game;
using Xunit;

public class QualityContentTests
{
    [BepInPlugin("Tests.ContentBreaker", "Content Breaker", "1.0.0")]
    [BepInDependency("Zalvalor.VanillaVoidQuality")]
    public class ContentBreaker : BaseUnityPlugin
    {
        /// <summary>
        /// Static because the plugin loader, not the test, creates the instance; it must be set
        /// before Start, which StartBroken does.
        /// </summary>
        public static Action Break;
        private void Awake() => Break();
    }

    private static void StartBroken(Action breaking)
    {
        ContentBreaker.Break = breaking;
        Start(AllPlugins.Append(typeof(ContentBreaker)).ToArray());
    }

    private static ItemDef Def(string name) => ItemCatalog.GetItemDef(Item(name));

    /// <summary>
    /// Appends tiers 0 to 3 to the name, checks that each variant reports its own tier, and returns
    /// its pickup text then its description text, eight strings in all.
    /// </summary>
    private static string[] VariantTexts(string name) => Enumerable.Range(0, 4).SelectMany(tier =>
    {
        ItemDef variant = Def(name + (QualityTier)tier);
        Assert.Equal((QualityTier)tier, QualityCatalog.GetQualityTier(variant.itemIndex));
        return new[] { Language.GetString(variant.pickupToken), Language.GetString(variant.descriptionToken) };
    }).ToArray();

    /// <summary>
    /// Lists name=permanent+temporary for every item ever acquired, sorted by name and skipping
    /// items now at zero, so comparisons ignore acquisition order and emptied entries.
    /// </summary>
    private static string Held(Inventory inventory) => string.Join(" ", inventory.itemAcquisitionOrder.Select(ItemCatalog.GetItemDef).OrderBy(item => item.name)
        .Select(item => item.name + "=" + inventory.GetItemCountPermanent(item.itemIndex) + "+" + inventory.GetTempItemDecayValue(item.itemIndex)).Where(text => !text.EndsWith("=0+0")));

    /// <summary>B1: quality groups, tier tokens, validation log, network mod list; an error for a lost variant.</summary>
    [Fact]
    public void VanillaVoidItemsGetQualityVariants()
    {
        Start();
        // The private Description method gives each tier's text; index / 2 maps both strings of a
        // tier to the same call.
        MethodInfo description = typeof(SelraNor.Plugin).GetMethod("Description", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (string name in new[] { "AbyssalAdze", "ClockworkMechanism", "EnhancementVials", "ExtraterrestrialExhaust", "CryoCanister", "VoidShell", "CorrosiveCore",
            "CrystalLotus", "ExeBlade", "DashQuill", "VoidFin", "LensOrrery", "ConsumedClockworkMechanism", "EmptyVials", "ShatteredVials" })
            Assert.Equal(Enumerable.Range(0, 8).Select(index => "{0}\n<sprite name=\"Quality\"> " + description.Invoke(null, new object[] { name, index / 2 })), VariantTexts(name));
        // 72 is four variants for each of 18 groups.
        Assert.Contains(LogOutput.Lines, line => line.Contains("18 groups, 72 quality variants"));
        Assert.Contains("Zalvalor.VanillaVoidQuality;0.1.0", NetworkModCompatibilityHelper.networkModList);

        // The added load step removes VoidFinEpic from R2API's item list when it runs, so one of
        // the 72 variants is absent at validation.
        StartBroken(() => ContentManager.loadSteps.Add(() =>
            new[] { ContentAddition.itemDefs.RemoveAll(item => item.name == "VoidFinEpic") }.GetEnumerator()));
        Assert.Contains("[Error:Vanilla Void Quality] Missing quality variant: VoidFin / Epic", LogOutput.Lines);
        Assert.Contains(LogOutput.Lines, line => line.Contains("18 groups, 71 quality variants"));
    }

    /// <summary>B2: void scrap names, texts and quality groups; a failed scrap load stops the content load.</summary>
    [Fact]
    public void VoidScrapIsNamedAndGetsQualityGroups()
    {
        Start();
        foreach (string colour in new[] { "White", "Green", "Red" })
        {
            ItemDef scrap = Def("Scrap" + colour + "Suppressed");
            Assert.Equal("Void Scrap (" + colour + ")", Language.GetString(scrap.nameToken));
            foreach (string token in new[] { scrap.pickupToken, scrap.descriptionToken }) Assert.StartsWith("Scrap from Void items.", Language.GetString(token));
            Assert.All(VariantTexts(scrap.name), text => Assert.Matches(@"^\{0\}\n.*Retains the quality", text));
        }

        // Removing the green suppressed scrap asset makes startup throw instead of carrying on
        // with a partial load.
        var failure = Assert.Throws<InvalidOperationException>(() => StartBroken(() => Addressables.assets.Remove("RoR2/DLC1/ScrapVoid/ScrapGreenSuppressed.asset")));
        Assert.Equal("Could not load Void Scrap item ScrapGreenSuppressed", failure.Message);
    }

    /// <summary>B4: mechanisms and vials keep qualities, permanent and temporary, when they break and come back.</summary>
    [Fact]
    public void ConsumedItemsKeepQuality()
    {
        Start();
        Inventory inventory = A.master.inventory;
        Give(A, "ClockworkMechanism", 1);
        Give(A, "ClockworkMechanismRare", 2);
        Give(A, "EnhancementVials", 1);
        Give(A, "EnhancementVialsEpic", 1);
        // Temporary copies are given alongside the permanent ones so both kinds of breakage are
        // checked.
        inventory.GiveItemTemp(Item("ClockworkMechanismLegendary"), 1);
        inventory.GiveItemTemp(Item("EnhancementVials"), 2);
        inventory.GiveItemTemp(Item("EnhancementVialsUncommon"), 1);
        string before = Held(inventory);

        // 80 damage from a new monster breaks the items: permanent copies become consumed or empty
        // ones, temporary copies consumed or shattered ones, each keeping its tier.
        Host.Hit(Host.AddMonster(Vector3.one), Host.Body(A), 80f);
        Assert.Equal("ConsumedClockworkMechanism=3+0 ConsumedClockworkMechanismLegendary=0+1 ConsumedClockworkMechanismRare=2+0 " +
            "EmptyVials=2+0 EmptyVialsEpic=1+0 ShatteredVials=0+2 ShatteredVialsUncommon=0+1", Held(inventory));
        // A new stage brings back the same items with the same tiers, permanent and temporary.
        Host.LoadScene("golemplains");
        Assert.Equal(before, Held(inventory));
    }

    /// <summary>B5: MarkForScrap takes void items and counts plain copies only; without it nothing is hooked.</summary>
    [Fact]
    public void MarkForScrapCountsPlainVoidItems()
    {
        Start();
        // These three edits each make a void item unscrappable, through canRemove, WorldUnique and
        // HAND_Blacklist; the expected array follows the names one to one, and scrap and unknown
        // names are refused too.
        Def("BleedOnHitVoid").canRemove = false;
        Def("TreasureCacheVoid").tags = new[] { ItemTag.WorldUnique };
        Def("MissileVoid").tags = new[] { ItemTag.HAND_Blacklist };
        Assert.Equal(new[] { true, false, false, false, true, false, false },
            new[] { "ElementalRingVoid", "BleedOnHitVoid", "TreasureCacheVoid", "MissileVoid", "Syringe", "ScrapWhite", "Unknown" }
            .Select(name => ItemUtils.IsScrappable(Item(name))));

        Give(A, "AbyssalAdze", 3);
        Give(A, "AbyssalAdzeEpic", 2);
        var counter = A.master.gameObject.AddComponent<MarkForScrap.InventoryScrapCounter>();
        // Only plain AbyssalAdze is marked, so the counter shows 3 and ignores the two Epic
        // copies.
        counter.marked.Add(Item("AbyssalAdze"));
        counter.SyncScrapCountWithInventory();
        Assert.Equal(3, counter.scrapCount);
        // Scrapping pays one white suppressed scrap per marked plain copy and leaves the Epic
        // copies untouched.
        Host.Body(A).GetComponent<Interactor>().AttemptInteraction(new GameObject().AddComponent<ScrapperController>().gameObject);
        Assert.Equal(3, Count(A, "ScrapWhiteSuppressed"));
        Assert.Equal(2, Count(A, "AbyssalAdzeEpic"));

        // Without MarkForScrap nothing is hooked, so a void item that was scrappable above is
        // refused.
        Start(AllPlugins.Where(plugin => plugin != typeof(MarkForScrap.MarkForScrapPlugin)).ToArray());
        Assert.False(ItemUtils.IsScrappable(Item("ElementalRingVoid")));
    }
}
