// Stand-in for the ProperSave mod: a run's save file with each mod's data under its key, gathered
// when the run is saved and handed back once a loaded run has started.
using BepInEx;
using System;
using System.Collections.Generic;

namespace ProperSave
{
    [BepInPlugin("com.KingEnderBrine.ProperSave", "ProperSave", "2.11.0")]
    public class ProperSavePlugin : BaseUnityPlugin { }

    public class SaveFile
    {
        public readonly Dictionary<string, object> ModdedData = new Dictionary<string, object>();
        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        public static SaveFile Gather()
        {
            var file = new SaveFile();
            OnGatherSaveData?.Invoke(file.ModdedData);
            return file;
        }

        /// <summary>Hands this file to the mods, once the loaded run has started.</summary>
        public void Load() => Loading.Raise(this);
        internal static void Reset() { OnGatherSaveData = null; Loading.Reset(); }
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;
        internal static void Raise(SaveFile file) => OnLoadingEnded?.Invoke(file);
        internal static void Reset() => OnLoadingEnded = null;
    }
}
