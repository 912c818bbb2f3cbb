/*
 * Rewrites the IL of Helper.PayCost so its call to the five-argument CostTypeDef.PayCost runs Pay
 * instead, which builds a full PayCostContext and calls the context-based overload. Nothing is
 * patched when Helper already has PayCostWithCompleteContext. The hook stays active until Dispose.
 */
using System;
using System.Reflection;
using BazaarIsMyHaven;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;

namespace EvmeTec
{
    public sealed class BazaarPaymentFix : IDisposable
    {
        private readonly ILHook? hook;
        public BazaarPaymentFix()
        {
            // When this method exists, the constructor returns early and hook stays null.
            if (typeof(Helper).GetMethod(
                    "PayCostWithCompleteContext",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null) return;

            hook = new ILHook(
                typeof(Helper).GetMethod("PayCost", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!,
                il =>
                {
                    var cursor = new ILCursor(il);
                    // Only the first matching call is replaced. If none is found, the exception is
                    // thrown while the hook is being built, so no partial edit is kept.
                    if (!cursor.TryGotoNext(
                            MoveType.Before,
                            instruction => instruction.Operand is Mono.Cecil.MethodReference method &&
                                method.DeclaringType.FullName == "RoR2.CostTypeDef" &&
                                method.Name == "PayCost" &&
                                method.Parameters.Count == 5))
                        throw new InvalidOperationException("Bazaar payment call changed; expected BazaarIsMyHaven 5.3.0.");

                    cursor.Remove();
                    // The removed call took the instance and five arguments from the stack. The
                    // delegate takes the same six values in the same order and pushes a
                    // PayCostResults in place of the original return value.
                    cursor.EmitDelegate<Func<CostTypeDef, int, Interactor, GameObject, Xoroshiro128Plus, ItemIndex, CostTypeDef.PayCostResults>>(Pay);
                });
        }

        private static CostTypeDef.PayCostResults Pay(CostTypeDef definition, int cost, Interactor activator, GameObject purchased, Xoroshiro128Plus rng, ItemIndex avoided)
        {
            // Unity's bool check makes body null for a missing or destroyed activator. The master,
            // inventory and purchaseInteraction fields then fall back to null the same way.
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var results = new CostTypeDef.PayCostResults();
            var context = new CostTypeDef.PayCostContext
            {
                costTypeDef = definition,
                cost = cost,
                activator = activator,
                purchasedObject = purchased,
                rng = rng,
                avoidedItemIndex = avoided,
                activatorBody = body,
                activatorMaster = body ? body.master : null,
                activatorInventory = body ? body.inventory : null,
                purchaseInteraction = purchased ? purchased.GetComponent<PurchaseInteraction>() : null,
                results = results
            };
            // The same results object is stored in the context, passed here, and returned to the
            // rewritten caller.
            definition.PayCost(context, results);
            return results;
        }

        public void Dispose()
        {
            hook?.Dispose();
        }
    }
}
