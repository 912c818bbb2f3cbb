/*
 * Patches other plugins at runtime and adds per-body timers so void and consumable items behave
 * sensibly once they come in quality variants. BodyState runs on each character body: it tops up a
 * reflected dash counter whenever a refund buff rises, and on the server it pulses area effects
 * every half second. ScrapCompatibility hooks a scrap-marking plugin so void items count as
 * scrappable and their quality copies are not counted twice. It also registers quality groups for
 * the three void scraps. ConsumableSupport rewrites item give and remove calls inside named
 * consumer types, so quality tiers follow an item when it turns into its partner item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HG;
using ItemQualities;
using ItemQualities.ContentManagement;
using ItemQualities.Utilities.Extensions;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SelraNor
{
    /// <summary>
    /// Carries a bonus and an expiry time for whatever code attaches it; this file only declares
    /// it.
    /// </summary>
    public sealed class Vulnerable : MonoBehaviour { public float Bonus; public float Until; }
    /// <summary>
    /// Has no fields, so only its presence on a GameObject can matter.
    /// </summary>
    public sealed class DeliveryDone : MonoBehaviour {}

    /// <summary>
    /// Per-body state kept on the same GameObject as a CharacterBody; Awake caches the body, so the
    /// component must be added to an object that has one.
    /// </summary>
    public sealed class BodyState : MonoBehaviour
    {
        private CharacterBody body;
        public int HitsTaken, WoundedHits, AirRefunds;
        public float NextVial, NextOrrery, FrostUntil;
        public float FrostRadius = 6f;
        private float nextPulse, nextLotus;
        /// <summary>
        /// stage starts at -1 so the first ResetStage during a run always resets, while a call with
        /// no run (count -1) does nothing.
        /// </summary>
        private int stage = -1, seenRefunds;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            // Takes the refund buff count already present as the baseline, so stacks held at spawn
            // are not paid out again as refunds.
            seenRefunds = body ? body.GetBuffCount(Plugin.DashRefund) : 0;
        }

        /// <summary>
        /// Resets the per-stage hit counter once per stageClearCount value; repeated calls in the
        /// same stage return early. The WatchHits buff is only cleared on the server.
        /// </summary>
        public void ResetStage()
        {
            int count = Run.instance ? Run.instance.stageClearCount : -1;
            if (stage == count) return;
            stage = count;
            HitsTaken = 0;
            if (NetworkServer.active && body) body.SetBuffCount(Plugin.WatchHits.buffIndex, 0);
        }

        private void FixedUpdate()
        {
            if (!body) return;
            // Runs on every peer, but only the peer with authority over the body edits the token,
            // since the dash counter it changes lives in that client's component.
            int refunds = body.GetBuffCount(Plugin.DashRefund);
            if (refunds > seenRefunds && body.hasAuthority)
            {
                Type quill = typeof(vanillaVoid.Items.ItemBase).Assembly.GetType("vanillaVoid.Items.DashQuill+AirdashToken");
                Component token = body.GetComponent(quill);
                if (token)
                {
                    Type t = token.GetType();
                    FieldInfo current = t.GetField("dashCurrent", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    FieldInfo max = t.GetField("dashMax", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    // Adds the number of new refund stacks to dashCurrent, capped at dashMax. For
                    // example, with seen 1, buff now 3, current 0 and max 2: min(2, 0 + 2) = 2.
                    current.SetValue(token, Math.Min((int)max.GetValue(token), (int)current.GetValue(token) + refunds - seenRefunds));
                }
            }
            // The baseline is updated every tick, even without authority or when the buff drops,
            // so only later rises count as refunds.
            seenRefunds = refunds;
            if (!NetworkServer.active) return;
            // AirRefunds is cleared on every grounded server tick, not only on the half-second
            // pulse below.
            if (body.characterMotor && body.characterMotor.isGrounded) AirRefunds = 0;
            // Everything below runs on the server at most once every 0.5 seconds of fixed time.
            if (Time.fixedTime < nextPulse) return;
            nextPulse = Time.fixedTime + 0.5f;
            ResetStage();
            float frost = Plugin.Power(body, "CryoCanister");
            // The frost area is applied only while the item has power and FrostUntil lies in the
            // future. Otherwise, including when the item is not held, the radius goes back to 6
            // for the next activation.
            if (frost > 0f && FrostUntil > Time.fixedTime) Plugin.Area(body, body.corePosition, FrostRadius, frost * 0.5f, 1f);
            else FrostRadius = 6f;
            float lotus = Plugin.Power(body, "CrystalLotus");
            string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
            // Fires only in the five scenes listed and at most every 15 seconds. Because the check
            // sits inside the 0.5 s pulse, the real spacing is rounded up to a pulse boundary.
            if (lotus > 0f && Time.fixedTime >= nextLotus && (scene == "moon2" || scene == "limbo" || scene == "voidraid" || scene == "meridian" || scene == "artifactworld"))
            {
                nextLotus = Time.fixedTime + 15f;
                // The last argument grows with power but is capped at 10; for example, a lotus
                // power of 3 gives 5, and 9 or more gives 10.
                Plugin.Area(body, body.corePosition, 20f, 0f, Mathf.Min(10f, 2f + lotus));
            }
        }
    }

    /// <summary>
    /// Changes how a scrap-marking plugin treats void items, but only when that plugin is loaded.
    /// Every hook it creates goes into the caller's list, so disposing that list removes them all.
    /// </summary>
    internal static class ScrapCompatibility
    {
        private delegate bool OriginalScrappable(ItemIndex item);
        private delegate bool ReplacementScrappable(OriginalScrappable orig, ItemIndex item);

        public static void Install(List<IDisposable> hooks)
        {
            // Returns without hooking anything if no plugin with this GUID is present.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.eviegc.MarkForScrap", out PluginInfo markForScrap)) return;
            MethodInfo predicate = markForScrap.Instance.GetType().Assembly.GetType("MarkForScrap.Utils.ItemUtils").GetMethod("IsScrappable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Detours the plugin's static scrappable check through IsScrappable, which still gets
            // the original as a delegate for non-void items.
            hooks.Add(new Hook(predicate, (ReplacementScrappable)IsScrappable));
            foreach (string typeName in new[] { "MarkForScrap.InventoryScrapCounter", "MarkForScrap.MarkForScrapPlugin" })
                foreach (MethodInfo method in markForScrap.Instance.GetType().Assembly.GetType(typeName).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    if (method.Name == "SyncScrapCountWithInventory" || method.Name == "Interactor_PerformInteraction")
                        hooks.Add(new ILHook(method, il =>
                        {
                            ILCursor cursor = new ILCursor(il);
                            // Each call to GetItemCountPermanent(ItemIndex) in the two target
                            // methods is swapped for PhysicalCount. The inventory and index are
                            // already on the stack, so the delegate takes the same inputs and
                            // returns the same int.
                            while (cursor.TryGotoNext(MoveType.Before, instruction => instruction.Operand is Mono.Cecil.MethodReference reference
                                && reference.FullName == "System.Int32 RoR2.Inventory::GetItemCountPermanent(RoR2.ItemIndex)"))
                            {
                                cursor.Remove();
                                cursor.EmitDelegate<Func<Inventory, ItemIndex, int>>(PhysicalCount);
                            }
                        }));
        }

        /// <summary>
        /// For a base void item (quality tier None), subtracts the permanent counts of its quality
        /// variants from its own count. Quality variants and non-void items keep their raw count.
        /// For example, a count of 5 with variants holding 2 and 1 gives 2. The result is clamped
        /// at 0.
        /// </summary>
        private static int PhysicalCount(Inventory inventory, ItemIndex index)
        {
            int count = inventory.GetItemCountPermanent(index);
            ItemDef def = ItemCatalog.GetItemDef(index);
            if (!def || !IsVoid(def.tier) || QualityCatalog.GetQualityTier(index) != QualityTier.None) return count;
            for (int q = 0; q < 4; q++)
            {
                ItemIndex equivalent = QualityCatalog.GetItemIndexOfQuality(index, (QualityTier)q);
                // Skips tiers with no variant and tiers that map back to the same index, so the
                // item never subtracts itself.
                if (equivalent != index && equivalent != ItemIndex.None) count -= inventory.GetItemCountPermanent(equivalent);
            }
            return Math.Max(0, count);
        }

        /// <summary>
        /// An unknown index is never scrappable. Void items ignore the original rule and only need
        /// to be removable and carry neither blocking tag.
        /// </summary>
        private static bool IsScrappable(OriginalScrappable orig, ItemIndex index)
        {
            ItemDef def = ItemCatalog.GetItemDef(index);
            if (!def) return false;
            if (!IsVoid(def.tier)) return orig(index);
            return def.canRemove && !def.ContainsTag(ItemTag.WorldUnique) && !def.ContainsTag(ItemTag.HAND_Blacklist);
        }

        private static bool IsVoid(ItemTier tier) => tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss;

        /// <summary>
        /// Coroutine run while quality content loads. It loads the White, Green and Red void scrap
        /// defs in turn, waiting on each async load, and throws if any load fails or returns
        /// nothing.
        /// </summary>
        public static System.Collections.IEnumerator LoadContent(QualityContentLoadArgs args)
        {
            foreach (string colour in new[] { "White", "Green", "Red" })
            {
                string scrapName = "Scrap" + colour + "Suppressed";
                var load = Addressables.LoadAssetAsync<ItemDef>("RoR2/DLC1/ScrapVoid/" + scrapName + ".asset");
                yield return load;
                if (load.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded || !load.Result) throw new InvalidOperationException("Could not load Void Scrap item " + scrapName);
                ItemDef item = load.Result;
                string name = "Void Scrap (" + colour + ")";
                LanguageAPI.Add(item.nameToken, name);
                LanguageAPI.Add(item.pickupToken, "Scrap from Void items. Accepted by the Void donation altar.");
                LanguageAPI.Add(item.descriptionToken, "Scrap from Void items. The Void donation altar consumes scrap before useful items. Each scrap counts as one item, regardless of quality.");
                // Stores the new group under the scrap's asset name, the key other code uses to
                // find it in Plugin.Groups.
                Plugin.Groups[scrapName] = args.CreateItemQualityGroup(item);
                for (int tier = 0; tier < 4; tier++)
                {
                    // Builds one token per quality tier from the uppercased scrap name and tier
                    // name. The {0} in each text is filled with the base text by the formatter
                    // that uses these tokens.
                    string token = "ITEM_" + scrapName.ToUpperInvariant() + "_" + ((QualityTier)tier).ToString().ToUpperInvariant();
                    LanguageAPI.Add(token + "_PICKUP", "{0}\nRetains the quality of the scrapped item.");
                    LanguageAPI.Add(token + "_DESC", "{0}\n<sprite name=\"Quality\"> Retains the quality of the scrapped item. Quality does not multiply its donation value or guarantee a quality reward.");
                }
            }
        }
    }

    /// <summary>
    /// Remove and RemoveTemp record which quality tiers a consumer item lost. The next Give or
    /// GiveTemp on the same inventory hands the same split to the partner item, and every new
    /// remove or give drops any older record first.
    /// </summary>
    internal static class ConsumableSupport
    {
        /// <summary>
        /// Keyed weakly, so a pending transfer never keeps an Inventory alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, Transfer> pending = new ConditionalWeakTable<Inventory, Transfer>();
        /// <summary>
        /// Quantities slot 0 is the base item and slots 1 to 4 are quality tiers 0 to 3. Each slot
        /// is looked up with tier value slot - 1, so slot 0 uses -1.
        /// </summary>
        private sealed class Transfer { public string Source; public bool Temporary; public readonly float[] Quantities = new float[5]; }

        public static void Install(List<IDisposable> hooks)
        {
            // Patches every method with a body in the four named types, except Create*, property
            // getters, Init and Hooks.
            var consumers = typeof(vanillaVoid.Items.ItemBase).Assembly.GetTypes()
                .Where(type => type.Name == "ClockworkMechanism" || type.Name == "EnhancementVials" || type.Name == "EmptyVials" || type.Name == "ShatteredVials");
            foreach (Type consumer in consumers)
                foreach (MethodInfo method in consumer.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    if (method.GetMethodBody() != null && !method.Name.StartsWith("Create") && !method.Name.StartsWith("get_") && method.Name != "Init" && method.Name != "Hooks")
                        hooks.Add(new ILHook(method, Patch));
        }

        /// <summary>
        /// Walks each instruction. When a matching Inventory call is removed and a delegate emitted
        /// in its place, the cursor already sits past the new call, so the index only moves forward
        /// for instructions that are left alone.
        /// </summary>
        private static void Patch(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            while (cursor.Next != null)
            {
                if (!(cursor.Next.Operand is Mono.Cecil.MethodReference method) || method.DeclaringType.FullName != "RoR2.Inventory") { cursor.Index++; continue; }
                string name = method.Name;
                bool itemDef = method.Parameters.Count > 0 && method.Parameters[0].ParameterType.FullName == "RoR2.ItemDef";
                bool itemIndex = method.Parameters.Count > 0 && method.Parameters[0].ParameterType.FullName == "RoR2.ItemIndex";
                // GiveItem and GiveItemPermanent both go to Give, so plain GiveItem calls in these
                // methods become permanent grants.
                if ((itemDef || itemIndex) && method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "System.Int32" && (name == "RemoveItemPermanent" || name == "GiveItemPermanent" || name == "GiveItem"))
                {
                    cursor.Remove();
                    if (name == "RemoveItemPermanent")
                    {
                        if (itemDef) cursor.EmitDelegate<Action<Inventory, ItemDef, int>>(Remove);
                        else cursor.EmitDelegate<Action<Inventory, ItemIndex, int>>(Remove);
                    }
                    else
                    {
                        if (itemDef) cursor.EmitDelegate<Action<Inventory, ItemDef, int>>(Give);
                        else cursor.EmitDelegate<Action<Inventory, ItemIndex, int>>(Give);
                    }
                }
                else if (itemIndex && name == "GetTempItemDecayValue")
                {
                    cursor.Remove();
                    cursor.EmitDelegate<Func<Inventory, ItemIndex, float>>(TempValue);
                }
                else if (itemIndex && name == "RemoveItemTemp" && method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "System.Single")
                {
                    cursor.Remove();
                    cursor.EmitDelegate<Action<Inventory, ItemIndex, float>>(RemoveTemp);
                }
                else if (itemIndex && name == "GiveItemTemp" && method.Parameters.Count == 2 && method.Parameters[1].ParameterType.FullName == "System.Single")
                {
                    cursor.Remove();
                    cursor.EmitDelegate<Action<Inventory, ItemIndex, float>>(GiveTemp);
                }
                else cursor.Index++;
            }
        }

        /// <summary>
        /// Returns the key and group for an index that is the base item or any of the four quality
        /// variants of one of the five consumer groups. It returns null, with a null group, for
        /// anything else, including groups that were never registered.
        /// </summary>
        private static string Group(ItemIndex index, out ItemQualityGroup group)
        {
            foreach (var entry in Plugin.Groups)
            {
                if (entry.Key != "ClockworkMechanism" && entry.Key != "ConsumedClockworkMechanism" && entry.Key != "EnhancementVials" && entry.Key != "EmptyVials" && entry.Key != "ShatteredVials") continue;
                if (entry.Value.BaseItemIndex == index)
                {
                    group = entry.Value;
                    return entry.Key;
                }
                for (int q = 0; q < 4; q++) if (entry.Value.GetItemIndex((QualityTier)q) == index)
                    {
                        group = entry.Value;
                        return entry.Key;
                    }
            }
            group = null;
            return null;
        }

        /// <summary>
        /// Symmetric pairing: the two clockwork items go to each other, and full vials go to either
        /// empty or shattered vials and back.
        /// </summary>
        private static bool IsPartner(string source, string target)
            => (source == "ClockworkMechanism" && target == "ConsumedClockworkMechanism")
            || (source == "ConsumedClockworkMechanism" && target == "ClockworkMechanism")
            || (source == "EnhancementVials" && (target == "EmptyVials" || target == "ShatteredVials"))
            || (target == "EnhancementVials" && (source == "EmptyVials" || source == "ShatteredVials"));

        private static void Remove(Inventory inv, ItemIndex item, int count)
        {
            pending.Remove(inv);
            string source = Group(item, out ItemQualityGroup group);
            // Non-consumer items and non-positive counts pass straight to the inventory with no
            // record.
            if (source == null || count <= 0) { inv.RemoveItemPermanent(item, count); return; }
            int[] available = new int[5];
            int qualities = 0;
            for (int q = 1; q < 5; q++)
            {
                ItemIndex index = group.GetItemIndex((QualityTier)(q - 1));
                // Naming the base item draws on every quality slot. Naming a specific variant only
                // draws on that variant's slot.
                available[q] = item == group.BaseItemIndex || item == index
                    ? inv.GetItemCountPermanent(index)
                    : 0;
                qualities += available[q];
            }
            // The base slot holds the base count minus all quality copies, the same split
            // PhysicalCount uses. It is only used when the base item was named.
            available[0] = item == group.BaseItemIndex ? Math.Max(0, inv.GetItemCountPermanent(item) - qualities) : 0;
            Transfer transfer = new Transfer() { Source = source };
            // Takes from the base first, then tiers in rising order. For example, removing 3 with
            // available {2,1,0,1,0} takes 2 base and 1 tier-0 and records {2,1,0,0,0}.
            for (int q = 0; q < 5 && count > 0; q++)
            {
                int quantity = Math.Min(count, available[q]);
                if (quantity <= 0) continue;
                inv.RemoveItemPermanent(group.GetItemIndex((QualityTier)(q - 1)), quantity);
                transfer.Quantities[q] = quantity;
                count -= quantity;
            }
            pending.Add(inv, transfer);
        }

        private static void Give(Inventory inv, ItemIndex item, int count)
        {
            string target = Group(item, out ItemQualityGroup group);
            // A permanent record from a partner group is replayed slot by slot onto the target
            // group's variants. For example, {2,1,0,0,0} turning into 3 empty vials gives 2 base
            // and 1 tier-0.
            if (pending.TryGetValue(inv, out Transfer transfer) && !transfer.Temporary && IsPartner(transfer.Source, target))
            {
                pending.Remove(inv);
                for (int q = 0; q < 5 && count > 0; q++)
                {
                    int quantity = Math.Min(count, (int)transfer.Quantities[q]);
                    if (quantity <= 0) continue;
                    inv.GiveItemPermanent(group.GetItemIndex((QualityTier)(q - 1)), quantity);
                    count -= quantity;
                }
            }
            else pending.Remove(inv);
            // Any count not covered by the record is given as the item that was requested.
            if (count > 0) inv.GiveItemPermanent(item, count);
        }
        private static float TempValue(Inventory inv, ItemIndex item)
        {
            // Only a consumer's base item gets a summed value: the decay value across the base
            // (tier -1) and all four tiers. Variants and other items keep their own value.
            if (Group(item, out ItemQualityGroup group) is null || item != group.BaseItemIndex) return inv.GetTempItemDecayValue(item);
            float total = 0f;
            for (int q = -1; q < 4; q++) total += inv.GetTempItemDecayValue(group.GetItemIndex((QualityTier)q));
            return total;
        }
        /// <summary>
        /// Same flow as Remove but with float decay amounts, and the record is marked Temporary so
        /// only GiveTemp can take it. A non-positive amount still leaves an empty record.
        /// </summary>
        private static void RemoveTemp(Inventory inv, ItemIndex item, float amount)
        {
            pending.Remove(inv);
            string source = Group(item, out ItemQualityGroup group);
            if (source == null) { inv.RemoveItemTemp(item, amount); return; }
            Transfer transfer = new Transfer() { Source = source, Temporary = true };
            for (int q = 0; q < 5 && amount > 0f; q++)
            {
                ItemIndex index = group.GetItemIndex((QualityTier)(q - 1));
                if (item != group.BaseItemIndex && item != index) continue;
                float quantity = Math.Min(amount, inv.GetTempItemDecayValue(index));
                if (quantity <= 0f) continue;
                inv.RemoveItemTemp(index, quantity);
                transfer.Quantities[q] = quantity;
                amount -= quantity;
            }
            pending.Add(inv, transfer);
        }
        private static void GiveTemp(Inventory inv, ItemIndex item, float amount)
        {
            string target = Group(item, out ItemQualityGroup group);
            // Only a temporary record from a partner group is replayed; any other record is
            // dropped without use.
            if (pending.TryGetValue(inv, out Transfer transfer) && transfer.Temporary && IsPartner(transfer.Source, target))
            {
                pending.Remove(inv);
                for (int q = 0; q < 5 && amount > 0f; q++)
                {
                    float quantity = Math.Min(amount, transfer.Quantities[q]);
                    if (quantity <= 0f) continue;
                    inv.GiveItemTemp(group.GetItemIndex((QualityTier)(q - 1)), quantity);
                    amount -= quantity;
                }
            }
            else pending.Remove(inv);
            if (amount > 0f) inv.GiveItemTemp(item, amount);
        }
        /// <summary>
        /// The ItemDef overloads forward to the index versions, so both call shapes share one path.
        /// </summary>
        private static void Remove(Inventory inv, ItemDef item, int count) => Remove(inv, item.itemIndex, count);
        private static void Give(Inventory inv, ItemDef item, int count) => Give(inv, item.itemIndex, count);
    }
}
