using BepInEx.Bootstrap;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EvmeTec
{
    /// <summary>
    /// Saves data with the run when ProperSave is loaded, and hands it back once a saved run has
    /// been loaded. Without ProperSave nothing is registered.
    /// </summary>
    public static class ModCompatibilityProperSave
    {
        public static void Register(string key, Func<object> save, Action<object> load)
        {
            if (!Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ProperSave"))
            {
                return;
            }
            Subscribe(key, save, load);
        }

        // Kept apart so ProperSave's types are only touched when it is loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Subscribe(string key, Func<object> save, Action<object> load)
        {
            ProperSave.SaveFile.OnGatherSaveData += delegate(Dictionary<string, object> data)
            {
                data[key] = save();
            };
            ProperSave.Loading.OnLoadingEnded += delegate(ProperSave.SaveFile file)
            {
                if (file.ModdedData.TryGetValue(key, out object value))
                {
                    load(value);
                }
            };
        }
    }
}
