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
        using var browser = new Browser(game);
        browser.Click("[data-open-bench='3001']");
        game.WaitForLog("page script running");
        browser.Click("#ch-tab");

        browser.Click("[data-ch=add][data-key=crate]");
        browser.WaitFor("#ch-body", text => text.Contains("Crate"));
        browser.Click("[data-ch=start]");

        game.WaitForLog("queue finished", 60);
        browser.Script("document.querySelector('[data-tab=bench]').click()");
        File.WriteAllText("/tmp/run.log", game.Log + "\n----\n" + game.Output);
    }
}
