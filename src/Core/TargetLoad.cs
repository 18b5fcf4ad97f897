/*
 * Defines the keep-stock data: the result of reading a save's targets from the store, a single
 * kept target, the editable per-save set of targets, and a helper that turns targets into a demand
 * map. KeepTargets holds at most one target per product id and counts every change in Version.
 * ByRecipe joins those targets to a recipe book by product id, and KeptStock floors counts for the
 * readers that add up keep needs.
 */
namespace CraftingHub.Core;

/// <summary>The store's whole answer to a read: either the targets it holds,
/// or an `Unreadable` file -- never a licence to save over the file.</summary>
public abstract record TargetLoad
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so a load result is always
    /// Loaded or Unreadable.
    /// </summary>
    private TargetLoad() { }

    public sealed record Loaded(KeepTargets Targets) : TargetLoad;

    /// <summary>The file is there but could not be read.</summary>
    public sealed record Unreadable : TargetLoad;
}

/// <summary>One kept target: keep this much of this product on hand.</summary>
/// <param name="ItemId">The product's item id -- the match key against
/// the inventory count, and the key the target is stored under.</param>
/// <param name="RecipeKey">The recipe catalog key, as everywhere.</param>
/// <param name="Name">The product's printed name.</param>
/// <param name="Count">The floor: keep at least this many. Zero or less removes
/// the target.</param>
public readonly record struct KeepTarget(int ItemId, string RecipeKey, string Name,
                                         int Count)
{
    /// <summary>
    /// The largest count a target holds: bounded arithmetic, not a statement
    /// about the game's stacks.
    /// </summary>
    public const int MaxCount = 9999;
}

/// <summary>The kept targets, keyed by product id.</summary>
public sealed class KeepTargets
{
    /// <summary>
    /// Holds at most one target per ItemId, because every insertion goes through Set.
    /// </summary>
    private readonly List<KeepTarget> _targets = new();

    public KeepTargets() { }

    public KeepTargets(IEnumerable<KeepTarget> targets)
    {
        // Building through Set applies the edit rules too: a later duplicate ItemId replaces an
        // earlier one, counts above MaxCount are capped and non-positive counts are dropped.
        foreach (var target in targets)
            Set(target);
    }

    public IReadOnlyList<KeepTarget> All => _targets;

    /// <summary>Advances on every change, including ones `All`'s length cannot
    /// show (a count edited in place).</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Replace the target keyed by `target.ItemId` -- or remove it when
    /// `target.Count` is zero or less. The count caps at
    /// <see cref="KeepTarget.MaxCount"/>.
    /// </summary>
    public void Set(KeepTarget target)
    {
        var index = _targets.FindIndex(
            existing => existing.ItemId == target.ItemId);
        // Removing an absent product returns before Version moves; every other path, even a
        // replace with an identical value, advances it.
        if (target.Count <= 0)
        {
            if (index < 0)
                return;
            _targets.RemoveAt(index);
        }
        else
        {
            // A count of 20000 is stored as 9999, and a replaced target keeps its place in the
            // list.
            var capped = target with
            {
                Count = Math.Min(target.Count, KeepTarget.MaxCount),
            };
            if (index >= 0)
                _targets[index] = capped;
            else
                _targets.Add(capped);
        }
        Version++;
    }

    /// <summary>Drop the target for this product -- no-op when absent.</summary>
    public void Remove(int itemId)
    {
        // RemoveAll's count gates Version, so removing a missing id changes nothing.
        if (_targets.RemoveAll(target => target.ItemId == itemId) > 0)
            Version++;
    }

    /// <summary>The kept counts keyed by recipe key (key-join, never row
    /// order).</summary>
    public IReadOnlyDictionary<string, int> ByRecipe(RecipeBook book)
    {
        // Joins on product id: each recipe whose ProductId has a target gets that count under the
        // recipe's Key, and targets with no recipe in the book are left out.
        var counts = _targets.ToDictionary(
            target => target.ItemId, target => target.Count);
        return book.All
            .Where(recipe => counts.ContainsKey(recipe.ProductId))
            .ToDictionary(recipe => recipe.Key,
                          recipe => counts[recipe.ProductId]);
    }
}

/// <summary>The one keep-stock accounting every keep-need reader shares: a
/// target's count is pool accounting, not a stack-size statement -- floored at
/// zero, unbounded above.</summary>
public static class KeptStock
{
    /// <summary>The keep-need floor map: product item id -> kept count, floored at
    /// zero -- a non-positive count is no demand, and a negative target never
    /// reads as negative stock.</summary>
    public static IReadOnlyDictionary<int, int> Floor(
        IEnumerable<KeepTarget> kept)
    {
        var floor = new Dictionary<int, int>();
        // A later target for the same ItemId overwrites an earlier one, and a count of -3 is
        // recorded as 0.
        foreach (var target in kept)
            floor[target.ItemId] = Math.Max(0, target.Count);
        return floor;
    }
}
