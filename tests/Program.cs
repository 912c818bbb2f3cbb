/*
 * Runs the scenario named by the first argument in a process started by Game.RunAlone, with only
 * the donation plugins loaded, and returns at once when there is no argument. "no-quality" forces
 * a 100% quality chance, donates at both altars and prints the chat log for the caller to check.
 */
using BepInEx.Logging;
using System;

/// <summary>Scenarios that need a process of their own, where no ItemQualities assembly was ever loaded.</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0) return 0;
        LogOutput.Echo = true;
        Game.Start(typeof(BazaarIsMyHaven.Main), typeof(EvmeTec.VoidDonation));
        if (args[0] == "no-quality")
        {
            Game.Setting<float>("Zalvalor.SeparateVoidDonation", "Rewards", "QualityChancePercent").Value = 100f;
            Game.Give(Game.A, "Knurl", 3);
            Game.Give(Game.A, "BleedOnHitVoid", 2);
            Game.EnterBazaar();
            Host.Interact(Game.A, Game.YellowAltar);
            Host.Interact(Game.A, Game.VoidAltar);
            foreach (string line in RoR2.Chat.log) Console.WriteLine(line);
        }
        return 0;
    }
}
