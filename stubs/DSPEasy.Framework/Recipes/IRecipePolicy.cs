// Stand-in for the DSPEasy.Framework assembly (recipe policy contract), which cannot be had here:
// a small working replacement written from its callers.
using System.Collections.Generic;

namespace DSPEasy.Framework.Recipes
{
    /// <summary>The caller's recipe choices: which items stay raw and which producer each item uses.</summary>
    public interface IRecipePolicy
    {
        int Signature { get; }
        bool IsRaw(int itemId);
        int Choose(int itemId, List<RecipeProto> producers);
    }
}
