/*
 * Gives each reward unit from the yellow donation altar a configurable chance to become a
 * higher-quality variant, using an item-quality catalog found by reflection. The constructor binds
 * the chance setting and looks up the catalog's methods. Only if the pickup lookups exist does it
 * patch BazaarDonate's interaction handler, so that Apply runs on the reward dictionary right
 * after payment. DonationQualityRoll turns two random numbers into a tier, or into -1 for no
 * upgrade. PermanentCount relies on static lookups that the constructor fills, so it returns raw
 * counts until a DonationQuality has found the catalog.
 */
using BazaarIsMyHaven;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EvmeTec
{
    public static class DonationQualityRoll
    {
        public static int Select(double chancePercent, double chanceRoll, double tierRoll)
        {
            // The chance is clamped to 0..100 and scaled to 0..1; NaN, or any roll at or above
            // that value, gives -1. With the default of 5, a roll of 0.03 passes and 0.05 fails.
            // At 0 no roll passes, and at 100 every roll below 1 passes.
            if (double.IsNaN(chancePercent) || chanceRoll >= Math.Max(0, Math.Min(100, chancePercent)) / 100)
            {
                return -1;
            }
            // The thresholds give 70%, 20%, 8% and 2%. For example, a tierRoll of 0.95 is below
            // 0.98 but not below 0.90, so it gives tier 2.
            return tierRoll < .70 ? 0 : tierRoll < .90 ? 1 : tierRoll < .98 ? 2 : 3;
        }
    }

    public sealed class DonationQuality : IDisposable
    {
        /// <summary>
        /// These are static so that PermanentCount can use them without an instance. The
        /// constructor sets them.
        /// </summary>
        private static MethodInfo itemQuality;
        private static MethodInfo itemVariant;
        private static Type qualityEnum;
        private readonly ConfigEntry<float> chance;
        private readonly ManualLogSource log;
        private readonly System.Random random = new System.Random();
        private MethodInfo getQuality;
        private MethodInfo withQuality;
        private Type tierType;
        private ILHook yellowHook;
        /// <summary>
        /// Limits Apply's failure warning to one log line per instance.
        /// </summary>
        private bool warned;

        public static int PermanentCount(Inventory inventory, ItemIndex index)
        {
            int count = inventory.GetItemCountPermanent(index);
            // The raw permanent count is returned when the catalog is absent, or when the item is
            // already a quality variant (its tier is not -1).
            if (itemQuality == null || itemVariant == null || Convert.ToInt32(itemQuality.Invoke(null, new object[] { index })) != -1)
            {
                return count;
            }
            // For a base item, the permanent count of each distinct variant for tiers 0 to 3 is
            // subtracted. If the base index reports 5 and one variant holds 2, the result is 3.
            // Math.Max keeps the result at zero or above.
            for (int tier = 0; tier < 4; tier++)
            {
                ItemIndex variant = (ItemIndex)itemVariant.Invoke(null, new object[] { index, Enum.ToObject(qualityEnum, tier) });
                if (variant != ItemIndex.None && variant != index)
                {
                    count -= inventory.GetItemCountPermanent(variant);
                }
            }
            return Math.Max(0, count);
        }

        public DonationQuality(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            chance = config.Bind("Rewards", "QualityChancePercent", 5f,
                new ConfigDescription(
                    "Chance per donated reward item to gain quality. Both altars. Quality levels: 70% Uncommon, 20% Rare, 8% Epic, 2% Legendary. Requires the Quality mod.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The first loaded assembly that exposes ItemQualities.QualityCatalog supplies every
            // lookup; the search stops there.
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < loaded.Length; i++)
            {
                Assembly assembly = loaded[i];
                Type catalog = assembly.GetType("ItemQualities.QualityCatalog");
                if (catalog == null)
                {
                    continue;
                }
                tierType = assembly.GetType("ItemQualities.QualityTier");
                getQuality = catalog.GetMethod("GetQualityTier", new Type[] { typeof(PickupIndex) });
                withQuality = catalog.GetMethod("GetPickupIndexOfQuality", new Type[] { typeof(PickupIndex), tierType });
                itemQuality = catalog.GetMethod("GetQualityTier", new Type[] { typeof(ItemIndex) });
                itemVariant = catalog.GetMethod("GetItemIndexOfQuality", new Type[] { typeof(ItemIndex), tierType });
                qualityEnum = tierType;
                break;
            }
            // Only the two pickup lookups decide whether the patch is installed. The item lookups
            // serve PermanentCount alone.
            if (getQuality == null || withQuality == null)
            {
                log.LogWarning("Quality mod API unavailable; donation rewards remain ordinary.");
            }
            else
            {
                yellowHook = new ILHook(typeof(BazaarDonate).GetMethod("PurchaseInteraction_OnInteractionBegin",
                    BindingFlags.NonPublic | BindingFlags.Instance), PatchYellow);
                log.LogInfo("Both donation altars have a " + chance.Value + "% quality chance per reward item.");
            }
        }

        private void PatchYellow(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The insertion point is right after the first call to Helper.PayCost, so rewards are
            // rerolled only once payment has been taken on that path.
            if (!cursor.TryGotoNext(MoveType.After, instruction =>
            {
                Mono.Cecil.MethodReference method = instruction.Operand as Mono.Cecil.MethodReference;
                return method != null && method.DeclaringType.FullName == "BazaarIsMyHaven.Helper" && method.Name == "PayCost";
            }))
            {
                throw new InvalidOperationException("Yellow donation payment call not found.");
            }
            // Local 3 is taken to be the reward dictionary. Its type is checked first, so a
            // changed method body throws instead of passing the wrong local to Apply.
            VariableDefinition rewards = il.Body.Variables[3];
            if (rewards.VariableType.FullName != "System.Collections.Generic.Dictionary`2<RoR2.PickupIndex,System.Int32>")
            {
                throw new InvalidOperationException("Yellow reward local changed; expected BazaarIsMyHaven 5.3.0.");
            }
            cursor.Emit(OpCodes.Ldloc, rewards);
            // Loads that dictionary and passes it to this instance's Apply, which edits it in
            // place.
            cursor.EmitDelegate<Action<Dictionary<PickupIndex, int>>>(Apply);
        }

        public void Apply(Dictionary<PickupIndex, int> rewards)
        {
            // Runs on the server only. Nothing happens when the chance is zero or less, the
            // rewards are null, or the pickup lookup is missing.
            if (!NetworkServer.active || rewards == null || withQuality == null || chance.Value <= 0f)
            {
                return;
            }
            try
            {
                Dictionary<PickupIndex, int> adjusted = new Dictionary<PickupIndex, int>();
                foreach (KeyValuePair<PickupIndex, int> reward in rewards)
                {
                    PickupDef definition = PickupCatalog.GetPickupDef(reward.Key);
                    // Only item pickups whose quality tier is -1 are rolled. Non-item pickups,
                    // unknown pickups and existing variants keep their index.
                    bool plain = definition != null && definition.itemIndex != ItemIndex.None &&
                        Convert.ToInt32(getQuality.Invoke(null, new object[] { reward.Key })) == -1;
                    // Each unit rolls on its own, so 3 of one item can split into, for example, 2
                    // plain and 1 at tier 1.
                    for (int unit = 0; unit < reward.Value; unit++)
                    {
                        PickupIndex replacement = reward.Key;
                        int tier = plain ? DonationQualityRoll.Select(chance.Value, random.NextDouble(), random.NextDouble()) : -1;
                        if (tier >= 0)
                        {
                            PickupIndex candidate = (PickupIndex)withQuality.Invoke(null,
                                new object[] { reward.Key, Enum.ToObject(tierType, tier) });
                            // If the variant is missing from the pickup catalog, the unit stays as
                            // the original pickup.
                            if (candidate != PickupIndex.none && PickupCatalog.GetPickupDef(candidate) != null)
                            {
                                replacement = candidate;
                            }
                        }
                        int count;
                        adjusted.TryGetValue(replacement, out count);
                        adjusted[replacement] = count + 1;
                    }
                }
                // The caller's dictionary is rewritten in place rather than replaced, because the
                // patched method keeps using that same object through its local.
                rewards.Clear();
                foreach (KeyValuePair<PickupIndex, int> reward in adjusted)
                {
                    rewards.Add(reward.Key, reward.Value);
                }
            }
            catch (Exception problem)
            {
                // The loop fills only the separate dictionary, so an exception thrown during
                // rolling leaves the original reward entries in place.
                if (!warned)
                {
                    warned = true;
                    log.LogWarning("Quality roll failed; keeping original donation reward. " + problem);
                }
            }
        }

        public void Dispose()
        {
            if (yellowHook != null)
            {
                yellowHook.Dispose();
            }
        }
    }
}
