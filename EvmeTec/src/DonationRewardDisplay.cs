using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvmeTec
{
    /// <summary>
    /// Shows each player one reward the altar can give them (a donation draws its reward afresh). The preview function returns
    /// null for a player who may not donate, and that player is shown nothing.
    /// </summary>
    public sealed class DonationRewardDisplay : MonoBehaviour
    {
        private Func<PlayerCharacterMasterController, Dictionary<PickupIndex, int>> preview;

        /// <summary>
        /// The pickup shown to each player; PickupIndex.none when nothing is shown.
        /// </summary>
        public readonly Dictionary<PlayerCharacterMasterController, PickupIndex> Shown = new();

        public static DonationRewardDisplay Apply(GameObject altar, Func<PlayerCharacterMasterController, Dictionary<PickupIndex, int>> preview)
        {
            DonationRewardDisplay display = altar.AddComponent<DonationRewardDisplay>();
            display.preview = preview;
            return display;
        }

        private void Start()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                ShowNextReward(player);
            }
        }

        public void ShowNextReward(PlayerCharacterMasterController player)
        {
            if (!player || preview == null)
            {
                return;
            }
            PickupIndex shown = PickupIndex.none;
            Dictionary<PickupIndex, int> reward = preview(player);
            if (reward != null)
            {
                foreach (PickupIndex pickup in reward.Keys)
                {
                    shown = pickup;
                    break;
                }
            }
            Shown[player] = shown;
        }
    }
}
