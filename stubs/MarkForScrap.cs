// Stand-in for the MarkForScrap mod: items a player marked are scrapped all at once at a scrapper,
// and a counter on the inventory keeps how many marked copies it holds.
using BepInEx;
using MonoMod.RuntimeDetour;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace MarkForScrap
{
    [BepInPlugin("com.eviegc.MarkForScrap", "MarkForScrap", "1.1.0")]
    public class MarkForScrapPlugin : BaseUnityPlugin
    {
        private void Awake() => On.RoR2.Interactor.PerformInteraction += Interactor_PerformInteraction;

        private void Interactor_PerformInteraction(On.RoR2.Interactor.orig_PerformInteraction orig, Interactor self, GameObject interactableObject)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this, orig, self, interactableObject)) return;
            orig(self, interactableObject);
            CharacterBody body = self.GetComponent<CharacterBody>();
            if (!interactableObject || !interactableObject.GetComponent<ScrapperController>() || !body || !body.inventory) return;
            InventoryScrapCounter counter = body.inventory.GetComponent<InventoryScrapCounter>();
            if (!counter) return;
            ItemIndex[] marked = counter.marked.ToArray();
            for (int i = 0; i < marked.Length; i++)
            {
                int count = body.inventory.GetItemCountPermanent(marked[i]);
                if (count <= 0 || !Utils.ItemUtils.IsScrappable(marked[i])) continue;
                PickupDef scrap = PickupCatalog.GetPickupDef(PickupCatalog.FindScrapIndexForItemTier(ItemCatalog.GetItemDef(marked[i]).tier));
                if (scrap == null) continue;
                body.inventory.RemoveItemPermanent(marked[i], count);
                body.inventory.GiveItemPermanent(scrap.itemIndex, count);
            }
            counter.marked.Clear();
            counter.SyncScrapCountWithInventory();
        }
    }

    public class InventoryScrapCounter : MonoBehaviour
    {
        public readonly HashSet<ItemIndex> marked = new HashSet<ItemIndex>();
        public int scrapCount;

        public void SyncScrapCountWithInventory()
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), this)) return;
            Inventory inventory = GetComponent<Inventory>();
            ItemIndex[] items = marked.ToArray();
            int total = 0;
            for (int i = 0; i < items.Length; i++) total += inventory.GetItemCountPermanent(items[i]);
            scrapCount = total;
        }
    }
}

namespace MarkForScrap.Utils
{
    public static class ItemUtils
    {
        /// <summary>Removable, not world-unique, not scrap, and of a tier a scrapper takes.</summary>
        public static bool IsScrappable(ItemIndex index)
        {
            if (Detours.Enter(MethodBase.GetCurrentMethod(), null, index)) return (bool)Detours.Result;
            ItemDef def = ItemCatalog.GetItemDef(index);
            if (def == null) return false;
            return def.canRemove && !def.ContainsTag(ItemTag.WorldUnique) && !def.ContainsTag(ItemTag.Scrap) && (def.tier <= ItemTier.Tier3 || def.tier == ItemTier.Boss);
        }
    }
}
