/*
 * Drives the craft queue through the workbench page of a separately run game: adding orders
 * together with their intermediates, editing and reordering them, craftability marks, and the
 * per-order stock notes, totals and warning. WaitForOrders polls the order names until they match.
 */
using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class QueueTests
{
    /// <summary>Job 4.</summary>
    [Fact]
    public void AddQueuesThePartsFirstAndOrdersCanBeResizedMovedRemovedClearedAndMerged()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);

        browser.Click("[data-ch=add][data-key=crate]");
        browser.WaitFor("#ch-status", text => text == "Queued Crate ×1");
        Assert.Equal(["Plank", "Rope", "Crate"], browser.Texts("[data-ch-order] .ch-name"));

        // The tab moves focus out of the field after typing 3; the order then reads in crafts.
        browser.Type("[data-ch-order]:nth-child(2) [data-ch=amount]", "3\t");
        browser.WaitFor("[data-ch-order]:nth-child(2)", text => text.Contains("crafts"));
        browser.Drag("[data-ch-order]:nth-child(3) [data-ch=drag]", "[data-ch-order]:nth-child(1)");
        WaitForOrders(browser, "Crate", "Plank", "Rope");
        browser.Click("[data-ch-order]:nth-child(2) [data-ch=remove]");
        WaitForOrders(browser, "Crate", "Rope");
        // Rope kept its amount of 3 through the move and through the removal of Plank.
        Assert.Equal("3", browser.Value("[data-ch-order]:nth-child(2) [data-ch=amount]"));

        browser.Click("[data-ch=clear]");
        WaitForOrders(browser);
        browser.Click("[data-ch=add][data-key=rope]");
        // A second add of the same recipe merges into the single Rope order and raises its amount
        // to 2.
        browser.Click("[data-ch=add][data-key=rope]");
        browser.WaitFor("#ch-status", text => text == "Queued Rope ×1");
        WaitForOrders(browser, "Rope");
        browser.WaitFor("[data-ch-order]", text => text.Contains("crafts"));
        Assert.Equal("2", browser.Value("[data-ch-order] [data-ch=amount]"));
    }

    /// <summary>Job 8.</summary>
    [Fact]
    public void OnlyRecipesCraftableOnceTheirIntermediatesAreMadeAreMarked()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);

        browser.WaitFor("[data-ch-recipe=crate] .ch-mark", text => text == "Makes first: Plank ×2, Rope ×1");
        Assert.True(browser.Has("[data-ch=chain][data-key=crate]"));
        foreach (var unmarked in new[] { "plank", "lantern", "beacon" })
        {
            Assert.False(browser.Has($"[data-ch-recipe={unmarked}] .ch-mark"), unmarked);
            Assert.False(browser.Has($"[data-ch=chain][data-key={unmarked}]"), unmarked);
        }
    }

    /// <summary>Job 9.</summary>
    [Fact]
    public void EachOrderShowsItsStateFromTheStockEarlierOrdersLeaveWithTotalsAndAHeadsUp()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);

        browser.Click("[data-ch=add][data-key=crate]");
        browser.Click("[data-ch=add][data-key=torch]");
        WaitForOrders(browser, "Plank", "Rope", "Crate", "Torch");

        // Notes follow the stock left by earlier orders, so by the time Torch comes up the logs
        // are 1 short.
        Assert.Equal(["Ready", "Ready", "Ready", "Short: Log x1"], browser.Texts("[data-ch-order] .ch-note"));
        Assert.Equal("Heads up: Torch is short of Log x1. The queue will stop there.", browser.Text("#ch-headsup"));
        // One row per material with cells joined by tabs: Log with 6 and 5 and a shortfall of 1.
        Assert.Equal(["Log\t6 / 5\tshort 1"], browser.Texts("#ch-materials tr"));
    }

    /// <summary>
    /// With no names it waits for an empty queue; it polls every 100 ms and after about 100 tries
    /// asserts, so the failure shows both lists.
    /// </summary>
    private static void WaitForOrders(Browser browser, params string[] names)
    {
        for (var tries = 0; !browser.Texts("[data-ch-order] .ch-name").SequenceEqual(names); tries++)
        {
            if (tries > 100) Assert.Equal(names, browser.Texts("[data-ch-order] .ch-name"));
            Thread.Sleep(100);
        }
    }
}
