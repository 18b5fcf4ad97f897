/*
 * Runs the plugin inside the test process against the HostGame fixture that every test in the
 * class shares, calling the game's workbench reducers directly and advancing frames with
 * game.Host.Frame or FramesUntil. A rebuild of the recipe list shows up as a new list object, so
 * the helpers capture the list and wait until the reference changes. Messages go to the web view's
 * handler as if the page had posted them. Settings are changed by editing the config file and
 * waiting for the plugin's log line, and Dispose restores the bench and the storage setting after
 * each test.
 */
using System.Diagnostics;
using CraftingHub.Tests.Support;
using GameCore;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using Xunit;

namespace CraftingHub.Tests;

/// <summary>
/// The only class that starts the game in this process: the game stand-in's state and the plugin's
/// hooks are one per process. After each test the bench is closed and the settings are as they were.
/// </summary>
public class HostTests(HostGame game) : IClassFixture<HostGame>, IDisposable
{
    private const int LogItem = 1;
    /// <summary>
    /// Counts the exceptions FailInTick throws; it is static because Harmony calls the prefix as a
    /// static method.
    /// </summary>
    private static int _failedTicks;

    /// <summary>Job 1.</summary>
    [Fact]
    public void StartBindsTheEightSettingsLogsStartAndSettingsAndHooksEverything()
    {
        // The eight entries with their defaults and one description line must appear in the config
        // file at game.ConfigPath.
        var config = File.ReadAllText(game.ConfigPath);
        foreach (var entry in new[] { "UiScale = 0", "UseAllHomeStorages = True", "MaxDepth = 4", "ShowMarks = True",
                     "KeepStocked = True", "AutoStart = True", "ResumeOnReopen = True", "OtherBenches = True" })
            Assert.Contains(entry, config);
        Assert.Contains("## How many layers of intermediates", config);

        var log = game.Log;
        Assert.Contains("===== Crafting Hub 0.10.3 started", log);
        Assert.Contains("intermediates up to 4 deep, marks on, keep stocked on, auto start on, resume on reopen on, other workbenches on", log);
        // Each of the five hooks must report itself, and no hook may have failed.
        foreach (var hooked in new[] { "hooked the workbench's storage list", "watching the workbench recipe list",
                     "watching for finished crafts", "workbench recipe list rebuilds are batched", "listening for workbench page messages" })
            Assert.Contains(hooked, log);
        Assert.DoesNotContain("could not hook", log);
    }

    /// <summary>Job 12. Bench 3001 is linked to the Chest (3 logs); the Shed holds 2, the basket and the Seed box 20 each.</summary>
    [Fact]
    public void EveryHomeStorageButTheBasketAndTheExcludedOnesJoinsTheBenchWhileTheSettingIsOn()
    {
        Open(3001);
        // With every home storage in use the torch is within reach, while the beacon still lacks
        // logs.
        Assert.True(CanCraft("torch"));
        Assert.False(CanCraft("beacon"));

        // Off before the click: the logs it lays out stay within reach on the bench itself.
        UseAllHomeStorages(false);
        // Asks for a rebuild and waits for the new list, so CanCraft reads values computed under
        // the new setting.
        Rebuild();
        Assert.False(CanCraft("torch"));

        UseAllHomeStorages(true);
        Rebuild();
        // The bench ends with 4 logs, more than the Chest's 3, so the click drew logs from other
        // home storages too.
        Reducer_Web_ToolTable.RA_RecipeClick(Game.Table, Game.ItemView, "torch", 0);
        Assert.Equal(4, Count(3001, LogItem));
        Assert.Equal(1, Count(2002, LogItem));
    }

    /// <summary>Job 13: held until the next frame, or a click that needs the list; dropped on close.</summary>
    [Fact]
    public void RebuildsWaitForTheNextFrameOrAClickAndACloseDropsThem()
    {
        Open(3001);
        // Same and NotSame on the list object tell whether a rebuild has run.
        var list = Game.Table.RecipeList;
        RefreshRecipeList();
        Assert.Same(list, Game.Table.RecipeList);
        game.Host.Frame();
        Assert.NotSame(list, Game.Table.RecipeList);

        list = Game.Table.RecipeList;
        RefreshRecipeList();
        Reducer_Web_ToolTable.RA_RecipeClick(Game.Table, Game.ItemView, "beacon", 0); // too few logs: nothing is laid out
        // The click needed the list, so the held rebuild ran at once, before any frame.
        Assert.NotSame(list, Game.Table.RecipeList);

        list = Game.Table.RecipeList;
        Reducer_Web_ToolTable.RA_Close(Game.Table);
        // After the close, a frame passes without a new list being built.
        game.Host.Frame();
        Assert.Same(list, Game.Table.RecipeList);
    }

    /// <summary>Job 13: each rebuild checks one answer per unlocked recipe against the game's rule.</summary>
    [Fact]
    public void ThePooledCheckAgreesWithTheGameOn400AnswersAndIsThenUsedAlone()
    {
        Open(3001);
        // Asks for a rebuild on every frame until the log reports 400 matching answers.
        game.FramesUntil(() =>
        {
            RefreshRecipeList();
            return game.Log.Contains("the fast craftable check matched the game's on 400 recipes, it is used alone from now on");
        }, "400 answers compared");
        // The line for switching back to the game's own check must be absent.
        Assert.DoesNotContain("the game's own is used from now on", game.Log);
    }

    /// <summary>Job 17. No browser is attached, so the run waits at the bench for its click.</summary>
    [Fact]
    public void TwentyFailingTicksInARowStopTheQueueWithTheRepeatedErrorsStatus()
    {
        Open(3001);
        var harmony = new Harmony("craftinghub.tests.ticks");
        try
        {
            // One plank order, then start; both go straight to the web view's handler as page
            // messages would.
            Post("add|plank|1");
            Post("start");
            game.FramesUntil(() => game.Log.Contains("queue started: Craft queue"), "the run");

            // A void prefix lets IsUIActive run as usual unless FailInTick throws, which it does
            // only while HubSession.Tick is on the stack.
            harmony.Patch(AccessTools.Method(typeof(ReduxUISystem), nameof(ReduxUISystem.IsUIActive)),
                prefix: new HarmonyMethod(typeof(HostTests), nameof(FailInTick)));
            game.FramesUntil(() => game.Log.Contains("queue stopped: the craft queue stopped after repeated errors; details are in BepInEx/crafting-hub.log"), "the stop");

            // Twenty failures stop the queue, and exactly one "tick failed (" report is written,
            // counting 1 since the last report and 1 in all.
            Assert.Equal(20, _failedTicks);
            Assert.Single(game.Log.Split("tick failed (").Skip(1));
            Assert.Contains("tick failed (1 since the last report, 1 in all): System.InvalidOperationException: the UI check failed", game.Log);
        }
        finally
        {
            // The patch is removed before the clear, so the tick that empties the queue runs
            // normally; 0.3 s of real time gives that tick room to happen.
            harmony.UnpatchAll(harmony.Id);
            Post("clear");
            var ticked = DateTime.UtcNow.AddSeconds(0.3);
            game.FramesUntil(() => DateTime.UtcNow > ticked, "a tick to clear the queue");
        }
    }

    /// <summary>
    /// Runs after every test: closes the bench so the next Open waits for a fresh list, and turns
    /// UseAllHomeStorages back on if a test left it off.
    /// </summary>
    public void Dispose()
    {
        Reducer_Web_ToolTable.RA_Close(Game.Table);
        if (File.ReadAllText(game.ConfigPath).Contains("UseAllHomeStorages = False")) UseAllHomeStorages(true);
    }

    /// <summary>
    /// Reads the current stack text so only calls made during HubSession.Tick fail; other callers
    /// of IsUIActive see no change.
    /// </summary>
    private static void FailInTick()
    {
        if (!new StackTrace().ToString().Contains("HubSession.Tick")) return;
        _failedTicks++;
        throw new InvalidOperationException("the UI check failed");
    }

    /// <summary>
    /// Swaps the setting's text in the config, e.g. isOn false turns "UseAllHomeStorages = True"
    /// into "UseAllHomeStorages = False" since bool prints as True or False, and passes the log
    /// text expected for the new state.
    /// </summary>
    private void UseAllHomeStorages(bool isOn) => game.EditConfig("UseAllHomeStorages = " + !isOn, "UseAllHomeStorages = " + isOn,
        isOn ? "workbenches use every home storage" : "workbenches use only their linked storages");

    /// <summary>
    /// Adds the prefix every hub message carries and delivers the message on the calling thread,
    /// bypassing the page server's queue.
    /// </summary>
    private static void Post(string message)
        => ReduxUISystem.Instance.GetWebUILayer()!.canvasWebViewPrefab.WebView.HandleMessageEmitted("slmod|craftinghub|" + message);

    /// <summary>
    /// Opens the bench and waits until the recipe list object changes, which marks the bench's
    /// first rebuild.
    /// </summary>
    private void Open(long bench)
    {
        var list = Game.Table.RecipeList;
        Game.Open(bench);
        game.FramesUntil(() => Game.Table.RecipeList != list, "the bench's recipe list");
    }

    private void Rebuild()
    {
        var list = Game.Table.RecipeList;
        RefreshRecipeList();
        game.FramesUntil(() => Game.Table.RecipeList != list, "a rebuild");
    }

    private static void RefreshRecipeList() => Reducer_Web_ToolTable.RefreshRecipeList(Game.Table, Game.Furniture, Game.ItemView);

    /// <summary>
    /// Linear search by recipe key; an absent key throws, so a missing recipe fails the test
    /// instead of reading as not craftable.
    /// </summary>
    private static bool CanCraft(string key)
    {
        for (var i = 0; i < Game.Table.RecipeList.Count; i++)
            if (Game.Table.RecipeList[i].RecipeKey.Value == key) return Game.Table.RecipeList[i].CanCraft.Value;
        throw new KeyNotFoundException(key);
    }

    /// <summary>
    /// Sums the item's count over every stack the owner holds; an owner with no stack list counts
    /// 0.
    /// </summary>
    private static int Count(long owner, int item)
    {
        var stacks = State_Extensions_Item.GetItemDataList(Game.ItemView, owner);
        var count = 0;
        for (var i = 0; stacks is not null && i < stacks.Count; i++)
            if (stacks[i].ItemConfigId == item) count += stacks[i].ItemCount;
        return count;
    }
}
