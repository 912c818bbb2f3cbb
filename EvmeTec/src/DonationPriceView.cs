/*
 * Replaces the price a donation altar's purchase view sends to each client with that player's
 * price from a DonationLedger. Attach installs the view on a terminal and points its
 * InstancedPurchase at it. AttachSigns does the same for each price-sign seer tied to an altar.
 * Per connection, Apply records the component's real cost and context token and then writes the
 * player's price and label, and Restore writes the recorded values back, so Apply must run before
 * Restore. On the server, LateUpdate also shows the host its own price and marks the private
 * fields dirty twice a second.
 */
using BazaarIsMyHaven;
using PerClientSync;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EvmeTec
{
    public sealed class DonationPriceView : InstancedPurchaseView
    {
        public DonationLedger Ledger;
        public bool VoidAltar;
        /// <summary>
        /// Set by Apply and read by Restore, so these values only mean something between those two
        /// calls.
        /// </summary>
        private int realCost;
        private string realContext;
        private bool usedBase;
        private float nextRefresh;

        /// <summary>
        /// The mask is bits 1, 3 and 4, which is 2 | 8 | 16 = 26. The same mask is used whenever
        /// the view marks itself dirty.
        /// </summary>
        public override uint PrivateBits { get { return 1u << 1 | 1u << 3 | 1u << 4; } }

        protected override void Apply(NetworkConnection connection)
        {
            realCost = Component.cost;
            realContext = Component.contextToken;
            // Saved so that Restore calls base.Restore only when base.Apply actually ran.
            usedBase = GetComponent<InstancedPurchase>() != null;
            if (usedBase)
            {
                base.Apply(connection);
            }
            ApplyPersonal(PerClient.GetPlayer(connection));
        }

        protected override void Restore()
        {
            if (usedBase)
            {
                base.Restore();
            }
            Component.cost = realCost;
            Component.contextToken = realContext;
        }

        private void ApplyPersonal(PlayerCharacterMasterController player)
        {
            // Without a ledger or a networked player, the cost stays as it was already set, for
            // example by base.Apply.
            if (Ledger == null || !player || !player.networkUser)
            {
                return;
            }
            // Prices are kept per player key. The second argument is 2 for the void altar and 3
            // otherwise.
            int cost = Ledger.Price(VoidDonation.Key(player), VoidAltar ? 2 : 3);
            Component.cost = cost;
            Component.contextToken = VoidAltar ?
                "<color=#FF7ACD>Donate " + cost + " Void scrap/items (scrap first)</color>" :
                "Donate " + cost + " yellow items for 1 yellow item";
        }

        private void LateUpdate()
        {
            if (!NetworkServer.active || Ledger == null)
            {
                return;
            }
            // The first local user with a master controller gets their own price written into the
            // component. The break stops any later local user from overwriting it.
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedMasterController)
                {
                    ApplyPersonal(user.cachedMasterController);
                    break;
                }
            }
            // The resend uses unscaled time, so it keeps running every 0.5 s when the time scale
            // changes and ledger price changes still reach clients.
            if (Time.unscaledTime >= nextRefresh)
            {
                nextRefresh = Time.unscaledTime + 0.5f;
                SetDirtyForAll(PrivateBits);
            }
        }

        public static void Attach(GameObject target, DonationLedger ledger, bool isVoid)
        {
            // Returning here makes Attach idempotent when the view is already present.
            if (target.GetComponent<DonationPriceView>())
            {
                return;
            }
            InstancedPurchaseView vanilla = target.GetComponent<InstancedPurchaseView>();
            if (vanilla)
            {
                // The stock view is disabled so that it does not also write the cost for the same
                // object.
                vanilla.enabled = false;
            }
            DonationPriceView view = target.AddComponent<DonationPriceView>();
            view.Ledger = ledger;
            view.VoidAltar = isVoid;
            InstancedPurchase purchase = target.GetComponent<InstancedPurchase>();
            if (purchase)
            {
                // Sets the purchase's private purchaseView field to the new view so the purchase
                // uses it.
                typeof(InstancedPurchase).GetField("purchaseView", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(purchase, view);
            }
            view.SetDirtyForAll(view.PrivateBits);
        }

        public static void AttachSigns(GameObject altar, DonationLedger ledger, bool isVoid)
        {
            FieldInfo signsField = typeof(PriceSigns).GetField("signs", BindingFlags.Instance | BindingFlags.NonPublic);
            // Checks the private sign list of every PriceSigns in the scene. For each entry whose
            // terminal is this altar, the view is attached to that entry's seer object.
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
                    Attach(seer.gameObject, ledger, isVoid);
                }
            }
        }
    }
}
