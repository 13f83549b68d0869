// Stand-in for the DSPEasy.Framework assembly (recipe plan), which cannot be had here: a small
// working replacement written from its callers.
using System.Collections.Generic;

namespace DSPEasy.Framework.Recipes
{
    /// <summary>One batch of a planned recipe tree. The dictionaries keep the order items were first met.</summary>
    public sealed class RecipePlan
    {
        public int OutPer;
        public Dictionary<int, int> External = new Dictionary<int, int>();
        public Dictionary<int, int> Byprod = new Dictionary<int, int>();
        public Dictionary<int, int> Consumed = new Dictionary<int, int>();
        public Dictionary<int, int> Produced = new Dictionary<int, int>();
        public int Ticks;
        public int[] Overflow = new int[0];
    }
}
