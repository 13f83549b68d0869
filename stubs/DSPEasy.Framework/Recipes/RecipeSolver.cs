// Stand-in for the DSPEasy.Framework assembly (recipe solver), which cannot be had here: a small
// working replacement written from its callers.
using System;
using System.Collections.Generic;

namespace DSPEasy.Framework.Recipes
{
    /// <summary>Plans a recipe tree from the game's recipe table (LDB.recipes).</summary>
    public sealed class RecipeSolver
    {
        public int MaxKinds = 12;
        public int SpeedScale = 1;
        public int MaxRounds = 24;

        /// <summary>The recipes whose results include the item, in table order.</summary>
        public List<RecipeProto> Producers(int itemId)
        {
            var list = new List<RecipeProto>();
            foreach (RecipeProto rp in LDB.recipes.dataArray)
            {
                if (rp != null && rp.Results != null && Array.IndexOf(rp.Results, itemId) >= 0)
                {
                    list.Add(rp);
                }
            }
            return list;
        }

        /// <summary>
        /// The producer the policy picks, with the item's index in its results and the count one run
        /// makes; null when the policy keeps the item raw or nothing makes it.
        /// </summary>
        public RecipeProto Choose(int itemId, IRecipePolicy policy, out int outIdx, out int per)
        {
            outIdx = -1;
            per = 0;
            if (policy.IsRaw(itemId))
            {
                return null;
            }
            List<RecipeProto> producers = Producers(itemId);
            if (producers.Count == 0)
            {
                return null;
            }
            RecipeProto rp = producers[policy.Choose(itemId, producers)];
            outIdx = Array.IndexOf(rp.Results, itemId);
            per = rp.ResultCounts[outIdx];
            return rp;
        }

        /// <summary>
        /// Expands one run of the target's recipe into whole runs of the chosen producers, breadth
        /// first, using surplus before running a recipe again. Null when the target has no producer
        /// or the plan needs more than MaxKinds kinds.
        /// </summary>
        public RecipePlan Plan(int target, IRecipePolicy policy)
        {
            RecipeProto top = Choose(target, policy, out _, out int topPer);
            if (top == null)
            {
                return null;
            }
            var plan = new RecipePlan();
            var surplus = new Dictionary<int, int>();
            var overflow = new List<int>();
            int ticks = 0;

            var needs = new Dictionary<int, int>();
            ticks += Run(top, 1, plan, needs, surplus);
            // The target's own share of the run is the batch output, not surplus.
            Add(surplus, target, -topPer);
            plan.OutPer = topPer;

            for (int round = 0; round < MaxRounds && needs.Count > 0; round++)
            {
                var next = new Dictionary<int, int>();
                var items = new List<int>(needs.Keys);
                for (int i = 0; i < items.Count; i++)
                {
                    int item = items[i];
                    int missing = needs[item];
                    if (surplus.TryGetValue(item, out int have) && have > 0)
                    {
                        int take = Math.Min(have, missing);
                        surplus[item] = have - take;
                        missing -= take;
                    }
                    if (missing <= 0)
                    {
                        continue;
                    }
                    RecipeProto rp = Choose(item, policy, out _, out int per);
                    if (rp == null)
                    {
                        Add(plan.External, item, missing);
                        continue;
                    }
                    int runs = (missing + per - 1) / per;
                    if (KindsAfter(rp, item, runs * per - missing, target, plan, items, i, next, surplus) > MaxKinds)
                    {
                        Add(plan.External, item, missing);
                        if (!overflow.Contains(item))
                        {
                            overflow.Add(item);
                        }
                        continue;
                    }
                    ticks += Run(rp, runs, plan, next, surplus);
                    // The run's own share of the item covers the need; only the extra stays as surplus.
                    Add(surplus, item, -missing);
                }
                needs = next;
            }
            foreach (KeyValuePair<int, int> kv in needs)
            {
                Add(plan.External, kv.Key, kv.Value);
            }

            foreach (KeyValuePair<int, int> kv in surplus)
            {
                if (kv.Value <= 0)
                {
                    continue;
                }
                if (kv.Key == target)
                {
                    plan.OutPer += kv.Value;
                }
                else
                {
                    plan.Byprod[kv.Key] = kv.Value;
                }
            }
            int scale = Math.Max(1, SpeedScale);
            plan.Ticks = (ticks + scale - 1) / scale * scale;
            plan.Overflow = overflow.ToArray();
            if (plan.External.Count + plan.Byprod.Count + 1 > MaxKinds)
            {
                return null;
            }
            return plan;
        }

        /// <summary>
        /// Runs a recipe: its inputs go to needs and Consumed, its results to Produced and surplus
        /// (the caller then takes out of surplus what it runs the recipe for). Returns the ticks
        /// spent.
        /// </summary>
        private static int Run(RecipeProto rp, int runs, RecipePlan plan, Dictionary<int, int> needs, Dictionary<int, int> surplus)
        {
            for (int k = 0; k < rp.Items.Length; k++)
            {
                int n = rp.ItemCounts[k] * runs;
                Add(needs, rp.Items[k], n);
                Add(plan.Consumed, rp.Items[k], n);
            }
            for (int k = 0; k < rp.Results.Length; k++)
            {
                int n = rp.ResultCounts[k] * runs;
                Add(plan.Produced, rp.Results[k], n);
                Add(surplus, rp.Results[k], n);
            }
            return rp.TimeSpend * runs;
        }

        /// <summary>
        /// The kinds the plan would hold if the item at index i of this round were expanded by rp:
        /// External, the needs still open, the surplus kinds and the run's new inputs and extras,
        /// plus one for the target.
        /// </summary>
        private static int KindsAfter(RecipeProto rp, int item, int extra, int target, RecipePlan plan,
            List<int> round, int i, Dictionary<int, int> next, Dictionary<int, int> surplus)
        {
            var kinds = new HashSet<int>(plan.External.Keys);
            for (int j = i + 1; j < round.Count; j++)
            {
                kinds.Add(round[j]);
            }
            kinds.UnionWith(next.Keys);
            foreach (KeyValuePair<int, int> kv in surplus)
            {
                if (kv.Value > 0)
                {
                    kinds.Add(kv.Key);
                }
            }
            kinds.UnionWith(rp.Items);
            for (int k = 0; k < rp.Results.Length; k++)
            {
                if (rp.Results[k] != item ? rp.ResultCounts[k] > 0 : extra > 0)
                {
                    kinds.Add(rp.Results[k]);
                }
            }
            kinds.Remove(target);
            return kinds.Count + 1;
        }

        private static void Add(Dictionary<int, int> map, int key, int n)
        {
            map.TryGetValue(key, out int have);
            map[key] = have + n;
        }
    }
}
