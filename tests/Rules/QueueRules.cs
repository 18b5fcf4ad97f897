/*
 * Checks the queue rules against the shared recipe book. QueueForecast.Split turns one new order
 * into the part orders it needs, and CraftQueue keeps ids, merges and positions. ChainMarks and
 * CraftPlanner decide how many recipe layers may be made as intermediates. QueueForecast.Plan
 * walks the queue from the top, handing each order the stock the orders above it left. Stock
 * builds item-id-to-count maps, and Name turns ids into the names the outlook prints.
 */
using CraftingHub.Core;
using Xunit;
using static CraftingHub.Tests.Rules.Recipes;

namespace CraftingHub.Tests.Rules;

// Jobs 4, 8 and 9: splitting an Add, editing the queue, chain marks and the queue outlook.
public class QueueRules
{
    private static Dictionary<int, int> Stock(int logs, int fibre) => new() { [Log] = logs, [Fibre] = fibre };

    /// <summary>
    /// Ids other than log and fibre fall back to "Item {id}", so only the raw materials get real
    /// names in these messages.
    /// </summary>
    private static string Name(int id) => id switch { Log => "Log", Fibre => "Fibre", _ => $"Item {id}" };

    private static QueueEntry Entry(string key, string name, int crafts, long id) => new(key, name, crafts, false, id);

    [Fact]
    public void SplitQueuesThePartsFirstWithRunsOfOneRecipeMerged()
    {
        // The cart's walk is plank 1, rope 1, plank 2, rope 1, crate 1, cart 1.
        var split = QueueForecast.Split([], Book, Stock(6, 6), [], 4, new NewOrder("cart", "Cart", 1));

        // With 6 logs and 6 fibre, the crate needs 4 planks (2 crafts at 2 each) and 1 rope (3
        // fibre), and the cart adds 2 planks (1 craft) and 1 rope. That is 3 plank crafts and 2
        // rope crafts, using 3 logs and all 6 fibre, listed once per recipe with the parts before
        // the cart.
        Assert.Equal(
            new[] { new NewOrder("plank", "Plank", 3), new NewOrder("rope", "Rope", 2), new NewOrder("crate", "Crate", 1), new NewOrder("cart", "Cart", 1) },
            split);
    }

    [Theory]
    [InlineData("crate", 1)] // the queued crate takes both logs first
    [InlineData("chest", 0)] // locked
    [InlineData("nope", 0)]  // not in the book
    public void SplitAnswersLockedUnknownAndShortOrdersAsIs(string key, int queuedCrates)
    {
        // Only the first case queues a crate ahead; it spends both logs and 3 of the 6 fibre, so
        // the new crate finds no logs and comes back unsplit.
        var queue = queuedCrates > 0 ? new[] { Entry("crate", "Crate", queuedCrates, 1) } : [];
        var order = new NewOrder(key, "Thing", 1);

        // Every case expects exactly the order passed in, whether it is short, locked or unknown
        // to the book.
        Assert.Equal(new[] { order }, QueueForecast.Split(queue, Book, Stock(2, 6), [], 4, order));
    }

    [Fact]
    public void AddMergesOnlyIntoTheBottomOrderWithTheSameKeyAndTopUpFlag()
    {
        var queue = new CraftQueue();
        queue.Add("plank", "Plank", 2);
        queue.Add("rope", "Rope", 1);
        queue.Add("plank", "Plank", 3);      // bottom is rope: a new order
        queue.Add("plank", "Plank", 1);      // bottom is plank: merged
        queue.Add("plank", "Plank", 4, true); // a top-up never merges into a plain order

        Assert.Equal(
            new[] { ("plank", 2, false), ("rope", 1, false), ("plank", 4, false), ("plank", 4, true) },
            queue.Entries.Select(e => (e.Key, e.Crafts, e.IsTopUp)));
        // Merging never reuses ids: each remaining entry has its own.
        Assert.Equal(queue.Entries.Count, queue.Entries.Select(e => e.Id).Distinct().Count());
    }

    [Fact]
    public void PushFrontBehindHeadLandsInTheSecondSlotAndMergesThere()
    {
        var queue = new CraftQueue();
        queue.Add("plank", "Plank", 1);
        queue.Add("rope", "Rope", 1);

        queue.PushFront("crate", "Crate", 1, behindHead: true);
        queue.PushFront("crate", "Crate", 2, behindHead: true);
        queue.PushFront("box", "Box", 1);

        // Plank, rope becomes plank, crate, rope. The second behind-head push finds crate in slot
        // two and adds to it, 1 + 2 = 3. The plain push then goes before plank, at index 0.
        Assert.Equal(new[] { ("box", 1), ("plank", 1), ("crate", 3), ("rope", 1) }, queue.Entries.Select(e => (e.Key, e.Crafts)));
    }

    [Fact]
    public void MoveClampsTheTargetIndexIntoTheQueue()
    {
        var queue = new CraftQueue();
        foreach (var key in new[] { "a", "b", "c" }) queue.Add(key, key, 1);
        var ids = queue.Entries.ToDictionary(e => e.Key, e => e.Id);

        // Index 5 is past the end of three entries and lands last, giving b, c, a; -3 then lands
        // first.
        queue.Move(ids["a"], 5);
        Assert.Equal("bca", string.Concat(queue.Entries.Select(e => e.Key)));
        queue.Move(ids["c"], -3);
        Assert.Equal("cba", string.Concat(queue.Entries.Select(e => e.Key)));
    }

    [Theory]
    [InlineData(2, new[] { 1 })]
    [InlineData(3, new int[0])]
    [InlineData(5, new int[0])]
    public void ProgressCountsCraftsOffAndRemovesTheOrderAtZero(int counted, int[] left)
    {
        var queue = new CraftQueue();
        queue.Add("plank", "Plank", 3);

        queue.Progress(queue.Entries[0].Id, counted);

        // With three crafts, counting 2 leaves 1, counting 3 removes the order, and counting 5
        // also removes it, keeping no negative remainder.
        Assert.Equal(left, queue.Entries.Select(e => e.Crafts));
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(1, "crate")]
    [InlineData(2, "box,cart,crate")]
    public void ChainMarksReachOnlyAsManyLayersAsMaxDepth(int maxDepth, string marked)
    {
        // Plank and rope are one step, chest is locked: never marked.
        var marks = ChainMarks.Find(Book, Stock(10, 10), new HashSet<string>(), maxDepth);

        // Depth 1 marks only crate, whose plank and rope are one step from raw stock. Depth 2 adds
        // box (crate, then its parts) and cart, which needs a crate too. Depth 0 marks nothing.
        Assert.Equal(marked, string.Join(",", marks.Keys.Order()));
    }

    [Fact]
    public void ChainMarksSkipRecipesCraftableNowAndNameTheIntermediates()
    {
        // Box is passed as craftable now, so it gets no mark even at depth 2.
        var marks = ChainMarks.Find(Book, Stock(10, 10), new HashSet<string> { "box" }, 2);

        Assert.Equal(new[] { "cart", "crate" }, marks.Keys.Order());
        // The counts are crafts, not items: 4 planks at 2 per craft is Plank ×2, plus one rope
        // craft.
        Assert.Equal("Makes first: Plank ×2, Rope ×1", marks["crate"]);
    }

    [Fact]
    public void PlanCountsTheSecondLayerAsMissingAtDepthOne()
    {
        var box = Book.Find("box")!;

        // At depth 1 the crate may be made first but its planks and rope may not, so the crate's
        // own parts come back as missing.
        var shallow = Assert.IsType<CraftPlan.Short>(CraftPlanner.Plan(Book, Stock(10, 10), box, 1, 1));
        Assert.Equal(new Dictionary<int, int> { [Plank] = 4, [Rope] = 1 }, shallow.Missing);
        // Depth 2 allows both layers, giving a ready plan with the parts first, then the crate,
        // then the box.
        var deep = Assert.IsType<CraftPlan.Ready>(CraftPlanner.Plan(Book, Stock(10, 10), box, 1, 2));
        Assert.Equal(new[] { "plank", "rope", "crate", "box" }, deep.Steps.Select(s => s.Recipe.Key));
    }

    [Fact]
    public void PlanHandsDownTheStockEachOrderLeavesAndTotalsShortFirst()
    {
        var queue = new[]
        {
            Entry("crate", "First crate", 1, 1),
            Entry("crate", "Second crate", 1, 2),
            Entry("chest", "Chest", 1, 3),
        };

        // Two logs and six fibre cover one crate; the second finds only the fibre the first left.
        var outlook = QueueForecast.Plan(queue, Book, Stock(2, 6), [], 4, Name);

        // The first crate spends both logs and 3 fibre. The second finds 0 logs and 3 fibre,
        // enough for its rope but not its 2 plank crafts. The chest is reported locked.
        Assert.Equal(
            new[]
            {
                new OrderOutlook(1, OrderState.MakesFirst, "Makes first: Plank x2, Rope x1"),
                new OrderOutlook(2, OrderState.Short, "Short: Log x2"),
                new OrderOutlook(3, OrderState.Locked, "Not unlocked yet"),
            },
            outlook.Orders);
        // The two crates need 2 logs and 3 fibre each, 4 and 6 in all, against 2 and 6 in stock,
        // so logs are 2 short and fibre 0; the locked chest adds nothing.
        Assert.Equal(
            new[] { new MaterialTotal(Log, "Log", 4, 2, 2), new MaterialTotal(Fibre, "Fibre", 6, 6, 0) },
            outlook.Totals);
        // The heads-up names the first short order by its queue name and the material through
        // Name.
        Assert.Equal("Heads up: Second crate is short of Log x2. The queue will stop there.", outlook.HeadsUp);
    }
}
