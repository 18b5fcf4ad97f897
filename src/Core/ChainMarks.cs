/*
 * Builds the amber "Makes first" text for recipe cards by planning one craft of each recipe and
 * keeping only plans that succeed with more than one step.
 */
namespace CraftingHub.Core;

/// <summary>
/// Which recipes become craftable after their intermediates are made first, worked out from the
/// same plan that "Craft with intermediates" follows.
/// </summary>
public static class ChainMarks
{
    /// <summary>
    /// Recipe key -> the step line shown on its card. Only recipes with a planned path within
    /// <paramref name="maxDepth"/> layers qualify; locked recipes show nothing.
    ///
    /// <paramref name="craftableNow"/> is what the game's own page already offers as
    /// Craftable - that needs nothing made first, and needs no marker either.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Find(
        RecipeBook book, IReadOnlyDictionary<int, int> stock,
        IReadOnlySet<string> craftableNow, int maxDepth, bool isChinese = false)
    {
        var marks = new Dictionary<string, string>();
        // With depth 0 or less, no plans run and every card stays unmarked.
        if (maxDepth <= 0)
        {
            return marks;
        }
        foreach (var recipe in book.All)
        {
            if (recipe.IsLocked || craftableNow.Contains(recipe.Key))
            {
                continue;
            }
            // Each recipe is planned for a single craft. Short plans and one-step Ready plans,
            // which need no intermediates, get no mark.
            if (CraftPlanner.Plan(book, stock, recipe, 1, maxDepth) is CraftPlan.Ready ready
                && ready.NeedsIntermediates)
            {
                // MakesFirst drops the last step, the target itself. Steps [Planks ×2, Crate ×1]
                // give a line listing only "Planks ×2".
                marks[recipe.Key] = MakesFirst(ready.Steps, isChinese);
            }
        }
        return marks;
    }

    /// <summary>The line listing the intermediates a plan makes before its target.</summary>
    public static string MakesFirst(IReadOnlyList<CraftStep> steps, bool isChinese = false) =>
        Texts.MakesFirst.Say(isChinese,
            Texts.Join(isChinese, steps.Take(steps.Count - 1).Select(step => $"{step.Recipe.Name} ×{step.Crafts}")));
}
