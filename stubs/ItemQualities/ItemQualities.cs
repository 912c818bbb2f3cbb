// Stand-in for the ItemQualities mod: quality groups of four tiered copies of an item, made during
// the game's content load, a catalog of them, and quality copies counted under their base item too.
using BepInEx;
using ItemQualities.ContentManagement;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ItemQualities
{
    public enum QualityTier { None = -1, Uncommon, Rare, Epic, Legendary }

    [BepInPlugin("com.Gorakh.ItemQualities", "ItemQualities", "0.8.5")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            QualityCatalog.groups.Clear();
            QualityCatalog.Availability.available = false;
            QualityCatalog.Availability.pending = null;
            QualityContentManager.Reset();
            ContentManager.loadSteps.Add(QualityContentManager.Load);
            RoR2Application.onLoad += QualityCatalog.Build;
            On.RoR2.Inventory.GetItemCountPermanent_ItemIndex += CountCopies;
            On.RoR2.Inventory.GetItemCountEffective_ItemIndex += CountCopies;
        }

        /// <summary>A base item's count includes its quality copies.</summary>
        private static int CountCopies(On.RoR2.Inventory.orig_GetItemCount orig, Inventory self, ItemIndex index)
        {
            int count = orig(self, index);
            ItemQualityGroup group = QualityCatalog.GroupOf(index);
            if (group != null && group.BaseItemIndex == index)
                for (QualityTier tier = QualityTier.Uncommon; tier <= QualityTier.Legendary; tier++)
                    if (group.GetItemIndex(tier) != ItemIndex.None) count += orig(self, group.GetItemIndex(tier));
            return count;
        }
    }

    public class ItemQualityGroup : ScriptableObject
    {
        public ItemDef BaseItem;
        public readonly ItemDef[] Variants = new ItemDef[4];
        public ItemIndex BaseItemIndex => BaseItem ? BaseItem.itemIndex : ItemIndex.None;
        public ItemIndex GetItemIndex(QualityTier tier) =>
            tier == QualityTier.None ? BaseItemIndex : Variants[(int)tier] ? Variants[(int)tier].itemIndex : ItemIndex.None;
    }

    public static class QualityCatalog
    {
        internal static readonly List<ItemQualityGroup> groups = new List<ItemQualityGroup>();

        internal static ItemQualityGroup GroupOf(ItemIndex index) =>
            groups.Find(g => g.BaseItemIndex == index || Array.Exists(g.Variants, v => v && v.itemIndex == index));

        public static QualityTier GetQualityTier(ItemIndex index)
        {
            ItemQualityGroup group = GroupOf(index);
            return group == null || index == group.BaseItemIndex ? QualityTier.None : (QualityTier)Array.FindIndex(group.Variants, v => v && v.itemIndex == index);
        }
        public static QualityTier GetQualityTier(PickupIndex pickup) => GetQualityTier(PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None);
        public static ItemIndex GetItemIndexOfQuality(ItemIndex index, QualityTier tier)
        {
            ItemQualityGroup group = GroupOf(index);
            return group == null ? (tier == QualityTier.None ? index : ItemIndex.None) : group.GetItemIndex(tier);
        }
        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickup, QualityTier tier) =>
            PickupCatalog.FindPickupIndex(GetItemIndexOfQuality(PickupCatalog.GetPickupDef(pickup)?.itemIndex ?? ItemIndex.None, tier));

        internal static void Build()
        {
            Availability.available = true;
            Action callbacks = Availability.pending;
            Availability.pending = null;
            callbacks?.Invoke();
        }

        public static class Availability
        {
            internal static bool available;
            internal static Action pending;
            public static void CallWhenAvailable(Action callback)
            {
                if (available) callback();
                else pending += callback;
            }
        }
    }
}

namespace ItemQualities.ContentManagement
{
    public delegate IEnumerator LoadContentAsyncDelegate(QualityContentLoadArgs args);

    public static class QualityContentManager
    {
        public static event LoadContentAsyncDelegate LoadContentAsync;
        internal static void Reset() => LoadContentAsync = null;

        /// <summary>Makes the game's own items' groups, runs every handler, then adds the quality copies to the game's items.</summary>
        internal static IEnumerator Load()
        {
            var args = new QualityContentLoadArgs();
            foreach (ItemDef item in RoR2Application.baseItems) if (!item.ContainsTag(ItemTag.Scrap)) args.CreateItemQualityGroup(item);
            if (LoadContentAsync != null)
                foreach (LoadContentAsyncDelegate handler in LoadContentAsync.GetInvocationList()) yield return handler(args);
            foreach (ItemDef variant in args.made) ContentAddition.AddItemDef(variant);
        }
    }

    public class QualityContentLoadArgs
    {
        internal readonly List<ItemDef> made = new List<ItemDef>();

        /// <summary>Makes the four quality copies of an item: its name plus the tier name, with ITEM_NAME_TIER tokens.</summary>
        public ItemQualityGroup CreateItemQualityGroup(ItemDef item)
        {
            ItemQualityGroup group = ScriptableObject.CreateInstance<ItemQualityGroup>();
            group.name = item.name + "QualityGroup";
            group.BaseItem = item;
            for (QualityTier tier = QualityTier.Uncommon; tier <= QualityTier.Legendary; tier++)
            {
                ItemDef variant = ScriptableObject.CreateInstance<ItemDef>();
                variant.name = item.name + tier;
                string token = "ITEM_" + item.name.ToUpperInvariant() + "_" + tier.ToString().ToUpperInvariant();
                variant.nameToken = item.nameToken;
                variant.pickupToken = token + "_PICKUP";
                variant.descriptionToken = token + "_DESC";
                variant.tier = item.tier;
                variant.tags = item.tags;
                variant.canRemove = item.canRemove;
                variant.isConsumed = item.isConsumed;
                variant.hidden = true;
                group.Variants[(int)tier] = variant;
                made.Add(variant);
            }
            QualityCatalog.groups.Add(group);
            return group;
        }
    }
}

namespace ItemQualities.Utilities.Extensions
{
    public static class QualityTierExtensions { }
}
