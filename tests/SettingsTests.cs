/*
 * Edits the config file of a running game and checks that the session picks up each change,
 * through log lines, tool output and the page. Edit rewrites the file by plain text replacement.
 */
using CraftingHub.Tests.Support;
using Xunit;

namespace CraftingHub.Tests;

public class SettingsTests
{
    /// <summary>Job 2, with the depth clamp: a negative MaxDepth reads as intermediates off.</summary>
    [Fact]
    public void EditedConfigReachesTheRunningSessionAndLogsTheSettingsLine()
    {
        using var game = new GameProcess();
        using var browser = new Browser(game);
        browser.Click("[data-open-bench='3001']");
        browser.Click("#ch-tab");
        // The crate's mark is waited for first, so its later absence comes from the edit.
        browser.WaitFor("[data-ch-recipe=crate] .ch-mark", text => text.Contains("Makes first"));

        // A negative MaxDepth reads as intermediates off, which takes away the crate's Makes first
        // mark.
        Edit(game, ("MaxDepth = 4", "MaxDepth = -2"), ("UseAllHomeStorages = True", "UseAllHomeStorages = False"));

        game.WaitForLog("intermediates off, marks on, keep stocked on");
        game.WaitForLog("workbenches use only their linked storages");
        browser.WaitForAbsent("[data-ch-recipe=crate] .ch-mark");
    }

    /// <summary>UiScale: 0 at start sends nothing; a size, then 0, clears it again.</summary>
    [Fact]
    public void UiScaleReachesTheToolkitAndZeroClearsOnlyASizeSent()
    {
        using var game = new GameProcess();
        // Waiting for the startup settings line means the check below sees a session that has
        // already read UiScale 0.
        game.WaitForLog("intermediates up to 4 deep");
        Assert.DoesNotContain("UI size of CraftingHub", game.Output);

        Edit(game, ("UiScale = 0", "UiScale = 300"));
        // 300 is clamped to 200%.
        game.WaitFor(() => game.Output.Contains("UI size of CraftingHub: 200%"), "the clamped size");
        // Both spellings are replaced with 0, so the edit lands whether the file holds 300 or 200.
        Edit(game, ("UiScale = 300", "UiScale = 0"), ("UiScale = 200", "UiScale = 0"));
        game.WaitFor(() => game.Output.Contains("UI size of CraftingHub: follows the toolkit's UiScale"), "the size cleared");
    }

    /// <summary>The game's language: the page's words, marks and status lines follow it.</summary>
    [Fact]
    public void TheTabFollowsTheGamesLanguage()
    {
        using var game = new GameProcess();
        using var browser = Browser.AtWorkbench(game);

        browser.Click("[data-lang=zh]");
        browser.WaitFor("#ch-tab", text => text == "队列");
        // Marks and status lines switch language too, not only the tab label.
        browser.WaitFor("[data-ch-recipe=crate] .ch-mark", text => text == "先制作：木板 ×2、绳子 ×1");
        browser.Click("[data-ch=add][data-key=rope]");
        browser.WaitFor("#ch-status", text => text == "已加入队列：绳子 ×1");

        browser.Click("[data-lang=en]");
        browser.WaitFor("#ch-tab", text => text == "Queue");
    }

    /// <summary>
    /// Pairs are applied in order to the whole text; a From that is not present leaves the text
    /// unchanged.
    /// </summary>
    private static void Edit(GameProcess game, params (string From, string To)[] edits)
    {
        var text = File.ReadAllText(game.ConfigPath);
        foreach (var (from, to) in edits) text = text.Replace(from, to);
        File.WriteAllText(game.ConfigPath, text);
    }
}
