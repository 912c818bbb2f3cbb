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
        return 0;
    }
}
