using RoR2;
using System;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the host for the tests: a fresh game with the plugins, a run and two players.</summary>
public static class Game
{
    public static readonly Type[] AllPlugins = { typeof(ProperSave.ProperSavePlugin), typeof(BazaarIsMyHaven.Main), typeof(ItemQualities.ItemQualitiesPlugin),
        typeof(vanillaVoid.vanillaVoidPlugin), typeof(MarkForScrap.MarkForScrapPlugin), typeof(EvmeTec.VoidDonation), typeof(SelraNor.Plugin) };

    public static PlayerCharacterMasterController A, B;

    public static void Start(params Type[] plugins)
    {
        Host.LoadPlugins(plugins.Length > 0 ? plugins : AllPlugins);
        Host.StartRun();
        A = Host.AddPlayer("A");
        B = Host.AddPlayer("B");
    }

    public static ItemIndex Item(string name) => ItemCatalog.FindItemIndex(name);
    public static void Give(PlayerCharacterMasterController player, string name, int count) => player.master.inventory.GiveItemPermanent(Item(name), count);
    public static int Count(PlayerCharacterMasterController player, string name) => player.master.inventory.GetItemCountPermanent(Item(name));

    /// <summary>Enters the Bazaar and waits until the Void altar can appear.</summary>
    public static void EnterBazaar()
    {
        Host.LoadScene("bazaar");
        Host.Seconds(1.5f);
    }

    /// <summary>A fresh game in which player A donates once at each altar of the first Bazaar visit.</summary>
    public static void DonateAtBothAltars()
    {
        Start();
        Give(A, "BleedOnHitVoid", 10);
        Give(A, "Knurl", 10);
        EnterBazaar();
        Host.Interact(A, VoidAltar);
        Host.Interact(A, YellowAltar);
    }

    public static GameObject Altar(string token) =>
        UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>().FirstOrDefault(p => p.displayNameToken.Contains(token))?.gameObject;
    public static GameObject VoidAltar => Altar("Void Donation Altar");
    public static GameObject YellowAltar => Altar("NEWT_STATUE_NAME");

    public static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string guid, string section, string key) =>
        BepInEx.Bootstrap.Chainloader.PluginInfos[guid].Instance.Config.Bind<T>(section, key, default, "");

    /// <summary>Runs one of Program's scenarios in a process of its own and returns its output.</summary>
    public static string RunAlone(string scenario)
    {
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Game).Assembly.Location + "\" " + scenario) { RedirectStandardOutput = true, RedirectStandardError = true };
        using Process process = Process.Start(start);
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output);
        return output;
    }
}
