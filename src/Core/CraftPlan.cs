/*
 * Plans chained crafts against a read-only stock snapshot. A private Run records its own changes
 * on top of the snapshot. Each material is covered first from spare stock above the floor, and any
 * shortfall is crafted from the item's producer one layer deeper or else counted as missing.
 * Sub-steps are appended before the recipe that needs them, so Steps come out in dependency order.
 * Plan reduces the walk to Ready or Short, while Walk keeps the steps, the shortfalls and the
 * resulting stock even when something is missing.
 */
namespace CraftingHub.Core;

/// <summary>
/// One craft action in a chain: make this recipe this many times.
/// </summary>
public readonly record struct CraftStep(Recipe Recipe, int Crafts);

/// <summary>
/// The outcome of planning a craft: either everything can be made, or something runs short.
/// </summary>
public abstract record CraftPlan
{
    /// <summary>Enough materials are on hand, possibly after crafting intermediates first.</summary>
    /// <param name="Steps">In order: intermediates first, the target recipe last.</param>
    public sealed record Ready(IReadOnlyList<CraftStep> Steps)
        : CraftPlan
    {
        /// <summary>More than one step: something has to be crafted before the target itself.</summary>
        public bool NeedsIntermediates => Steps.Count > 1;
    }

    /// <summary>Short of materials even with full chaining, or the chain is too deep.</summary>
    /// <param name="Missing">What is still missing, per item id.</param>
    public sealed record Short(IReadOnlyDictionary<int, int> Missing) : CraftPlan;
}

/// <summary>The walk behind a chain, including plans that run short.</summary>
public sealed record CraftWalk(
    IReadOnlyList<CraftStep> Steps,
    IReadOnlyDictionary<int, int> Missing,
    IReadOnlyDictionary<int, int> Left);

/// <summary>
/// Chained crafting: when a recipe needs an intermediate (crate planks, mortar, ...), the
/// intermediate can be crafted first instead of counting it as a missing ingredient.
/// </summary>
public static class CraftPlanner
{
    /// <summary>
    /// Plans a chain for <paramref name="target"/> using what is in <paramref name="stock"/>,
    /// crafting intermediates up to <paramref name="maxDepth"/> layers deep. Read-only: neither
    /// the stock nor the book is changed.
    ///
    /// <paramref name="floor"/> is materials the home keeps back for the queue's other orders. The
    /// plan never spends stock below an item's floor, and when it crafts an item that is under its
    /// floor it makes enough to bring it back up as well.
    /// </summary>
    public static CraftPlan Plan(
        RecipeBook book, IReadOnlyDictionary<int, int> stock,
        Recipe target, int crafts, int maxDepth,
        IReadOnlyDictionary<int, int>? floor = null)
    {
        var run = new Run(book, stock, maxDepth, floor);
        // Zero or negative crafts are planned as one craft. The target is depth 0, so MaxDepth 1
        // allows one layer of intermediates.
        run.Craft(target, Math.Max(1, crafts), 0);
        return run.Missing.Count == 0
            ? new CraftPlan.Ready(run.Steps)
            : new CraftPlan.Short(run.Missing);
    }

    /// <summary>Walks a chain the way the planner does, keeping the shortfalls it ran into.</summary>
    public static CraftWalk Walk(
        RecipeBook book, IReadOnlyDictionary<int, int> stock,
        Recipe target, int crafts, int maxDepth,
        IReadOnlyDictionary<int, int>? floor = null)
    {
        var run = new Run(book, stock, maxDepth, floor);
        run.Craft(target, Math.Max(1, crafts), 0);
        return new CraftWalk(run.Steps, run.Missing, run.Left());
    }

    /// <summary>
    /// A single Run holds the overlay for one planning walk, and each Plan or Walk call creates a
    /// fresh one.
    /// </summary>
    private sealed class Run
    {
        // What this walk changed; everything else reads through to the home's stock.
        private readonly Dictionary<int, int> _changed = [];
        private readonly RecipeBook _book;
        private readonly IReadOnlyDictionary<int, int> _stock;
        private readonly int _maxDepth;
        private readonly IReadOnlyDictionary<int, int>? _floor;

        public List<CraftStep> Steps { get; } = [];
        public Dictionary<int, int> Missing { get; } = [];

        public Run(
            RecipeBook book, IReadOnlyDictionary<int, int> stock,
            int maxDepth, IReadOnlyDictionary<int, int>? floor)
        {
            _book = book;
            _stock = stock;
            _maxDepth = maxDepth;
            _floor = floor;
        }

        /// <summary>
        /// Untouched items keep their stock amounts, and items the walk changed take their overlay
        /// values.
        /// </summary>
        public IReadOnlyDictionary<int, int> Left()
        {
            Dictionary<int, int> left = new(_stock.Count + _changed.Count);
            foreach (var (id, amount) in _stock)
            {
                left[id] = amount;
            }
            foreach (var (id, amount) in _changed)
            {
                left[id] = amount;
            }
            return left;
        }

        /// <summary>
        /// Materials are secured first, so any intermediate steps land before this recipe's own
        /// step. Its whole yield is then added to what is owned.
        /// </summary>
        public void Craft(Recipe recipe, int crafts, int depth)
        {
            foreach (var (itemId, needed) in recipe.Materials)
            {
                Need(itemId, needed * crafts, depth);
            }
            AddStep(recipe, crafts);
            _changed[recipe.ProductId] = Owned(recipe.ProductId) + crafts * recipe.Yield;
        }

        private void Need(int itemId, int amount, int depth)
        {
            // Only stock above the item's floor may be spent. For example, owned 3, floor 1 and
            // amount 5 give spare 2 and short 3, and owned drops to 1.
            var spare = Math.Min(Spare(itemId), amount);
            var shortfall = amount - spare;
            _changed[itemId] = Owned(itemId) - spare;
            if (shortfall == 0)
            {
                return;
            }

            var producer = _book.ProducerOf(itemId);
            // Items with no producer, or shortfalls at the depth limit, accumulate in Missing
            // across all materials. The walk still continues with the other materials.
            if (producer == null || depth >= _maxDepth)
            {
                Missing[itemId] = Missing.GetValueOrDefault(itemId) + shortfall;
                return;
            }
            // If owned is already below the floor, that gap is added to the crafting. For example,
            // owned 0, floor 2, short 3 and yield 1 give 5 crafts, leaving 2 after the shortfall
            // is taken out.
            var toMake = shortfall + PastFloor(itemId);
            // This is ceiling division: short 3 with yield 2 gives 2 crafts, making 4.
            Craft(producer, (toMake + producer.Yield - 1) / producer.Yield, depth + 1);
            // Craft added the product to what is owned, so the shortfall is taken out only now,
            // once it has been made.
            _changed[itemId] = Owned(itemId) - shortfall;
        }

        private int Spare(int itemId) => Math.Max(0, Owned(itemId) - FloorOf(itemId));

        private int PastFloor(int itemId) => Math.Max(0, FloorOf(itemId) - Owned(itemId));

        private int FloorOf(int itemId) => _floor?.GetValueOrDefault(itemId) ?? 0;

        /// <summary>
        /// A step merges only with the last step, so the same recipe reached at separate points in
        /// the walk gets separate steps.
        /// </summary>
        private void AddStep(Recipe recipe, int crafts)
        {
            if (Steps.Count > 0 && Steps[^1].Recipe.Key == recipe.Key)
            {
                Steps[^1] = new CraftStep(recipe, Steps[^1].Crafts + crafts);
                return;
            }
            Steps.Add(new CraftStep(recipe, crafts));
        }

        /// <summary>
        /// Overlay values win over stock, and items absent from both read as 0.
        /// </summary>
        private int Owned(int itemId) => _changed.TryGetValue(itemId, out var owned) ? owned : _stock.GetValueOrDefault(itemId);
    }
}
