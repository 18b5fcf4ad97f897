/*
 * Runs the game end to end. Each test starts a GameProcess, drives its page in a headless browser
 * through Browser, and checks the status line, the order list, and the game's log and output.
 * Waits poll until a text passes or time runs out, and the 60-second waits cover a whole queue.
 */
using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class RunTests
{
    /// <summary>Job 5.</summary>
    [Fact]
    public void CraftQueueMakesEveryOrderWithItsIntermediatesAndFinishes()
    {
        // Both are disposed at the end of the test, the browser first because it is declared
        // later.
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        browser.Click("[data-ch=add][data-key=crate]");

        browser.Click("[data-ch=start]");

        // Both the log line and the page's status are checked, then the home stock shows the crate
        // that was made.
        game.WaitForLog("queue finished", 60);
        browser.WaitFor("#ch-status", text => text == "queue finished");
        browser.WaitFor("#home-stock", text => text.Contains("Crate ×1"));
    }

    /// <summary>Job 5: a head order that is short, and Stop, end the run with their reason and keep the queue.</summary>
    [Fact]
    public void AShortOrderAndStopEndTheRunWithTheirReasonKeepingTheQueue()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        browser.Click("[data-ch=add][data-key=beacon]");
        browser.Click("[data-ch=start]");

        // The beacon is one log short, so the run ends on its first order with that reason, and
        // the order stays queued.
        browser.WaitFor("#ch-status", text => text == "can't make Beacon ×1: short of Log ×1");
        Assert.Equal(["Beacon"], browser.Texts("[data-ch-order] .ch-name"));
        // Clearing the queue before starting planks keeps the beacon out of the second run.
        browser.Click("[data-ch=clear]");
        browser.StartPlanks();
        browser.Click("[data-ch=stop]");
        browser.WaitFor("#ch-status", text => text == "stopped");
        // Stop ends the run, but the plank order it was working on stays.
        Assert.Equal(["Plank"], browser.Texts("[data-ch-order] .ch-name"));
    }

    /// <summary>Job 6.</summary>
    [Fact]
    public void CraftWithIntermediatesPutsTheRecipeFirstAndMakesItWithItsParts()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        browser.Click("[data-ch=add][data-key=rope]");

        // Rope is already queued, and the chained crate goes before it, with its planks made as
        // intermediates.
        browser.Click("[data-ch=chain][data-key=crate]");

        browser.WaitFor("#ch-status", text => text == "Making Crate ×1 with its intermediates");
        Assert.Equal(["Crate", "Rope"], browser.Texts("[data-ch-order] .ch-name"));
        game.WaitForLog("made Crate ×1", 60);
        Assert.Contains("made Plank ×2 (intermediate)", game.Log);
    }

    /// <summary>Job 7: closing pauses with a toast, reopening carries on.</summary>
    [Fact]
    public void ClosingTheWorkbenchPausesTheRunAndReopeningCarriesOn()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        browser.StartPlanks();

        browser.CloseWorkbench();

        // With default settings the pause text says any workbench will do; opening 3001 resumes
        // the run and the planks finish.
        game.WaitForLog("queue paused: the workbench closed; the queue carries on when you open any workbench");
        game.WaitFor(() => game.Output.Contains("toast (Info) Crafting Hub: the workbench closed"), "the pause's toast");
        browser.Click("[data-open-bench='3001']");
        game.WaitForLog("queue resumed");
        game.WaitForLog("queue finished", 60);
    }

    /// <summary>Job 7 with OtherBenches off: another workbench keeps the run paused and refuses a craft now.</summary>
    [Fact]
    public void APausedRunWaitsForItsOwnWorkbenchWhenOtherBenchesIsOff()
    {
        // The config text turns OtherBenches off under the Queue section.
        using var game = new GameProcess("[Queue]\nOtherBenches = false\n");
        using var browser = Browser.AtWorkbench(game);
        browser.StartPlanks();
        browser.CloseWorkbench();
        game.WaitForLog("queue paused: the workbench closed; the queue carries on when you open it again");

        // Bench 3002 is another workbench, so the status says the run waits for its own bench.
        browser.Click("[data-open-bench='3002']");
        browser.Click("#ch-tab");
        browser.WaitFor("#ch-status", text => text.StartsWith("the queue carries on at the workbench it was running on"));
        browser.Click("[data-ch=chain][data-key=crate]");
        // Chaining a crate while paused is refused with the paused status.
        browser.WaitFor("#ch-status", text => text.StartsWith("the queue is paused and carries on at the workbench it was running on"));
        browser.CloseWorkbench();
        // Only reopening bench 3001 lets the planks finish.
        browser.Click("[data-open-bench='3001']");

        game.WaitForLog("queue finished", 60);
    }

    /// <summary>Job 7 with ResumeOnReopen off: closing stops the run, keeping the queue.</summary>
    [Fact]
    public void ClosingTheWorkbenchStopsTheRunWhenResumeOnReopenIsOff()
    {
        using var game = new GameProcess("[Queue]\nResumeOnReopen = false\n");
        using var browser = Browser.AtWorkbench(game);
        browser.StartPlanks();

        browser.CloseWorkbench();

        // Without ResumeOnReopen, closing stops the run with a warning toast instead of the info
        // toast a pause gives.
        game.WaitForLog("queue stopped: the workbench closed; the queue is kept, press Craft queue to carry on");
        game.WaitFor(() => game.Output.Contains("toast (Warning) Crafting Hub: the workbench closed"), "the stop's toast");
    }

    /// <summary>Job 14.</summary>
    [Fact]
    public void TooLittleStaminaStopsTheRunWithItsNoticeAndRestingLetsItCarryOn()
    {
        // The world's stamina line drops from 30 to 4, and the test expects 2 stamina per plank
        // craft.
        var world = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.txt")).Replace("stamina | 30 | 30 | 2", "stamina | 4 | 30 | 2");
        using var game = new GameProcess(world: world);
        using var browser = Browser.AtWorkbench(game);
        browser.WaitFor("#ch-stamina", text => text.StartsWith("Stamina 4"));
        browser.Click("[data-ch=add][data-key=plank]");
        // Ctrl+A makes the typed 3 replace the amount; 3 crafts would need 6 stamina.
        browser.Type("[data-ch-order] [data-ch=amount]", "3\t");
        browser.WaitFor("[data-ch-order]", text => text.Contains("crafts"));
        browser.Click("[data-ch=start]");

        // Two crafts use all 4 stamina, so the third stops with 0 left.
        browser.WaitFor("#ch-status", text => text == "Out of stamina: Plank needs 2 per craft, you have 0", 30);
        browser.WaitFor("#ch-stamina .ch-notice", text => text.StartsWith("Stamina too low to craft."));
        // Finished crafts are taken off the order, leaving 1 of the 3.
        Assert.Equal("1", browser.Value("[data-ch-order] [data-ch=amount]"));
        Assert.Contains("finished crafts are counted", game.Log);
        // Resting and starting again lets the last craft finish.
        browser.Click("#rest");
        browser.Click("[data-ch=start]");
        game.WaitForLog("queue finished", 60);
    }
}
