/*
 * Checks three helpers behind home storage. HomeOwners.ToAdd picks which home storage ids to add
 * beside the linked ones. MaterialPool answers whether stacks cover a recipe's needs. RefreshBatch
 * holds rebuild requests and runs only the latest.
 */
using CraftingHub.Core;
using Xunit;

namespace CraftingHub.Tests.Rules;

// Jobs 12 and 13: every home storage as if linked, the craftable check's stack pool, and the
// batched recipe-list rebuilds.
public class StorageRules
{
    [Fact]
    public void ToAddGivesEachNewHomeIdOnceInHomeOrderSkippingZeroExcludedAndLinked()
    {
        // From homes 0, 6, 4, 2, 3, 2, 5, 1: 0 is dropped, 4 and 1 are already linked, 3 is
        // excluded and 2 appears once, leaving 6, 2, 5.
        var added = HomeOwners.ToAdd(new long[] { 1, 4 }, new long[] { 0, 6, 4, 2, 3, 2, 5, 1 }, new long[] { 3 });

        Assert.Equal(new long[] { 6, 2, 5 }, added);
    }

    [Fact]
    public void ToAddRefillsTheCallersBuffersInsteadOfAddingToThem()
    {
        var seen = new HashSet<long> { 2, 9 };
        var list = new List<long> { 7 };

        // Seen already holds 2 and the list holds 7; both are cleared first, so 2 is still added
        // and 7 is gone.
        var added = HomeOwners.ToAdd(new long[] { 1 }, new long[] { 2, 1 }, new long[0], seen, list);

        Assert.Same(list, added);
        Assert.Equal(new long[] { 2 }, added);
    }

    [Theory]
    [InlineData(8, true)]
    [InlineData(4, true)] // the 5 alone fills a need of 4
    [InlineData(9, false)]
    public void WholeStacksLargestFirstTheLastMayHoldMoreThanIsStillNeeded(int needed, bool covers)
    {
        // Item 1 comes in stacks of 3 and 5: a need of 8 takes both, 4 is met by the 5 alone, and
        // 9 is more than the 8 in all.
        var pool = MaterialPool.From(new[] { (1, 3), (1, 5) });

        Assert.Equal(covers, pool.Covers(new Dictionary<int, int> { [1] = needed }));
    }

    [Fact]
    public void AnEmptyStackCountsAsOneAndEveryMaterialMustBeCovered()
    {
        // The empty stack adds 1, making 3 of item 1; a need for item 3, which has no stacks,
        // fails the whole check.
        var pool = MaterialPool.From(new[] { (1, 2), (1, 0), (2, 1) });

        Assert.True(pool.Covers(new Dictionary<int, int> { [1] = 3, [2] = 1 }));
        Assert.False(pool.Covers(new Dictionary<int, int> { [1] = 4, [2] = 1 }));
        Assert.False(pool.Covers(new Dictionary<int, int> { [1] = 1, [3] = 1 }));
    }

    [Fact]
    public void ARequestWhileIdleIsHeldAndFlushRunsOnlyTheLatestOnce()
    {
        var batch = new RefreshBatch<string>();
        var ran = new List<string>();

        // While idle, each request is held and the later one replaces the earlier.
        Assert.False(batch.RunsNow("first"));
        Assert.False(batch.RunsNow("second"));
        Assert.True(batch.IsHolding);

        // Flush returns true when it runs a held request and false when nothing is held.
        Assert.True(batch.Flush(ran.Add));
        Assert.False(batch.Flush(ran.Add));
        Assert.Equal(new[] { "second" }, ran);
    }

    [Fact]
    public void ARequestMadeWhileFlushingRunsAtOnceAndIsNotHeld()
    {
        var batch = new RefreshBatch<string>();
        var runsNow = false;
        batch.RunsNow("outer");

        // The request made inside Flush runs at once and leaves nothing held.
        batch.Flush(_ => runsNow = batch.RunsNow("inner"));

        Assert.True(runsNow);
        Assert.False(batch.IsHolding);
    }

    [Fact]
    public void DropDiscardsTheHeldRequest()
    {
        var batch = new RefreshBatch<string>();
        var ran = new List<string>();
        batch.RunsNow("view");

        // After Drop, Flush finds nothing to run.
        batch.Drop();

        Assert.False(batch.Flush(ran.Add));
        Assert.Empty(ran);
    }
}
