// Stand-in for the DSPEasy.Framework assembly (item stack helpers), which cannot be had here: a
// small working replacement written from its callers.
namespace DSPEasy.Framework.Items
{
    public static class ItemStack
    {
        /// <summary>
        /// Takes n items from a stack of count items holding inc proliferator points; the points
        /// that go with the n items (their share, rounded down; all of them for the whole stack)
        /// leave the stack and are returned.
        /// </summary>
        public static int SplitInc(ref int count, ref int inc, int n)
        {
            int points = 0;
            if (n > 0 && count > 0 && inc > 0)
            {
                points = n >= count ? inc : (int)((long)inc * n / count);
            }
            count -= n;
            inc -= points;
            return points;
        }
    }
}
