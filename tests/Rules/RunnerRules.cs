/*
 * Drives QueueRunner one Tick at a time with hand-made bench views and clock times in seconds,
 * checking the command each tick returns. The Func passed with each tick is the plan, and NotAsked
 * fails the test if a tick consults it. Clicked brings each run to the filling state, so later
 * ticks show how the runner settles, crafts, confirms, credits, pauses or stops. The last three
 * tests check TickFailures, which reports failed ticks at most once a minute and calls the stop
 * callback when a streak reaches twenty.
 */
using CraftingHub.Core;
using Xunit;
using Cmd = CraftingHub.Core.RunnerCommand;

namespace CraftingHub.Tests.Rules;

// Jobs 5, 6, 7, 14 and 17: the runner's stops, crediting, pause and resume, craft-now placing,
// and the tick-failure limit. Every runner starts at time 0 on bench 7 with one Plank order (id 1).
public class RunnerRules
{
    /// <summary>
    /// Unlike the shared book's plank, this one takes two of item 1 per craft, so one craft laid
    /// out means exactly 2 of item 1 on the bench.
    /// </summary>
    private static readonly Recipe Plank = new("plank", "Plank", 2, 2, new Dictionary<int, int> { [1] = 2 }, false);
    private static readonly Dictionary<int, int> Nothing = new();
    /// <summary>
    /// The bench is not open and nothing is on it; every pause and stop test closes with this view.
    /// </summary>
    private static readonly BenchView Closed = new(false, false, false, 0, Nothing, 0);

    /// <summary>
    /// An open, idle, empty bench; the id lets tests tell the run's own bench 7 from another one.
    /// </summary>
    private static BenchView Idle(long benchId = 7) => new(true, false, false, 5, Nothing, 0, BenchId: benchId);

    // Exactly one craft's materials on the bench, the preview shown.
    private static BenchView LaidOut => Idle() with { Contents = new Dictionary<int, int> { [1] = 2 }, PreviewReady = true };

    /// <summary>
    /// Each call builds a fresh Plank craft step with the given count, for ticks that are allowed
    /// to ask the plan.
    /// </summary>
    private static Func<NextStep> Step(int crafts) => () => new NextStep.Craft(new CraftStep(Plank, crafts), true, 1);

    /// <summary>
    /// Throwing makes any tick that asks for the next step fail, so a passing test proves the tick
    /// decided without the plan.
    /// </summary>
    private static NextStep NotAsked() => throw new InvalidOperationException("the plan is not asked here");

    // A started run that has clicked the recipe at time 0, so it is filling.
    private static QueueRunner Clicked(int crafts = 3, bool resumeOnReopen = true, bool otherBenches = false)
    {
        var runner = new QueueRunner(resumeOnReopen, otherBenches);
        runner.Start();
        // The first tick on an idle bench asks the plan and answers by clicking the step's recipe.
        Assert.Equal(new Cmd.ClickRecipe("plank"), runner.Tick(Idle(), 0, Step(crafts)));
        return runner;
    }

    [Fact]
    public void BlockedRightAfterAStepIsRecheckedOnceThenStopsWithItsReason()
    {
        var runner = Clicked(crafts: 1);
        runner.Tick(LaidOut, 0.1, NotAsked);
        // The fill seen at 0.1 is only crafted at 0.4, after it has settled; one craft is sent
        // because the step asked for one.
        Assert.Equal(new Cmd.Craft(1), runner.Tick(LaidOut, 0.4, NotAsked));
        runner.Tick(Idle() with { IsBusy = true }, 1.0, NotAsked);
        Assert.IsType<Cmd.ConfirmResult>(runner.Tick(Idle() with { HasResult = true }, 1.5, NotAsked));
        // Busy, then a result to confirm, then idle again closes the step with StepDone.
        Assert.IsType<Cmd.StepDone>(runner.Tick(Idle(), 2.0, NotAsked));

        var asked = 0;
        Func<NextStep> blocked = () => { asked++; return new NextStep.Blocked("short of logs"); };
        // At 2.1 the plan is asked and says blocked, but the runner does not stop yet.
        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(), 2.1, blocked));
        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(), 2.5, blocked)); // waits for the refresh
        Assert.Equal(1, asked);
        // Only a view with a refresh counted after the block lets the runner stop, carrying the
        // plan's reason.
        Assert.Equal(new Cmd.Stopped("short of logs", false), runner.Tick(Idle() with { Refreshes = 1 }, 2.6, blocked));
        Assert.False(runner.IsRunning);
    }

    [Theory]
    [InlineData(true, false, "Plank is locked")]
    [InlineData(false, true, "Out of stamina: Plank needs 5 per craft, you have 2")]
    public void OneCraftLaidOutButNoneAllowedStopsWhenLockedOrOutOfStamina(bool locked, bool byStamina, string reason)
    {
        var runner = Clicked();
        var refused = LaidOut with
        {
            MaxCrafts = 0, CraftLocked = locked, MaxByStamina = byStamina, Stamina = new StaminaRead(2.5f, 5f),
        };

        // A laid-out fill with 0 allowed crafts gets no answer at 0.2 or 0.4. The stop comes at
        // 0.5, and its reason follows the flags: locked, or stamina, where a read of 2.5 of 5
        // shows as "you have 2".
        Assert.Equal(Cmd.None.Instance, runner.Tick(refused, 0.2, NotAsked));
        Assert.Equal(Cmd.None.Instance, runner.Tick(refused, 0.4, NotAsked)); // still settling
        Assert.Equal(new Cmd.Stopped(reason, false, IsOutOfStamina: byStamina), runner.Tick(refused, 0.5, NotAsked));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(4, true)]
    public void AFillThatNeverComesRightIsRetriedThenStopsAfterTheTimeout(int logsOnBench, bool tooMuch)
    {
        var runner = Clicked();
        // The craft needs exactly 2 of item 1, so an empty bench and one holding 4 are both wrong
        // fills.
        var bench = Idle() with { Contents = logsOnBench > 0 ? new Dictionary<int, int> { [1] = logsOnBench } : Nothing };

        Assert.Equal(Cmd.None.Instance, runner.Tick(bench, 0.5, NotAsked));
        // By 3.0 the runner clicks the recipe again to retry the fill, still without asking the
        // plan.
        Assert.Equal(new Cmd.ClickRecipe("plank"), runner.Tick(bench, 3.0, NotAsked));
        var reason = (tooMuch ? Texts.TooMuchOnBench : Texts.NotLaidOut).Say(false, "Plank");
        // By 6.1 it gives up, with a reason that depends on whether too much or nothing is on the
        // bench.
        Assert.Equal(new Cmd.Stopped(reason, false), runner.Tick(bench, 6.1, NotAsked));
    }

    [Theory]
    [InlineData(true, 4)]
    [InlineData(false, 0)]
    public void ProvenResultsAreCreditedAsTheyLandCappedAtTheSentCount(bool proven, int credited)
    {
        var runner = Clicked(crafts: 10);
        // Ten crafts are planned but the bench allows 4, so Craft(4) is sent; results start
        // counted at 12.
        var laid = LaidOut with { MaxCrafts = 4, Results = new ResultCount(12, 12), ResultsProven = proven };
        runner.Tick(laid, 0.1, NotAsked);
        Assert.Equal(new Cmd.Craft(4), runner.Tick(laid, 0.4, NotAsked));

        var busy = laid with { IsBusy = true, IsCrafting = true, Contents = Nothing };
        // Results climb from 12 to 14 and then to 19 while crafting, 7 in all, more than the 4
        // crafts sent.
        var made = new[]
        {
            runner.Tick(busy with { Results = new ResultCount(14, 14) }, 1.0, NotAsked),
            runner.Tick(busy with { Results = new ResultCount(19, 19) }, 1.5, NotAsked), // 7 results, 4 sent
        }.OfType<Cmd.Made>().ToList();
        var over = busy with { IsBusy = false, IsCrafting = false, HasResult = true };
        Assert.IsType<Cmd.ConfirmResult>(runner.Tick(over, 2.0, NotAsked));
        var done = Assert.IsType<Cmd.StepDone>(runner.Tick(over with { HasResult = false }, 2.5, NotAsked));

        // Proven results are credited to order 1 by Made commands, at most the 4 sent. Unproven
        // ones credit nothing, and StepDone reports all 4 as uncredited.
        Assert.All(made, m => Assert.Equal(1, m.OrderId));
        Assert.Equal(credited, made.Sum(m => m.Crafts));
        Assert.Equal((4, credited, 4 - credited), (done.Crafts, done.Credited, done.Uncredited));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ClosingTheBenchPausesOrWithoutResumeOnReopenStops(bool resumeOnReopen)
    {
        var runner = Clicked(resumeOnReopen: resumeOnReopen);

        // With ResumeOnReopen the closed bench pauses the run, which still counts as running;
        // without it the run stops and is neither running nor paused.
        Cmd expected = resumeOnReopen ? new Cmd.Paused(Texts.Paused.Pick(false)) : new Cmd.Stopped(Texts.Closed.Pick(false), false);
        Assert.Equal(expected, runner.Tick(Closed, 1, NotAsked));
        Assert.Equal(resumeOnReopen, runner.IsPaused);
        Assert.Equal(resumeOnReopen, runner.IsRunning);
    }

    [Fact]
    public void ReopeningTheSameBenchResumesAfterTheSettleAndAsksThePlanAfresh()
    {
        var runner = Clicked();
        runner.Tick(Closed, 1, NotAsked);

        // Reopening the same bench at 2.0 gives nothing until 3.0, a second later, when it resumes
        // without asking the plan.
        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(), 2.0, NotAsked));
        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(), 2.9, NotAsked));
        Assert.Equal(new Cmd.Resumed(Texts.Resumed.Pick(false)), runner.Tick(Idle(), 3.0, NotAsked));
        // The next tick asks the plan again rather than reusing the step that was filling when the
        // bench closed.
        Assert.Equal(new Cmd.ClickRecipe("plank"), runner.Tick(Idle(), 3.1, Step(3)));
    }

    [Fact]
    public void AnotherBenchWithOtherBenchesOffSaysSoOnceAndStaysPaused()
    {
        var runner = Clicked();
        runner.Tick(Closed, 1, NotAsked);

        // With OtherBenches off, opening bench 8 gives the elsewhere message once; later ticks
        // there return None.
        Assert.Equal(new Cmd.Paused(Texts.Elsewhere.Pick(false)), runner.Tick(Idle(8), 2, NotAsked));
        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(8), 5, NotAsked));
        Assert.True(runner.IsPaused);
        // Its own bench still brings it back.
        runner.Tick(Idle(7), 6, NotAsked);
        // Back at bench 7, the tick at 6 settles and the one at 7 resumes.
        Assert.Equal(new Cmd.Resumed(Texts.Resumed.Pick(false)), runner.Tick(Idle(7), 7, NotAsked));
    }

    [Fact]
    public void AnotherBenchWithOtherBenchesOnResumesThere()
    {
        var runner = Clicked(otherBenches: true);
        // With OtherBenches on, closing already gives the any-bench pause message.
        Assert.Equal(new Cmd.Paused(Texts.PausedAnyBench.Pick(false)), runner.Tick(Closed, 1, NotAsked));

        Assert.Equal(Cmd.None.Instance, runner.Tick(Idle(8), 2, NotAsked));
        // Bench 8 resumes after the same one-second settle.
        Assert.Equal(new Cmd.Resumed(Texts.ResumedAnyBench.Pick(false)), runner.Tick(Idle(8), 3, NotAsked));
    }

    [Fact]
    public void CraftNowGoesInFrontWhenIdleBehindTheHeadWhileAStepRunsAndIsRefusedWhilePaused()
    {
        var runner = new QueueRunner();
        runner.Start();
        // Before any step runs, a craft-now order goes to the front.
        Assert.Equal(CraftNowPlace.Front, runner.CraftNowPlace);

        runner.Tick(Idle(), 0, Step(3));
        // Once a step is running, craft-now goes behind the head.
        Assert.Equal(CraftNowPlace.BehindHead, runner.CraftNowPlace);

        runner.Tick(Closed, 1, NotAsked);
        // A paused run refuses craft-now.
        Assert.Equal(CraftNowPlace.Refused, runner.CraftNowPlace);
    }

    [Fact]
    public void TickFailuresReportTheFirstThenAtMostOnceAMinute()
    {
        var failures = new TickFailures();

        // Times are in milliseconds. The first failure is reported at once, and 59_999 falls
        // inside the minute and returns null. At 60_000 the report counts the 2 failures since the
        // last report and 3 in all.
        Assert.Contains("1 since the last report, 1 in all", failures.Failed(0, "boom", () => true));
        Assert.Null(failures.Failed(59_999, "boom", () => true));
        Assert.Contains("2 since the last report, 3 in all", failures.Failed(60_000, "boom", () => true));
    }

    [Fact]
    public void TwentyTickFailuresInARowStopTheRunOnce()
    {
        var failures = new TickFailures();
        var stops = 0;

        // A streak of 19 never calls the stop callback.
        for (var i = 1; i <= 19; i++) failures.Failed(i, "boom", () => ++stops > 0);
        Assert.Equal(0, stops);
        // The 20th failure calls stop, and failures 21 to 25 do not call it again.
        for (var i = 20; i <= 25; i++) failures.Failed(i, "boom", () => ++stops > 0);
        Assert.Equal(1, stops);
    }

    [Fact]
    public void ASucceededTickStartsTheStreakOver()
    {
        var failures = new TickFailures();
        var stops = 0;

        for (var i = 0; i < 19; i++) failures.Failed(i, "boom", () => ++stops > 0);
        // Succeeded resets the streak, so two runs of 19 with a success between them never stop.
        failures.Succeeded();
        for (var i = 0; i < 19; i++) failures.Failed(i, "boom", () => ++stops > 0);
        Assert.Equal(0, stops);
        // One more failure makes 20 in the new streak and stops the run.
        failures.Failed(99, "boom", () => ++stops > 0);
        Assert.Equal(1, stops);
    }
}
