/*
 * Builds the plan the background top-up runs and turns it into panel and log text. Plan first
 * replays the queued crafts against a copy of the stock. It then gives each short held target the
 * crafts the remaining stock can cover above the kept floor, passing each target's leftover stock
 * to the next, so earlier targets get first claim on shared materials. Reserve sizes each order
 * and After does the stock bookkeeping, while Describe and LogLine only read a finished plan; a
 * waiting plan carries no orders or shorts.
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core;

/// <summary>Decides the <see cref="TopUpPlan"/> the background top-up should run.</summary>
public static class TopUpPlanner
{
    private const string WaitsPrefix = "Keep stocked waits: ";

    /// <summary>Waits when a queued recipe is missing or locked. Otherwise each held target below its count gets as many crafts as the stock left by the queue can cover without going under the kept floor.</summary>
    public static TopUpPlan Plan(
        IReadOnlyList<KeepTarget> targets,
        RecipeBook book,
        IReadOnlyDictionary<int, int> stock,
        IReadOnlyDictionary<int, int> held,
        IReadOnlyList<QueueEntry> queue,
        int maxDepth,
        bool isChinese = false)
    {
        var floor = KeptStock.Floor(targets);
        // Copied so queued and planned crafts can draw it down without changing the caller's
        // stock.
        var drawn = stock.ToDictionary(pair => pair.Key, pair => pair.Value);

        var orders = new List<TopUpOrder>();
        var shorted = new List<string>();

        foreach (var entry in queue)
        {
            var recipe = book.Find(entry.Key);
            if (recipe is null)
                return Waits(Texts.WaitsCannotMake.Say(isChinese, entry.Name));
            if (recipe.IsLocked)
                return Waits(Texts.WaitsLocked.Say(isChinese, entry.Name));

            // Each walk starts from the stock the previous entries left. Only top-up entries are
            // held to the floor, so crafts the player queued may use kept materials.
            var walk = CraftPlanner.Walk(book, drawn, recipe, entry.Crafts, maxDepth, entry.IsTopUp ? floor : null);
            drawn = new Dictionary<int, int>(walk.Left);
        }

        foreach (var target in targets)
        {
            // Targets absent from held are skipped entirely rather than treated as holding zero.
            if (!held.TryGetValue(target.ItemId, out var carried))
                continue;

            var recipe = Maker(book, target);
            if (recipe is null)
                continue;

            // The queue's net change to this item counts as already on the way. Example: count 10,
            // carried 4 and queued crafts add 3, so 3 are still missing; if the queue uses the
            // item instead, the gap grows.
            var missing = target.Count - carried - (drawn.GetValueOrDefault(target.ItemId) - stock.GetValueOrDefault(target.ItemId));
            if (missing <= 0)
                continue;

            // Ceiling division: 3 missing with a yield of 2 gives 2 crafts. Maker has ruled out a
            // zero yield and missing is at least 1, so wanted is at least 1.
            var wanted = (missing + recipe.Yield - 1) / recipe.Yield;
            var (crafts, after) = Reserve(book, drawn, floor, recipe, wanted, maxDepth);
            if (crafts == 0)
            {
                shorted.Add(target.Name);
                continue;
            }

            // Later targets plan against the stock this one leaves.
            drawn = after;
            orders.Add(new TopUpOrder(recipe, crafts));
        }

        return new TopUpPlan(orders, shorted, "");
    }

    public static string Describe(TopUpPlan plan, bool isChinese = false)
    {
        if (plan.Waiting.Length > 0)
            return Texts.KeepWaits.Say(isChinese, plan.Waiting);

        var crafted = Texts.Join(isChinese, plan.Orders.Select(order => $"{order.Recipe.Name} ×{order.Crafts}"));
        var shorted = Texts.Join(isChinese, plan.Short);
        return (crafted.Length, shorted.Length) switch
        {
            (0, 0) => "",
            (_, 0) => Texts.KeepQueued.Say(isChinese, crafted),
            (0, _) => Texts.KeepShort.Say(isChinese, shorted),
            _ => Texts.KeepQueuedAndShort.Say(isChinese, crafted, shorted),
        };
    }

    /// <summary>The line written to the log, or <c>""</c> when nothing was queued or short.</summary>
    public static string LogLine(
        TopUpPlan plan,
        IReadOnlyList<KeepTarget> targets,
        IReadOnlyDictionary<int, int> held)
    {
        if (plan.Waiting.Length > 0)
            return $"{WaitsPrefix}{plan.Waiting} ({string.Join(", ", targets.Select(Share))})";

        var parts = new List<string>();
        foreach (var target in targets)
        {
            var share = Share(target);
            var order = plan.Orders.FirstOrDefault(candidate => candidate.Recipe.Key == target.RecipeKey);
            // Checked before Short, so a target gets at most one entry, and a target that is
            // neither ordered nor short adds nothing.
            if (order.Crafts > 0)
                parts.Add($"{share} -> x{order.Crafts}");
            else if (plan.Short.Contains(target.Name))
                parts.Add($"{share} -> not enough materials");
        }

        return parts.Count == 0 ? "" : "Keep stocked: " + string.Join(", ", parts);

        // A target absent from held shows as 0.
        string Share(KeepTarget target) => $"{target.Name} {held.GetValueOrDefault(target.ItemId)}/{target.Count}";
    }

    private static TopUpPlan Waits(string why) => new(System.Array.Empty<TopUpOrder>(), System.Array.Empty<string>(), why);

    /// <summary>The recipe that makes this item, or null when it is missing, locked, yields nothing or makes something else.</summary>
    private static Recipe? Maker(RecipeBook book, KeepTarget target)
    {
        var recipe = book.Find(target.RecipeKey);
        return recipe is not null && !recipe.IsLocked && recipe.Yield > 0 && recipe.ProductId == target.ItemId ? recipe : null;
    }

    /// <summary>The most crafts of one recipe, up to <paramref name="wanted"/>, that plan without going under the floor, and the stock left once they run. Total materials can grow faster than linearly with the craft count, so the answer settles by binary search rather than dividing.</summary>
    private static (int Crafts, Dictionary<int, int> After) Reserve(
        RecipeBook book,
        Dictionary<int, int> stock,
        IReadOnlyDictionary<int, int> floor,
        Recipe recipe,
        int wanted,
        int maxDepth)
    {
        var crafts = 0;
        IReadOnlyList<CraftStep> steps = System.Array.Empty<CraftStep>();
        var lo = 1;
        var hi = wanted;

        while (lo <= hi)
        {
            // This relies on every smaller count fitting whenever a count fits. Example: with
            // wanted 5, 3 fits and 4 does not, so the search settles on 3 and keeps the steps
            // planned for 3.
            var count = lo + (hi - lo) / 2;
            if (CraftPlanner.Plan(book, stock, recipe, count, maxDepth, floor) is CraftPlan.Ready ready)
            {
                crafts = count;
                steps = ready.Steps;
                lo = count + 1;
            }
            else
            {
                hi = count - 1;
            }
        }

        // When no count fits, crafts stays 0 and the stock comes back as an unchanged copy.
        return (crafts, After(stock, steps));
    }

    /// <summary>The stock once the steps have run.</summary>
    private static Dictionary<int, int> After(Dictionary<int, int> stock, IReadOnlyList<CraftStep> steps)
    {
        var left = new Dictionary<int, int>(stock);
        foreach (var step in steps)
        {
            foreach (var (inputId, perCraft) in step.Recipe.Materials)
                left[inputId] = System.Math.Max(0, left.GetValueOrDefault(inputId) - (perCraft * step.Crafts));
            left[step.Recipe.ProductId] = left.GetValueOrDefault(step.Recipe.ProductId) + (step.Crafts * step.Recipe.Yield);
        }

        return left;
    }
}
