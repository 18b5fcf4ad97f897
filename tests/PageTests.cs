using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class PageTests
{
    /// <summary>Job 3.</summary>
    [Fact]
    public void OpeningAWorkbenchInstallsTheTabWhichReportsReadyAndShowsWhatItsAddQueued()
    {
        using var game = new GameProcess();
        using var browser = new Browser(game);

        browser.Click("[data-open-bench='3001']");
        game.WaitForLog("page script running");
        browser.Click("#ch-tab");
        browser.Click("[data-ch=add][data-key=rope]");

        browser.WaitFor("[data-ch-order]", text => text.Contains("Rope"));
    }
}
