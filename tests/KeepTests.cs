/*
 * Runs the game as its own process with a targets file of tab-separated lines holding a
 * percent-encoded save name, item, kept count, recipe key and name. The tests cover top-ups when
 * the bench opens, keep table edits that are written back for the current save only, the
 * KeepStocked switch, and the swap of targets when another save loads. The page's buttons use the
 * plain save name while the file stores it encoded.
 */
using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class KeepTests
{
    /// <summary>
    /// Belongs to River Camp; edits to Hollow Farm's targets must leave this line untouched.
    /// </summary>
    private const string OtherSave = "River%20Camp\t4\t2\trope\tRope";

    /// <summary>Job 10.</summary>
    [Fact]
    public void KeptItemsAreToppedUpOnOpeningAndKeepEditsAreSavedForThisSaveOnly()
    {
        using var game = new GameProcess(targets: $"Hollow%20Farm\t2\t3\tplank\tPlank\n{OtherSave}\n");
        using var browser = Browser.AtWorkbench(game);

        // 0 of 3 planks are held and each craft makes two, so two crafts are queued; after the run
        // the row reads 4 / 3.
        game.WaitForLog("Keep stocked: Plank 0/3 -> x2");
        game.WaitForLog("queue finished", 60);
        browser.WaitFor("#ch-keep tr[data-item='2']", text => text.Contains("4 / 3"));

        browser.Type("[data-ch=count][data-key=rope]", "2");
        browser.Click("[data-ch=keep][data-key=rope]");
        browser.WaitFor("#ch-keep tr[data-item='4']", text => text.Contains("/ 2"));
        browser.Click("#ch-keep [data-ch=unkeep][data-item='2']");
        browser.WaitForAbsent("#ch-keep tr[data-item='2']");
        // Comment lines are skipped and the rest sorted: Hollow Farm's line now holds only the
        // rope at 2, and River Camp's line is unchanged.
        Assert.Equal(["Hollow%20Farm\t4\t2\trope\tRope", OtherSave],
            File.ReadAllLines(game.TargetsPath).Where(line => !line.StartsWith('#')).Order());
    }

    [Fact]
    public void WithKeepStockedOffTargetsAreNeitherShownNorToppedUp()
    {
        using var game = new GameProcess("[Targets]\nKeepStocked = false\n", targets: "Hollow%20Farm\t2\t3\tplank\tPlank\n");
        using var browser = Browser.AtWorkbench(game);

        browser.WaitFor("[data-ch-recipe=plank]", text => text.Contains("Plank"));
        // Gives the hub time in which a top-up would have been queued, so the empty checks below
        // mean something.
        Thread.Sleep(2500);

        Assert.False(browser.Has("#ch-keep"));
        Assert.False(browser.Has("[data-ch=keep]"));
        Assert.Empty(browser.Texts("[data-ch-order]"));
    }

    /// <summary>Job 11.</summary>
    [Fact]
    public void AnotherSaveEmptiesTheQueueStopsTheRunAndSwapsInItsTargets()
    {
        using var game = new GameProcess(targets: OtherSave + "\n");
        using var browser = Browser.AtWorkbench(game);
        browser.StartPlanks();
        browser.CloseWorkbench();
        game.WaitForLog("queue paused");

        browser.Click("[data-load-save='River Camp']");
        browser.Click("[data-open-bench='3001']");
        browser.Click("#ch-tab");

        game.WaitForLog("queue stopped: another save was loaded");
        game.WaitForLog("another save was loaded; the queue was emptied");
        browser.WaitFor("#ch-keep tr[data-item='4']", text => text.StartsWith("Rope"));
        Assert.False(browser.Has("[data-ch-order]"));
        browser.CloseWorkbench();
        browser.Click("[data-load-save='Hollow Farm']");
        browser.Click("[data-open-bench='3001']");
        browser.Click("#ch-tab");
        browser.WaitForAbsent("#ch-keep tr[data-item='4']");
    }
}
