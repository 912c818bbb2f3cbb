/*
 * Puts per-player ledger prices on the yellow donation altar, recognised by its NEWT_STATUE_NAME
 * display token, and limits each player to one reward. Detours on two private BazaarDonate
 * methods, plus an On hook on affordability, swap the interaction's cost to the player's ledger
 * price only for the length of the original call. A finally block restores the cost. A donation is
 * recorded in the ledger only when the interaction raised the player's reward count. Dispose
 * removes all three hooks.
 */
using BazaarIsMyHaven;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using On;

namespace EvmeTec
{
    public sealed class YellowDonationPrices : IDisposable
    {
        private readonly DonationLedger ledger;
        private readonly Hook interactionHook;
        private readonly Hook limitHook;

        public YellowDonationPrices(DonationLedger ledger)
        {
            this.ledger = ledger;
            interactionHook = new Hook(typeof(BazaarDonate).GetMethod(
                "PurchaseInteraction_OnInteractionBegin",
                BindingFlags.NonPublic | BindingFlags.Instance),
                new ReplacementInteraction(Interact));
            limitHook = new Hook(typeof(BazaarDonate).GetMethod(
                "CanGetReward",
                BindingFlags.NonPublic | BindingFlags.Instance),
                new ReplacementLimit(CanGetReward));
            On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor += Affordable;
        }

        private static bool IsYellow(PurchaseInteraction self)
        {
            // Runs on the server only. The yellow altar is recognised solely by its display-name
            // token.
            return NetworkServer.active && self && self.displayNameToken == "NEWT_STATUE_NAME";
        }

        private static PlayerCharacterMasterController Player(Interactor activator)
        {
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body && body.master ? body.master.playerCharacterMasterController : null;
        }

        private bool CanGetReward(OriginalLimit original, BazaarDonate donor, PlayerCharacterMasterController player)
        {
            // The original limit is never called. A player qualifies only while their RewardCount
            // is below 1, and a null player never qualifies.
            return player && Main.instance.GetPlayerStruct(player).RewardCount < 1;
        }

        private bool Affordable(On.RoR2.PurchaseInteraction.orig_CanBeAffordedByInteractor original, PurchaseInteraction self, Interactor activator)
        {
            PlayerCharacterMasterController player = IsYellow(self) ? Player(activator) : null;
            // A non-player activator, or a player without a network user, gets the stock check at
            // the stock cost.
            if (!player || !player.networkUser)
            {
                return original(self, activator);
            }

            int vanillaCost = self.cost;
            try
            {
                // The price argument 3 matches the one DonationPriceView uses for the yellow
                // altar. The finally block restores the shared cost even if the check throws.
                self.cost = ledger.Price(VoidDonation.Key(player), 3);
                return original(self, activator);
            }
            finally
            {
                self.cost = vanillaCost;
            }
        }

        private void Interact(OriginalInteraction original, BazaarDonate donor, On.RoR2.PurchaseInteraction.orig_OnInteractionBegin chained, PurchaseInteraction self, Interactor activator)
        {
            PlayerCharacterMasterController player = IsYellow(self) ? Player(activator) : null;
            if (!player || !player.networkUser)
            {
                original(donor, chained, self, activator);
                return;
            }

            PlayerStruct account = Main.instance.GetPlayerStruct(player);
            int before = account.RewardCount;
            int vanillaCost = self.cost;
            try
            {
                self.cost = ledger.Price(VoidDonation.Key(player), 3);
                original(donor, chained, self, activator);
                // A donation is recorded only if RewardCount reads higher after the call than
                // before, so attempts that grant no reward are not counted in the ledger.
                if (account.RewardCount > before)
                {
                    ledger.Record(VoidDonation.Key(player));
                }
            }
            finally
            {
                self.cost = vanillaCost;
            }
        }

        public void Dispose()
        {
            On.RoR2.PurchaseInteraction.CanBeAffordedByInteractor -= Affordable;
            interactionHook.Dispose();
            limitHook.Dispose();
        }

        /// <summary>
        /// Each signature mirrors its hooked method with the original method added as the first
        /// parameter, which is the form in which Hook calls a replacement.
        /// </summary>
        private delegate void OriginalInteraction(BazaarDonate donor, On.RoR2.PurchaseInteraction.orig_OnInteractionBegin original, PurchaseInteraction purchase, Interactor activator);
        private delegate bool OriginalLimit(BazaarDonate donor, PlayerCharacterMasterController player);
        private delegate void ReplacementInteraction(OriginalInteraction original, BazaarDonate donor, On.RoR2.PurchaseInteraction.orig_OnInteractionBegin chained, PurchaseInteraction purchase, Interactor activator);
        private delegate bool ReplacementLimit(OriginalLimit original, BazaarDonate donor, PlayerCharacterMasterController player);
    }
}
