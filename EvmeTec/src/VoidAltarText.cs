/*
 * Relabels the price hologram of the void donation altar. MarkPriceSign sets a marker display-name
 * token on the purchase interaction of each sign seer tied to the altar. The hologram-content hook
 * then tags content built for that token with VoidPriceMarker. The text hook rewrites tagged
 * holograms after each stock update. Hook and Unhook add and remove both handlers together.
 */
using RoR2;
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using On;
using BazaarIsMyHaven;

namespace EvmeTec
{
    public sealed class VoidPriceMarker : MonoBehaviour { }

    public static class VoidAltarText
    {
        private const string Marker = "ZALVALOR_VOID_PRICE_SIGN";

        public static void Hook()
        {
            On.RoR2.PurchaseInteraction.UpdateHologramContent += UpdateContent;
            On.RoR2.CostHologramContent.FixedUpdate += UpdateText;
        }

        public static void Unhook()
        {
            On.RoR2.PurchaseInteraction.UpdateHologramContent -= UpdateContent;
            On.RoR2.CostHologramContent.FixedUpdate -= UpdateText;
        }

        public static void MarkPriceSign(GameObject altar)
        {
            FieldInfo signsField = typeof(PriceSigns).GetField("signs", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (PriceSigns signs in UnityEngine.Object.FindObjectsOfType<PriceSigns>())
            {
                foreach (object entry in (IEnumerable)signsField.GetValue(signs))
                {
                    Type entryType = entry.GetType();
                    if ((GameObject)entryType.GetField("terminal", BindingFlags.Public | BindingFlags.Instance).GetValue(entry) != altar)
                    {
                        continue;
                    }

                    NetworkIdentity seer = (NetworkIdentity)entryType.GetField("seer", BindingFlags.Public | BindingFlags.Instance).GetValue(entry);
                    // Uses the Network-prefixed setter, the synced form of displayNameToken, so
                    // the marker token is set through the networked property.
                    seer.GetComponent<PurchaseInteraction>().NetworkdisplayNameToken = Marker;
                }
            }
        }

        private static void UpdateContent(On.RoR2.PurchaseInteraction.orig_UpdateHologramContent orig, PurchaseInteraction self, GameObject content, Transform viewer)
        {
            orig(self, content, viewer);
            // The marker component is added only once; the check stops repeated content updates
            // from adding more.
            if (self.displayNameToken == Marker && content && !content.GetComponent<VoidPriceMarker>())
            {
                content.AddComponent<VoidPriceMarker>();
            }
        }

        private static void UpdateText(On.RoR2.CostHologramContent.orig_FixedUpdate orig, CostHologramContent self)
        {
            // Runs after the original so that the stock text is overwritten on every fixed update.
            orig(self);
            if (self.GetComponent<VoidPriceMarker>() && self.targetTextMesh)
            {
                self.targetTextMesh.text = "<color=#FF7ACD>" + self.displayValue + " Void scrap/items</color>";
                // White leaves the color to the rich-text tag in the string.
                self.targetTextMesh.color = Color.white;
            }
        }
    }
}
