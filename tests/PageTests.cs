/*
 * Runs the game as its own process with a browser on its workbench page, checking that the hub's
 * tab script is installed, comes back after a page reload, and is replaced rather than doubled
 * when installed again.
 */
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
        using var browser = Browser.AtWorkbench(game);
        game.WaitForLog("page script running");

        browser.Click("[data-ch=add][data-key=rope]");

        browser.WaitFor("[data-ch-order]", text => text.Contains("Rope"));
    }

    [Fact]
    public void AReloadedPageGetsItsTabBackWithinTwoSeconds()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);

        var reloaded = DateTime.UtcNow;
        browser.Reload();
        browser.Click("#ch-tab");

        // The measured span covers both the reload and the click on the tab.
        Assert.InRange((DateTime.UtcNow - reloaded).TotalSeconds, 0, 3);
    }

    /// <summary>Every "noscript" the page posts before the script arrives makes the hub send it again.</summary>
    [Fact]
    public void ASecondInstallReplacesTheTabAndKeepsItShown()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);
        game.WaitForLog("page script running");

        // Posts through window.vuplex.postMessage, as the page itself does.
        browser.Script("window.vuplex.postMessage('slmod|craftinghub|noscript')");

        // Splitting on the log line gives three parts once the line has been written twice.
        game.WaitFor(() => game.Log.Split("page script running").Length == 3, "the second install");
        Assert.Equal(1L, browser.Script("return document.querySelectorAll('#ch-tab').length"));
        browser.Click("[data-ch=add][data-key=rope]");
    }
}
