/*
 * Lets a scrapper accept void items and maps void tiers to the suppressed scrap items.
 * ScrapForTier picks a suppressed scrap family for each void tier. The picker hook rebuilds the
 * scrapper's void rows from the activator's permanent inventory, counting base items net of
 * quality variants through DonationQuality.PermanentCount. IsScrap recognises those scrap items
 * and their quality-suffixed names. Hook and Unhook attach and detach both handlers together.
 */
using BepInEx;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using On;

namespace EvmeTec
{
    public static class VoidScrapSupport
    {
        public static bool IsScrap(ItemIndex item)
        {
            ItemDef definition = ItemCatalog.GetItemDef(item);
            if (definition == null)
            {
                return false;
            }

            // Each family matches five names, the bare name plus four quality suffixes, for 15
            // names in all. An item missing from the catalog is not scrap.
            string[] families =
            {
                "ScrapWhiteSuppressed",
                "ScrapGreenSuppressed",
                "ScrapRedSuppressed",
            };
            for (int index = 0; index < families.Length; index++)
            {
                string family = families[index];
                if (definition.name == family ||
                    definition.name == family + "Uncommon" ||
                    definition.name == family + "Rare" ||
                    definition.name == family + "Epic" ||
                    definition.name == family + "Legendary")
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsVoid(ItemTier tier)
        {
            // All four void tiers count, VoidBoss included.
            return tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss;
        }

        public static void Hook()
        {
            On.RoR2.PickupPickerController.GetGeneratedOptionsFromInteractor += Options;
            On.RoR2.PickupCatalog.FindScrapIndexForItemTier += ScrapForTier;
        }

        public static void Unhook()
        {
            On.RoR2.PickupPickerController.GetGeneratedOptionsFromInteractor -= Options;
            On.RoR2.PickupCatalog.FindScrapIndexForItemTier -= ScrapForTier;
        }

        private static PickupIndex ScrapForTier(On.RoR2.PickupCatalog.orig_FindScrapIndexForItemTier orig, ItemTier tier)
        {
            if (IsVoid(tier))
            {
                // VoidTier1 maps to white, VoidTier2 to green, and both VoidTier3 and VoidBoss map
                // to red.
                string family = tier == ItemTier.VoidTier1 ? "ScrapWhiteSuppressed" :
                    tier == ItemTier.VoidTier2 ? "ScrapGreenSuppressed" : "ScrapRedSuppressed";
                ItemIndex scrap = ItemCatalog.FindItemIndex(family);
                // If that suppressed scrap is not registered, the stock lookup answers instead.
                if (scrap != ItemIndex.None)
                {
                    return PickupCatalog.FindPickupIndex(scrap);
                }
            }

            return orig(tier);
        }

        private static List<PickupPickerController.Option> Options(
            On.RoR2.PickupPickerController.orig_GetGeneratedOptionsFromInteractor orig,
            PickupPickerController self,
            Interactor activator)
        {
            List<PickupPickerController.Option> options = orig(self, activator);
            // Only scrapper pickers on the server are changed; every other picker gets the stock
            // list.
            if (!NetworkServer.active || self.GetComponent<ScrapperController>() == null || activator == null)
            {
                return options;
            }

            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (body == null || body.inventory == null || body.inventory.inventoryDisabled)
            {
                return options;
            }
            // ScrapForTier only maps a tier whose scrap is registered, so the list is left alone
            // unless all three suppressed scraps exist.
            if (ItemCatalog.FindItemIndex("ScrapWhiteSuppressed") == ItemIndex.None ||
                ItemCatalog.FindItemIndex("ScrapGreenSuppressed") == ItemIndex.None ||
                ItemCatalog.FindItemIndex("ScrapRedSuppressed") == ItemIndex.None)
            {
                return options;
            }

            // Drops permanent void rows the activator no longer holds under that exact index once
            // variants are subtracted. Temporary and rental rows stay.
            options.RemoveAll(delegate(PickupPickerController.Option option)
            {
                PickupDef definition = PickupCatalog.GetPickupDef(option.pickup.pickupIndex);
                ItemDef item = definition == null ? null : ItemCatalog.GetItemDef(definition.itemIndex);
                return item && IsVoid(item.tier) && !option.pickup.isTempItem && !option.pickup.isRental &&
                    DonationQuality.PermanentCount(body.inventory, item.itemIndex) < 1;
            });
            // Adds a row for each removable, non-scrap, enabled void item held permanently at
            // least once.
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef item = ItemCatalog.GetItemDef(index);
                if (!item || !IsVoid(item.tier) || !item.canRemove ||
                    item.ContainsTag(ItemTag.Scrap) || item.ContainsTag(ItemTag.PriorityScrap) ||
                    body.inventory.IsItemDisabled(index) || DonationQuality.PermanentCount(body.inventory, index) < 1)
                {
                    continue;
                }

                PickupIndex pickup = PickupCatalog.FindPickupIndex(index);
                if (pickup == PickupIndex.none)
                {
                    continue;
                }

                bool exists = options.Exists(delegate(PickupPickerController.Option option)
                {
                    return option.pickup.pickupIndex == pickup && !option.pickup.isTempItem && !option.pickup.isRental;
                });

                // Leave existing modded pair options untouched to preserve
                // their quality/upgrade relationships; only add a clean row.
                if (!exists)
                {
                    // New rows are plain permanent pickups marked as available.
                    options.Add(new PickupPickerController.Option { available = true, pickup = new UniquePickup(pickup) });
                }
            }

            return options;
        }
    }
}
