// Stand-in for R2API: content additions that the game's content load picks up, prefab clones,
// language strings and the stat hook that bodies raise when they recalculate.
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace R2API
{
    public static class ContentAddition
    {
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static readonly List<GameObject> projectiles = new List<GameObject>();
        public static bool AddBuffDef(BuffDef buffDef) { buffDefs.Add(buffDef); return true; }
        public static bool AddItemDef(ItemDef itemDef) { itemDefs.Add(itemDef); return true; }
        public static bool AddProjectile(GameObject projectile) { projectiles.Add(projectile); return true; }
        internal static void Reset() { buffDefs.Clear(); itemDefs.Clear(); projectiles.Clear(); }
    }

    public static class PrefabAPI
    {
        /// <summary>A new prefab copied from the given one, under a new name.</summary>
        public static GameObject InstantiateClone(GameObject original, string newName, bool registerNetwork = true)
        {
            GameObject clone = EngineLoop.ClonePrefab(original);
            clone.name = newName;
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs { public float damageMultAdd; }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;
        internal static void Raise(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);
        internal static void Reset() => GetStatCoefficients = null;
    }
}
