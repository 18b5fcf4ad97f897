/*
 * Tests the keep-stock parts without the game: TargetFile reading and writing text, KeepStore over
 * a real file, KeepSlot following the current save and guarding edits, and the orders TopUpPlanner
 * builds. Item ids and the recipe book come from the statically imported Recipes. FakeStore keeps
 * saves in memory and can be told to fail loading or saving.
 */
using CraftingHub.Adapters;
using CraftingHub.Core;
using Xunit;
using static CraftingHub.Tests.Rules.Recipes;

namespace CraftingHub.Tests.Rules;

// Jobs 10 and 11: keep targets saved per save, the slot that follows the save, and top-ups.
public class KeepRules
{
    private static KeepTargets Targets(params KeepTarget[] targets) => new(targets);

    private static KeepTarget Keep(int item, string key, string name, int count) => new(item, key, name, count);

    [Fact]
    public void WriteThenReadRoundTripsOneSaveAndLeavesOtherSavesAndCommentsAlone()
    {
        // Columns are save, item, count, recipe key and name; the "other" line reads back as a
        // crate kept at 3.
        var before = TargetFile.Header + "\n# my note\nother\t5\t3\tcrate\tCrate\nA\t2\t9\tplank\tOld plank\n";
        // A tab and a percent sign in the names check that both survive the round trip.
        var mine = Targets(Keep(Plank, "plank", "Plank\twith tab", 4), Keep(Crate, "crate", "Crate 100%", 1));

        var text = TargetFile.Write(before, "A", mine);
        // Writing twice checks that a rewrite replaces A's lines and adds no second header.
        text = TargetFile.Write(text, "A", mine);

        Assert.Equal(mine.All, TargetFile.Read(text, "A").All);
        Assert.Equal(new[] { Keep(Crate, "crate", "Crate", 3) }, TargetFile.Read(text, "other").All);
        Assert.Contains("# my note\n", text);
        Assert.Single(text.Split('\n'), line => line == TargetFile.Header);
        Assert.DoesNotContain("Old plank", text);
    }

    [Fact]
    public void KeepStoreRoundTripsEachSaveThroughTheFile()
    {
        var dir = Directory.CreateTempSubdirectory("keeprules").FullName;
        try
        {
            var store = new KeepStore(Path.Combine(dir, "targets.txt"), _ => { });

            Assert.Empty(Assert.IsType<TargetLoad.Loaded>(store.Load("A")).Targets.All); // no file yet
            Assert.True(store.Save("A", Targets(Keep(Plank, "plank", "Plank", 4))));
            // Saving B rewrites the same file, and A's line must survive it.
            Assert.True(store.Save("B", Targets(Keep(Crate, "crate", "Crate", 1))));

            Assert.Equal(new[] { Keep(Plank, "plank", "Plank", 4) }, Assert.IsType<TargetLoad.Loaded>(store.Load("A")).Targets.All);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void KeepStoreWithAnUnreadableFileLoadsUnreadableAndRefusesToSave()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("keeprules").FullName, "targets.txt");
        File.WriteAllText(path, "A\t2\t4\tplank\tPlank\n");
        var store = new KeepStore(path, _ => { });

        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) // held by someone else: unreadable
        {
            Assert.IsType<TargetLoad.Unreadable>(store.Load("A"));
            Assert.False(store.Save("A", Targets(Keep(Plank, "plank", "Plank", 9))));
        }
        // Once the handle is released, the file still holds the original count of 4, not 9.
        Assert.Equal("A\t2\t4\tplank\tPlank\n", File.ReadAllText(path));
    }

    private sealed class FakeStore : ITargetStore
    {
        public Dictionary<string, KeepTargets> Saves { get; } = new();
        public bool IsReadable { get; set; } = true;
        public bool SaveWorks { get; set; } = true;

        /// <summary>
        /// A save that was never stored loads as empty targets, just as a missing file does.
        /// </summary>
        public TargetLoad Load(string save) =>
            IsReadable ? new TargetLoad.Loaded(Saves.TryGetValue(save, out var t) ? t : new KeepTargets()) : new TargetLoad.Unreadable();

        /// <summary>
        /// Reports the chosen result without storing anything, so only the slot's own copy holds
        /// edits.
        /// </summary>
        public bool Save(string save, KeepTargets targets) => SaveWorks;
    }

    [Fact]
    public void FollowReportsASwitchOnlyBetweenTwoDifferentSavesAndEmptiesTheTargets()
    {
        var store = new FakeStore();
        store.Saves["A"] = Targets(Keep(Plank, "plank", "Plank", 4));
        var slot = new KeepSlot(store);

        // The first save seen is not a switch, since no save came before it.
        Assert.False(slot.Follow("A"));
        slot.Load();
        Assert.Single(slot.Targets.All);
        // Moving to no save empties the targets without counting as a switch.
        Assert.False(slot.Follow(null));
        Assert.Empty(slot.Targets.All);
        Assert.False(slot.Follow("A"));  // back to the same save
        slot.Follow(null);
        Assert.True(slot.Follow("B"));   // the save before the gap was A
        Assert.False(slot.Follow("B"));
    }

    [Fact]
    public void EditsAreRefusedUntilALoadSucceeds()
    {
        var store = new FakeStore { IsReadable = false };
        var slot = new KeepSlot(store);
        var keep = Keep(Plank, "plank", "Plank", 4);

        // Set answers NoSave while no save has been followed, and Unreadable until a Load has read
        // the store.
        Assert.Equal(KeepEdit.NoSave, slot.Set(keep));
        slot.Follow("A");
        Assert.Equal(KeepEdit.Unreadable, slot.Set(keep)); // never loaded
        Assert.Equal(SlotLoad.Unreadable, slot.Load());
        Assert.Equal(KeepEdit.Unreadable, slot.Set(keep));
        // The refused edits left the targets empty.
        Assert.Empty(slot.Targets.All);

        store.IsReadable = true;
        Assert.Equal(SlotLoad.Read, slot.Load());
        Assert.Equal(KeepEdit.Saved, slot.Set(keep));
    }

    [Fact]
    public void AFailedSaveIsNotSavedButTheEditStays()
    {
        var slot = new KeepSlot(new FakeStore { SaveWorks = false });
        slot.Follow("A");
        slot.Load();

        Assert.Equal(KeepEdit.NotSaved, slot.Set(Keep(Plank, "plank", "Plank", 4)));
        Assert.Equal(new[] { Keep(Plank, "plank", "Plank", 4) }, slot.Targets.All);
    }

    [Theory]
    [InlineData(0, 0)] // only the kept planks could make it
    [InlineData(2, 1)] // logs make fresh planks instead
    public void ACrateTopUpNeverEatsTheKeptPlanks(int logs, int crates)
    {
        // Planks are kept at 4 and exactly 4 are held, so a crate can only use planks made fresh
        // from logs.
        var targets = new[] { Keep(Plank, "plank", "Plank", 4), Keep(Crate, "crate", "Crate", 1) };
        var stock = new Dictionary<int, int> { [Plank] = 4, [Log] = logs, [Fibre] = 3 };
        var held = new Dictionary<int, int> { [Plank] = 4, [Crate] = 0 };

        var plan = TopUpPlanner.Plan(targets, Book, stock, held, [], 4);

        // Crafts summed over the crate orders: 0 with no logs, where Crate is also listed as
        // short, and 1 with 2 logs.
        Assert.Equal(crates, plan.Orders.Where(o => o.Recipe.Key == "crate").Sum(o => o.Crafts));
        Assert.Equal(crates == 0, plan.Short.Contains("Crate"));
        Assert.DoesNotContain(plan.Orders, o => o.Recipe.Key == "plank");
    }

    [Theory]
    [InlineData("", 1)]      // 2 of 4 planks: one craft of two
    [InlineData("plank", 0)] // the queued craft brings two planks
    [InlineData("crate", 2)] // the queued crate takes the two held
    public void QueuedOrdersNetChangeCountsAsOnTheWay(string queued, int plankCrafts)
    {
        // Plank is kept at 4 with 2 held; the queue's net change to planks counts as already on
        // the way.
        var targets = new[] { Keep(Plank, "plank", "Plank", 4) };
        var stock = new Dictionary<int, int> { [Plank] = 2, [Log] = 10, [Fibre] = 3 };
        var held = new Dictionary<int, int> { [Plank] = 2 };
        // One queued entry of the chosen recipe, or none for the empty key.
        var queue = queued == "" ? [] : new[] { new QueueEntry(queued, queued, 1, false, 1) };

        var plan = TopUpPlanner.Plan(targets, Book, stock, held, queue, 4);

        Assert.Equal(plankCrafts, plan.Orders.Sum(o => o.Crafts));
    }

    [Theory]
    [InlineData("nope", "the queue holds Thing, which this workbench cannot make")]
    [InlineData("chest", "the queue holds Thing, which is not unlocked yet")]
    public void AMissingOrLockedQueuedRecipeMakesTheTopUpWait(string key, string waiting)
    {
        var targets = new[] { Keep(Plank, "plank", "Plank", 4) };
        var stock = new Dictionary<int, int> { [Log] = 10 };

        // Planks are wanted and logs are there, yet a queued entry the book cannot run holds back
        // the whole top-up.
        var plan = TopUpPlanner.Plan(targets, Book, stock, new Dictionary<int, int> { [Plank] = 0 }, [new QueueEntry(key, "Thing", 1, false, 1)], 4);

        Assert.Equal(waiting, plan.Waiting);
        Assert.Empty(plan.Orders);
    }
}
