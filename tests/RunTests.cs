using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class RunTests
{
    /// <summary>Job 5.</summary>
    [Fact]
    public void CraftQueueMakesEveryOrderWithItsIntermediatesAndFinishes()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        browser.Click("[data-ch=add][data-key=crate]");
        browser.WaitFor("#ch-body", text => text.Contains("Crate"));

        browser.Click("[data-ch=start]");

        game.WaitForLog("queue finished", 60);
        browser.WaitFor("#ch-status", text => text == "queue finished");
        browser.WaitFor("#home-stock", text => text.Contains("Crate ×1"));
    }
}
