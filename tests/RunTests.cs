/*
 * Tests the scrapper's options for void items and the two donation price ladders saved in the run
 * file under Keys. Saved reads player A's count by taking a fresh save, so each assert sees what a
 * save at that moment would hold. The PairRows test plugin hooks option generation to append a
 * plain CorrosiveCore row and a temporary one to every picker.
 */
using EvmeTec;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

public class RunTests
{
    private static readonly string[] Keys = { "Zalvalor.VoidDonations", "Zalvalor.YellowDonationPrices" };

    /// <summary>A6: a scrapper offers owned plain void items (no scrap, no plain row for a quality copy, another mod's temporary row kept) and pays suppressed scrap; other pickers and clients keep their lists.</summary>
    [Fact]
    public void ScrapperTakesVoidItems()
    {
        // PairRows is added so every picker's list carries its two extra rows.
        Game.Start(Game.AllPlugins.Prepend(typeof(PairRows)).ToArray());
        Game.Give(Game.A, "BleedOnHitVoid", 2);
        Game.Give(Game.A, "CorrosiveCoreRare", 1);
        Game.Give(Game.A, "ScrapWhiteSuppressed", 1);
        var scrapper = new GameObject("Scrapper");
        scrapper.AddComponent<ScrapperController>();
        // The scrap row and the plain CorrosiveCore row are dropped, since A holds only a quality
        // copy; the temporary row from PairRows stays.
        Assert.Equal(new[] { "CorrosiveCore", "BleedOnHitVoid", "CorrosiveCoreRare" }, Offered(scrapper));
        // Choice 1 is BleedOnHitVoid: one copy goes and one white suppressed scrap is paid,
        // bringing the scrap to 2.
        scrapper.GetComponent<PickupPickerController>().SubmitChoice(1);
        Assert.Equal(new[] { 1, 2 }, new[] { Game.Count(Game.A, "BleedOnHitVoid"), Game.Count(Game.A, "ScrapWhiteSuppressed") });
        // Void tiers map to suppressed scrap by colour, and boss void items pay red.
        Assert.Equal(new[] { "ScrapGreenSuppressed", "ScrapRedSuppressed", "ScrapRedSuppressed" },
            new[] { ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.VoidBoss }.Select(tier => Name(PickupCatalog.FindScrapIndexForItemTier(tier))));
        string[] kept = { "CorrosiveCore", "CorrosiveCore" };
        // A picker that is not a scrapper keeps PairRows' two rows unchanged.
        Assert.Equal(kept, Offered(new GameObject("Picker")));
        // With the server inactive, as on a client, the scrapper list is left as generated.
        NetworkServer.active = false;
        Assert.Equal(kept, Offered(scrapper));
    }

    /// <summary>A10: a saved run restores both price ladders; data of another type is ignored; negative counts load as zero.</summary>
    [Fact]
    public void SavedRunRestoresPrices()
    {
        Game.DonateAtBothAltars();
        ProperSave.SaveFile file = Host.SaveRun();
        Host.LoadRun(file);
        Game.EnterBazaar();
        // After one donation at each altar and a reload, A is sent the next price on each ladder.
        Assert.Equal(new[] { 4, 5 }, new[] { Game.VoidAltar, Game.YellowAltar }.Select(altar => altar.GetComponent<DonationPriceView>().sent[Game.A.networkUser.connectionToClient].cost));
        // Data of another type is ignored, so the counts of 1 from the donations stay.
        foreach (string key in Keys) file.ModdedData[key] = "other";
        file.Load();
        Assert.Equal(new[] { 1, 1 }, Keys.Select(Saved));
        // A negative count loads as 0.
        foreach (string key in Keys) file.ModdedData[key] = new Dictionary<string, int> { [VoidDonation.Key(Game.A)] = -3 };
        Host.LoadRun(file);
        Assert.Equal(new[] { 0, 0 }, Keys.Select(Saved));
    }

    /// <summary>A11: an additive load keeps the visit, a single load allows one more donation; a run's end and a new run clear both ladders.</summary>
    [Fact]
    public void ResetsClearLaddersAndVisits()
    {
        Game.DonateAtBothAltars();
        // An additive load keeps the Bazaar visit, so the altar stays disabled after A's donation.
        Host.LoadScene("overlay", LoadSceneMode.Additive);
        Assert.Equal(Interactability.Disabled, Host.Interact(Game.A, Game.VoidAltar));
        // A single scene load starts a new visit and allows one more Void donation, making the
        // counts 2 and 1.
        Game.EnterBazaar();
        Assert.Equal(Interactability.Available, Host.Interact(Game.A, Game.VoidAltar));
        Assert.Equal(new[] { 2, 1 }, Keys.Select(Saved));
        ProperSave.SaveFile file = Host.SaveRun();
        // Ending the run clears both ladders; loading the earlier file and then starting a new run
        // leaves them at 0.
        Host.EndRun();
        Assert.Equal(new[] { 0, 0 }, Keys.Select(Saved));
        file.Load();
        Host.StartRun();
        Assert.Equal(new[] { 0, 0 }, Keys.Select(Saved));
    }

    /// <summary>
    /// Returns 0 when A has no entry.
    /// </summary>
    private static int Saved(string key) => ((Dictionary<string, int>)Host.SaveRun().ModdedData[key]).GetValueOrDefault(VoidDonation.Key(Game.A));

    private static string Name(PickupIndex pickup) => ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickup).itemIndex).name;

    private static string[] Offered(GameObject picker)
    {
        // Reuses the scrapper's controller or adds one to a plain object, then interacts as A to
        // generate the options.
        PickupPickerController controller = picker.GetComponent<PickupPickerController>() ?? picker.AddComponent<PickupPickerController>();
        Host.Interact(Game.A, picker);
        return controller.options.Select(option => Name(option.pickup.pickupIndex)).ToArray();
    }

    [BepInEx.BepInPlugin("Tests.PairRows", "PairRows", "1.0.0")]
    private class PairRows : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Appends two CorrosiveCore rows to every generated list, the second after the pickup is
        /// marked temporary.
        /// </summary>
        private void Awake() => On.RoR2.PickupPickerController.GetGeneratedOptionsFromInteractor += (orig, self, activator) =>
        {
            var pickup = new UniquePickup(PickupCatalog.FindPickupIndex(Game.Item("CorrosiveCore")));
            List<PickupPickerController.Option> options = orig(self, activator);
            options.Add(new PickupPickerController.Option { available = true, pickup = pickup });
            pickup.isTempItem = true;
            options.Add(new PickupPickerController.Option { available = true, pickup = pickup });
            return options;
        };
    }
}
