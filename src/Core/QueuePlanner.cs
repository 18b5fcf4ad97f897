/*
 * Decides the single next action for the head of the queue: finished, blocked with a reason, or
 * the first craft step to run. Missing renders a shortfall as a list of names and counts sorted by
 * item id.
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core;

// What the Craft button should do next with this bench, and nothing else.
public static class QueuePlanner
{
    // `stock` is items currently reachable (bench + hand + storage + backpack).
    // `maxDepth` is how many layers of sub-crafts the plan may chain; see CraftPlanner.Plan.
    // `itemName` names the items in the notes this reads.
    public static NextStep Next(
        QueueEntry? head, RecipeBook book, IReadOnlyDictionary<int, int> stock,
        IReadOnlyList<KeepTarget> kept, int maxDepth,
        System.Func<int, string> itemName, bool isChinese = false)
    {
        // An empty queue means there is nothing left to craft.
        if (head is not { } entry) { return new NextStep.Finished(); }

        var recipe = book.Find(entry.Key);
        if (recipe is null) { return new NextStep.Blocked(Texts.NotListed.Say(isChinese, entry.Name)); }
        if (recipe.IsLocked) { return new NextStep.Blocked(Texts.NotUnlocked.Say(isChinese, entry.Name)); }

        // A top-up: the materials the Keep targets say must stay uncommitted.
        var floor = entry.IsTopUp ? KeptStock.Floor(kept) : null;

        // Only the first step of a ready plan is handed out. The flag is true when that step is
        // the whole plan, meaning it is the order's own final craft.
        return CraftPlanner.Plan(book, stock, recipe, entry.Crafts, maxDepth, floor) switch
        {
            CraftPlan.Ready ready => new NextStep.Craft(ready.Steps[0], ready.Steps.Count == 1, entry.Id),
            CraftPlan.Short(var missing) => new NextStep.Blocked(Texts.CannotMake.Say(isChinese, entry.Name, entry.Crafts, Missing(missing, itemName, isChinese))),
            _ => new NextStep.Blocked(Texts.NoPlan.Say(isChinese, entry.Name)),
        };
    }

    // "7 × Orange, 2 × Tent Pole".
    public static string Missing(IReadOnlyDictionary<int, int> missing, System.Func<int, string> itemName, bool isChinese = false) =>
        Texts.Join(isChinese, missing.OrderBy(pair => pair.Key).Select(pair => $"{itemName(pair.Key)} ×{pair.Value}"));
}
