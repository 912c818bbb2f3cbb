/*
 * Adds a second, Void-only donation altar to the Bazaar beside the yellow altar from
 * BazaarIsMyHaven and runs its transaction on the host. Awake wires up the config, an IL patch for
 * the yellow altar's position, purchase hooks, run and scene events, and save registration. Update
 * polls once a second and spawns the altar once per visit. Interactability gates who may use it,
 * and Interact charges items through DonationLedger. ledger prices the Void altar and yellowLedger
 * the yellow one; both reset per run and per scene load.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BazaarIsMyHaven;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EvmeTec
{
    [BepInPlugin("Zalvalor.SeparateVoidDonation", "Separate Void Donation", "1.8.0")]
    [BepInDependency("Def.BazaarIsMyHaven", "5.3.0")]
    [BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class VoidDonation : BaseUnityPlugin
    {
        private YellowDonationPrices yellowPricing;
        private DonationQuality qualityRewards;
        private BazaarPaymentFix paymentFix;
        /// <summary>
        /// Void altar counts, priced from a base of 2.
        /// </summary>
        private readonly DonationLedger ledger = new();
        /// <summary>
        /// Yellow altar counts, shared with YellowDonationPrices and saved under their own key.
        /// </summary>
        private readonly DonationLedger yellowLedger = new();
        private readonly System.Random random = new();
        /// <summary>
        /// The spawned Void altar; cleared on each single scene load and at run end.
        /// </summary>
        private GameObject altar;
        private GameObject prefab;
        /// <summary>
        /// Set before the spawn attempt, so a failed spawn is not retried until the next scene
        /// load.
        /// </summary>
        private bool attempted;
        /// <summary>
        /// Unscaled-time throttle so Update scans for the yellow altar at most once per second.
        /// </summary>
        private float nextCheck;
        private ConfigEntry<bool> customPlacement;
        private ConfigEntry<Vector3> yellowPosition;
        private ConfigEntry<Vector3> voidPosition;
        private ILHook placementHook;

        private void Awake()
        {
            paymentFix = new BazaarPaymentFix();
            VoidScrapSupport.Hook();
            VoidAltarText.Hook();
            yellowPricing = new YellowDonationPrices(yellowLedger);
            qualityRewards = new DonationQuality(Config, Logger);
            customPlacement = Config.Bind("Placement", "UseSavedPositions", false,
                "Use positions saved with Page Down in the Bazaar. Applies next visit.");
            yellowPosition = Config.Bind("Placement", "YellowPosition", Vector3.zero,
                "World position for the yellow donation altar.");
            voidPosition = Config.Bind("Placement", "VoidPosition", Vector3.zero,
                "World position for the Void donation altar.");
            // The patch throws when its target is absent, so a mismatched BazaarIsMyHaven fails at
            // load rather than placing the altar wrongly.
            placementHook = new ILHook(typeof(BazaarIsMyHaven.BazaarDonate)
                .GetMethod("SpawnDonateAltar", BindingFlags.Instance | BindingFlags.NonPublic),
                PatchYellowPosition);
            On.RoR2.PurchaseInteraction.OnInteractionBegin += Interact;
            On.RoR2.PurchaseInteraction.GetInteractability += Interactability;
            Run.onRunStartGlobal += RunStarted;
            Run.onRunDestroyGlobal += RunEnded;
            SceneManager.sceneLoaded += SceneLoaded;
            // Saves return copies, so donations made after a save do not change the saved data.
            ModCompatibilityProperSave.Register("Zalvalor.VoidDonations", Save, Load);
            ModCompatibilityProperSave.Register("Zalvalor.YellowDonationPrices", delegate()
            {
                return new Dictionary<string, int>(yellowLedger.RunCounts);
            }, delegate(object data)
            {
                LoadCounts(yellowLedger, data);
            });
            Logger.LogInfo("Donation prices: yellow starts at 3, Void at 2; +2 per personal use; one per visit, no run cap.");
        }

        /// <summary>
        /// Finds the first newobj of a three-argument Vector3 constructor in SpawnDonateAltar and,
        /// right after it, swaps in the saved yellow position while UseSavedPositions is on.
        /// </summary>
        private void PatchYellowPosition(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, delegate(Instruction instruction)
            {
                MethodReference constructor = instruction.Operand as MethodReference;
                return instruction.OpCode == OpCodes.Newobj && constructor != null
                    && constructor.DeclaringType.FullName == "UnityEngine.Vector3"
                    && constructor.Parameters.Count == 3;
            }))
                throw new InvalidOperationException("Could not find yellow altar spawn position; this add-on requires BazaarIsMyHaven 5.3.0.");
            cursor.EmitDelegate<Func<Vector3, Vector3>>(delegate(Vector3 original)
            {
                return customPlacement.Value ? yellowPosition.Value : original;
            });
        }

        /// <summary>
        /// Runs every frame from Update. On Page Down, the host in the Bazaar saves both altar
        /// positions around the first local body. It raycasts up to 8 units down from 2 units above
        /// the feet onto world geometry. Example: floor (0,0,0), right (1,0,0) gives yellow
        /// (-3.5,0,0) and void (3.5,0,0).
        /// </summary>
        private void SavePlacementAtHost()
        {
            if (!Input.GetKeyDown(KeyCode.PageDown)) return;
            if (!NetworkServer.active)
            {
                Chat.AddMessage("Only the host can place the donation altars.");
                return;
            }
            if (SceneManager.GetActiveScene().name != "bazaar")
            {
                Chat.AddMessage("Enter the Bazaar before placing the donation altars.");
                return;
            }

            CharacterBody body = null;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.cachedBody)
                {
                    body = user.cachedBody;
                    break;
                }
            }
            if (!body)
            {
                Chat.AddMessage("Could not find your character. Spawn in, then press Page Down again.");
                Logger.LogWarning("Page Down received, but no local character was available.");
                return;
            }

            if (!Physics.Raycast(body.footPosition + Vector3.up * 2f, Vector3.down,
                out RaycastHit floor, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                Chat.AddMessage("Stand near the floor, then press Page Down again.");
                return;
            }

            Vector3 right = Vector3.ProjectOnPlane(body.transform.right, Vector3.up).normalized;
            // A near-vertical right vector projects to almost zero; world x keeps the altars
            // apart.
            if (right.sqrMagnitude < 0.5f) right = Vector3.right;
            yellowPosition.Value = floor.point - right * 3.5f;
            voidPosition.Value = floor.point + right * 3.5f;
            customPlacement.Value = true;
            Config.Save();
            Chat.AddMessage("Both altar positions saved, 7 metres apart. Re-enter the Bazaar to apply (console: next_stage bazaar).");
            Logger.LogInfo("Saved altar positions: yellow=" + yellowPosition.Value + ", void=" + voidPosition.Value);
        }
        private void RunStarted(Run run) { ledger.NewRun(); yellowLedger.NewRun(); attempted = false; }
        /// <summary>
        /// Dropping the altar reference stops a later Update or hook from using a destroyed object.
        /// </summary>
        private void RunEnded(Run run) { ledger.NewRun(); yellowLedger.NewRun(); altar = null; attempted = false; }
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Additive loads are not new visits; only single loads clear visit marks and delay the
            // next spawn check by one second.
            if (mode != LoadSceneMode.Single) return;
            ledger.NewVisit(); yellowLedger.NewVisit(); altar = null; attempted = false; nextCheck = Time.unscaledTime + 1f;
        }
        private object Save() { return new Dictionary<string, int>(ledger.RunCounts); }
        private void Load(object data) { LoadCounts(ledger, data); }
        /// <summary>
        /// Ignores data of any other type. Otherwise it replaces the counts and clamps negatives to
        /// 0, leaving visit marks alone.
        /// </summary>
        private static void LoadCounts(DonationLedger target, object data)
        {
            Dictionary<string, int> counts = data as Dictionary<string, int>; if (counts == null) return;
            target.RunCounts.Clear();
            foreach (KeyValuePair<string, int> entry in counts) target.RunCounts[entry.Key] = Math.Max(0, entry.Value);
        }
        public static string Key(PlayerCharacterMasterController player)
        {
            // Builds the ledger key from all three id parts, so players are told apart even when
            // one part matches.
            var id = player.networkUser.id; return $"{id.value}/{id.strValue}/{id.subId}";
        }
        /// <summary>
        /// False for a null player, a player without a network user, or one who already donated
        /// this visit.
        /// </summary>
        private bool Allowed(PlayerCharacterMasterController player)
        { return player && player.networkUser && ledger.CanDonate(Key(player)); }
        private static bool IsVoid(ItemTier tier) { return tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss; }
        /// <summary>
        /// Maps item index to permanent count. Scrap always qualifies; other items must be
        /// removable and Void tier. Disabled items and zero counts are left out, so every value is
        /// positive.
        /// </summary>
        private static Dictionary<int, int> Eligible(Inventory inventory)
        {
            Dictionary<int, int> counts = new Dictionary<int, int>();
            foreach (ItemIndex index in ItemCatalog.allItems)
            {
                ItemDef def = ItemCatalog.GetItemDef(index); if (def == null) continue;
                if (!VoidScrapSupport.IsScrap(index) && (!IsVoid(def.tier) || !def.canRemove)) continue;
                if (inventory.IsItemDisabled(index)) continue;
                int count = DonationQuality.PermanentCount(inventory, index);
                if (count > 0) counts[(int)index] = count;
            }
            return counts;
        }
        private void Update()
        {
            SavePlacementAtHost();
            // Clients, spawned altars and already-attempted visits return before the throttle is
            // reset.
            if (!NetworkServer.active || !Run.instance || attempted || altar || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f; if (SceneManager.GetActiveScene().name != "bazaar") return;
            PurchaseInteraction existing = null;
            foreach (PurchaseInteraction candidate in UnityEngine.Object.FindObjectsOfType<PurchaseInteraction>())
                if (candidate.displayNameToken == "NEWT_STATUE_NAME") { existing = candidate; break; }
            // No yellow altar yet leaves attempted false, so the next check looks again.
            if (!existing) return;
            DonationPriceView.Attach(existing.gameObject, yellowLedger, false);
            DonationPriceView.AttachSigns(existing.gameObject, yellowLedger, false);
            attempted = true;
            try
            {
                if (!prefab) prefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/DeepVoidPortalBattery/DeepVoidPortalBattery.prefab").WaitForCompletion();
                // Without saved positions, the Void altar sits 7 units to the yellow altar's right
                // with the same rotation.
                Vector3 position = customPlacement.Value ? voidPosition.Value
                    : existing.transform.position + existing.transform.right * 7f;
                altar = UnityEngine.Object.Instantiate(prefab, position, existing.transform.rotation);
                var purchase = altar.GetComponent<PurchaseInteraction>();
                // Cost is zero so the game's cost system charges nothing; Interact takes the items
                // itself.
                purchase.Networkcost = 0; purchase.NetworkcostType = CostTypeIndex.None;
                purchase.NetworkdisplayNameToken = "<color=#FF7ACD>Void Donation Altar (scrap first)</color>";
                purchase.NetworkcontextToken = "<color=#FF7ACD>Donate Void scrap/items (scrap first)</color>";
                purchase.Networkavailable = true;
                // The per-player availability component used by DisableFor.
                altar.AddComponent<BazaarIsMyHaven.InstancedPurchase>().original.available = true;
                DonationPriceView.Attach(altar, ledger, true);
                DonationRewardDisplay.Apply(altar, Preview);
                NetworkServer.Spawn(altar); VoidSignalBeam.Remove(altar);
                PriceSigns.Apply(altar, altar.transform.TransformPoint(new Vector3(1.5534f, 1.1769f, -0.1835f)), altar.transform.rotation * Quaternion.Euler(0f, 270f, 0f), 2, CostTypeIndex.WhiteItem);
                VoidAltarText.MarkPriceSign(altar);
                DonationPriceView.AttachSigns(altar, ledger, true);
                // Players already recorded this visit see the altar disabled from the start.
                foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                    if (player && player.networkUser && !Allowed(player)) DisableFor(player);
                Logger.LogInfo("Spawned separate Void altar beside the yellow altar.");
            }
            catch (Exception exception) { Logger.LogError(exception); if (altar) NetworkServer.Destroy(altar); altar = null; }
        }
        /// <summary>
        /// Merges the four Void drop lists, keeps only Void-tier item pickups, and picks one
        /// uniformly per list entry. Returns null with no run or no choice, which makes Interact
        /// take nothing.
        /// </summary>
        private Dictionary<PickupIndex, int> Reward()
        {
            if (!Run.instance) return null;
            var choices = new List<PickupIndex>();
            choices.AddRange(Run.instance.availableVoidTier1DropList);
            choices.AddRange(Run.instance.availableVoidTier2DropList);
            choices.AddRange(Run.instance.availableVoidTier3DropList);
            choices.AddRange(Run.instance.availableVoidBossDropList);
            choices.RemoveAll(pickup => { var def = PickupCatalog.GetPickupDef(pickup); var item = def == null ? null : ItemCatalog.GetItemDef(def.itemIndex); return item == null || !IsVoid(item.tier); });
            if (choices.Count == 0) return null;
            var reward = new Dictionary<PickupIndex, int>();
            reward.Add(choices[random.Next(choices.Count)], 1);
            return reward;
        }
        /// <summary>
        /// Feeds DonationRewardDisplay; players who cannot donate get no preview.
        /// </summary>
        private Dictionary<PickupIndex, int> Preview(PlayerCharacterMasterController player)
        { return Allowed(player) ? Reward() : null; }
        /// <summary>
        /// Needs a live altar. It marks the player's instance unavailable, refreshes their view and
        /// hides the price signs for them.
        /// </summary>
        private void DisableFor(PlayerCharacterMasterController player)
        {
            var instanced = altar.GetComponent<BazaarIsMyHaven.InstancedPurchase>(); instanced.GetOrCreate(player).available = false;
            InstancedPurchases.UpdatePlayer(altar, player); PriceSigns.HideFor(altar, player);
        }
        /// <summary>
        /// Only changes the answer on the host for this altar. Disabled means the player is unknown
        /// or has donated this visit; ConditionsNotMet means too few eligible items. Example: after
        /// one donation the price is 4, and counts {1,3} reach Available on the second stack.
        /// </summary>
        private Interactability Interactability(On.RoR2.PurchaseInteraction.orig_GetInteractability orig, PurchaseInteraction self, Interactor activator)
        {
            if (!NetworkServer.active || !altar || self.gameObject != altar) return orig(self, activator);
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            var player = body && body.master ? body.master.playerCharacterMasterController : null;
            if (!Allowed(player)) return RoR2.Interactability.Disabled;
            if (!body.inventory) return RoR2.Interactability.ConditionsNotMet;
            int price = ledger.Price(Key(player), 2);
            long eligible = 0;
            foreach (var count in Eligible(body.inventory).Values)
            {
                eligible += count;
                if (eligible >= price) return RoR2.Interactability.Available;
            }
            return RoR2.Interactability.ConditionsNotMet;
        }
        /// <summary>
        /// Other objects go to the original handler; this altar never does. The order matters: plan
        /// payment, pick a reward, then remove items, record the donation and give the reward. A
        /// failed plan or an empty reward pool returns before anything is taken.
        /// </summary>
        private void Interact(On.RoR2.PurchaseInteraction.orig_OnInteractionBegin orig, PurchaseInteraction self, Interactor activator)
        {
            if (!altar || self.gameObject != altar) { orig(self, activator); return; }
            // This mod owns the entire transaction. Never call the original
            // shared donation code, which would remove or reward from both altars.
            if (!NetworkServer.active) return;
            CharacterBody body = activator ? activator.GetComponent<CharacterBody>() : null;
            var player = body && body.master ? body.master.playerCharacterMasterController : null;
            if (!body || !body.inventory || !Allowed(player)) return;
            // Base price; ledger.Price adds 2 per earlier donation this run, matching
            // Interactability.
            const int price = 2;
            Dictionary<int, int> counts = Eligible(body.inventory);
            HashSet<int> scrap = new HashSet<int>();
            foreach (int index in counts.Keys) if (VoidScrapSupport.IsScrap((ItemIndex)index)) scrap.Add(index);
            List<int> payment = DonationLedger.PlanScrapFirst(counts, scrap, random, ledger.Price(Key(player), price));
            // Null means too few eligible items at the current price.
            if (payment == null) return;
            Dictionary<PickupIndex, int> reward = Reward(); if (reward == null) { Logger.LogWarning("No enabled Void rewards; no items were taken."); return; }
            qualityRewards.Apply(reward);
            foreach (int index in payment) body.inventory.RemoveItemPermanent((ItemIndex)index, 1);
            ledger.Record(Key(player));
            // Pickups appear 6 units above the altar.
            BazaarIsMyHaven.Helper.GivePickups(body, reward, altar.transform.position + Vector3.up * 6f, false);
            DisableFor(player);
            var display = altar.GetComponent<DonationRewardDisplay>(); if (display) display.ShowNextReward(player);
            Logger.LogInfo("Void donation completed; player's run count = " + ledger.RunCounts[Key(player)]);
        }
        /// <summary>
        /// Disposes the helpers and hooks and unsubscribes every handler that Awake added.
        /// </summary>
        private void OnDestroy()
        {
            if (yellowPricing != null) yellowPricing.Dispose();
            if (qualityRewards != null) qualityRewards.Dispose();
            if (paymentFix != null) paymentFix.Dispose();
            VoidAltarText.Unhook();
            VoidScrapSupport.Unhook();
            if (placementHook != null) placementHook.Dispose();
            On.RoR2.PurchaseInteraction.OnInteractionBegin -= Interact;
            On.RoR2.PurchaseInteraction.GetInteractability -= Interactability;
            Run.onRunStartGlobal -= RunStarted; Run.onRunDestroyGlobal -= RunEnded;
            SceneManager.sceneLoaded -= SceneLoaded;
        }
    }
}
