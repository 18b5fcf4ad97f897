/*
 * Runs the game as its own process with a browser at the workbench and crafts one red cloth
 * through the shade picker, checking the dye count in the shade button's title before and after.
 */
using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class DyeTests
{
    /// <summary>Job 15.</summary>
    [Fact]
    public void AShadeIsQueuedAndCraftedAsItsOwnRecipeAndNeedsItsDye()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        Assert.Equal("Red: takes 1 dye per craft, you have 1", browser.Title("[data-ch=shade][data-dye='9']"));

        browser.Click("[data-ch=shade][data-dye='9']");
        browser.Click("[data-ch=add][data-key='3,3,9']");
        browser.WaitFor("[data-ch-order]", text => text.Contains("Red cloth"));
        browser.Click("[data-ch=start]");

        game.WaitForLog("queue finished", 60);
        browser.WaitFor("#home-stock", text => text.Contains("Red cloth ×1"));
        // The count falls from 1 to 0: the one craft used the only dye.
        Assert.Equal("Red: takes 1 dye per craft, you have 0", browser.Title("[data-ch=shade][data-dye='9']"));
    }
}
