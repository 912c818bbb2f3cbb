/*
 * Tracks each player's donations over a run and who has donated during the current visit. It turns
 * those counts into a rising price and plans which item indices pay it. PlanScrapFirst uses scrap
 * stacks first and passes any shortfall to PlanPayment, which draws the rest at random, weighted
 * by stack size.
 */
using System;
using System.Collections.Generic;

namespace EvmeTec
{
    public sealed class DonationLedger
    {
        /// <summary>
        /// Donations per key since the last NewRun; public so saves can copy and restore it.
        /// </summary>
        public readonly Dictionary<string, int> RunCounts = new();
        /// <summary>
        /// Keys that donated since the last NewVisit or NewRun; a key here makes CanDonate false.
        /// </summary>
        private readonly HashSet<string> visited = new();

        public bool CanDonate(string key) => !visited.Contains(key);
        /// <summary>
        /// Adds 2 per recorded donation, using long arithmetic clamped to int.MaxValue; unknown or
        /// negative counts add nothing. Example: initial 2 after three donations gives 2 + 6 = 8.
        /// </summary>
        public int Price(string key, int initial)
        {
            RunCounts.TryGetValue(key, out int c);
            return (int)Math.Min(int.MaxValue, initial + 2L * Math.Max(0, c));
        }
        public void Record(string key)
        {
            RunCounts.TryGetValue(key, out int c);
            RunCounts[key] = c + 1;
            visited.Add(key);
        }
        /// <summary>
        /// Clears only the per-visit marks, so run counts keep raising prices across visits.
        /// </summary>
        public void NewVisit() => visited.Clear();
        public void NewRun()
        {
            visited.Clear();
            RunCounts.Clear();
        }
        /// <summary>
        /// Returns null when price is below 1 or the positive total is short, never a partial
        /// payment. Example: counts {5:3, 9:1} and price 2: the first target 0-2 picks 5 and 3
        /// picks 9.
        /// </summary>
        public static List<int> PlanPayment(IDictionary<int, int> counts, Random random, int price = 2)
        {
            // Draws decrement this copy, so counts is left unchanged and no stack is drawn past
            // its size.
            Dictionary<int, int> pool = new(counts);
            List<int> payment = new();
            long total = 0;
            foreach (int count in counts.Values) total += Math.Max(0, count);
            if (price < 1 || total < price) return null;
            for (int draw = 0; draw < price; draw++)
            {
                int totalInPool = 0;
                // checked makes a total past int.MaxValue throw OverflowException instead of
                // wrapping.
                foreach (int value in pool.Values) totalInPool = checked(totalInPool + Math.Max(0, value));
                if (totalInPool == 0) return null;

                // Compare integers; do not ask Random for a fractional value.
                int target = random.Next(totalInPool), selected = -1;
                foreach (KeyValuePair<int, int> entry in pool)
                {
                    if (target < entry.Value) { selected = entry.Key; break; }
                    target -= Math.Max(0, entry.Value);
                }
                payment.Add(selected);
                pool[selected]--;
            }
            return payment;
        }
        /// <summary>
        /// Takes whole scrap stacks in counts' enumeration order until the price is met, so
        /// non-scrap is touched only for the shortfall.
        /// </summary>
        public static List<int> PlanScrapFirst(IDictionary<int, int> counts, ISet<int> scrap,
            Random random, int price = 2)
        {
            Dictionary<int, int> pool = new(counts);
            List<int> payment = new();
            long total = 0;
            foreach (int count in counts.Values) total += Math.Max(0, count);
            if (price < 1 || total < price) return null;

            foreach (KeyValuePair<int, int> entry in counts)
            {
                if (!scrap.Contains(entry.Key)) continue;
                int take = Math.Min(price - payment.Count, Math.Max(0, entry.Value));
                for (int i = 0; i < take; i++) payment.Add(entry.Key);
                // Drained scrap stays in the pool at zero weight, so the fallback draw can only
                // pick non-scrap or leftover entries.
                pool[entry.Key] -= take;
                if (payment.Count == price) return payment;
            }

            // Fall back to remaining non-scrap items only if the scrap
            // does not contain enough eligible items.
            List<int> rest = PlanPayment(pool, random, price - payment.Count);
            if (rest == null) return null;
            payment.AddRange(rest);
            return payment;
        }
    }
}
