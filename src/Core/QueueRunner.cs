/*
 * A tick-driven state machine for a crafting queue. Each Tick takes a snapshot of the bench and a
 * callback for the plan's next step, and returns exactly one command for the caller to carry out:
 * click a recipe, craft a count, confirm a result, credit crafts made, give notice, pause, resume
 * or stop. QueueRunner moves Ready → Filling → Crafting → Collecting and back to Ready, and falls
 * into Paused/Resuming when the bench closes or a hand stays stuck. Every timer compares against
 * the `now` passed to Tick, so callers must pass one steadily rising clock in seconds. Start must
 * be called before Tick does anything. QueueToast turns a returned command into a toast only while
 * the bench is closed, and ReadThrottle limits how often the bench is read.
 */
using System;
using System.Collections.Generic;

namespace CraftingHub.Core
{
    /// <summary>
    /// One turn of Craft Queue: works through the crafts a plan hands it, one step per check.
    ///     pick a craft                      (next + the click)
    ///     Filling
    ///         wait for one craft's worth on the bench, settle, craft, send max   — or Stop
    ///     Crafting
    ///         wait for the batch's result   — or Stop
    ///     Collecting
    ///         collect it; then pick the next step — or finish
    /// Pure state transition; toasts belong to the caller.
    /// </summary>
    public sealed class QueueRunner
    {
        /// <summary>
        /// Quiet time required after the bench first holds one clean craft before the count is
        /// sent; also the wait before a lock or stamina stop is believed.
        /// </summary>
        public const double SettleSeconds = 0.25;
        /// <summary>
        /// Measured from entering Filling (_stageSince), which is pushed forward while the hand is
        /// held, so only hand-free time counts.
        /// </summary>
        public const double FillTimeoutSeconds = 6.0;
        /// <summary>
        /// Minimum gap between two recipe clicks; ClickAgain returns None inside it.
        /// </summary>
        public const double RecipeClickRetrySeconds = 0.75;
        /// <summary>
        /// After Crafting is entered, the bench must show busy or a result within this time, or the
        /// run stops as "did not start".
        /// </summary>
        public const double StartTimeoutSeconds = 4.0;
        /// <summary>
        /// While crafting, the bench must be neither busy nor holding a result for this long before
        /// the batch counts as over.
        /// </summary>
        public const double QuietDoneSeconds = 1.5;
        /// <summary>
        /// How long a confirmed result may stay on the bench in Collecting before the run stops.
        /// </summary>
        public const double CollectTimeoutSeconds = 4.0;
        /// <summary>
        /// Non-target steps allowed in a row; the counter resets on Start and whenever a target
        /// step finishes, and the 31st such pick stops the run.
        /// </summary>
        public const int MaxIntermediateBatches = 30;
        /// <summary>
        /// In Resuming, the reopened bench must stay open this long before the runner returns to
        /// Ready.
        /// </summary>
        public const double ResumeSettleSeconds = 1.0;
        /// <summary>
        /// A batch that stays active with no crafting and no result for this long is marked stale
        /// by WaitWhileBusy.
        /// </summary>
        public const double StaleBatchSeconds = 3.0;

        // If the bench is busy for this long with nothing to do, say so once.
        public const double BusyNoticeSeconds = 30.0;

        // The hand has been held this long with no craft to load — stop or pause with the reason
        // rather than waiting forever.
        public const double HeldHandSeconds = 10.0;

        // A passive wait the plan asked for ends on its own after this.
        public const double WaitLimitSeconds = 3.0;

        // Right after a step finishes, a Blocked verdict is checked once more before it is believed.
        public const double RecheckWindowSeconds = 1.0;

        /// <summary>
        /// Upper bound for IsAwaitingRefresh: the recheck waits for bench.Refreshes to change, or
        /// for this long, whichever comes first.
        /// </summary>
        public const double RefreshWaitSeconds = 2.0;

        // Two steps in a row that make nothing stop the run.
        public const int MaxEmptySteps = 2;

        /// <summary>
        /// Idle means not running; Paused and Resuming both count as running and paused, and Tick
        /// routes them to WaitForBench.
        /// </summary>
        enum Stage
        {
            Idle,
            Ready,
            Filling,
            Crafting,
            Collecting,
            Paused,
            Resuming
        }

        /// <summary>
        /// When false, a closed bench or a stuck hand stops the run instead of pausing it.
        /// </summary>
        bool _resumesOnReopen;
        /// <summary>
        /// Allows resuming at a bench whose id differs from _benchId; it also picks the
        /// paused/resumed wording.
        /// </summary>
        bool _resumesAtOtherBenches;
        /// <summary>
        /// Chooses the language of every text; defaults to a function that always returns false.
        /// </summary>
        readonly Func<bool> _isChinese;

        Stage _stage;
        /// <summary>
        /// Set only when PickNext takes a Craft step; cleared by EndStep, Stop, StuckHand and
        /// Interrupted, so a paused run always asks the plan afresh.
        /// </summary>
        NextStep.Craft? _current;
        /// <summary>
        /// Count sent with the Craft command; Counted never reports more than this.
        /// </summary>
        int _sentQuantity;
        /// <summary>
        /// High-water marks of the bench's batch counters, absorbed only after _hasSeenBatch is
        /// set.
        /// </summary>
        int _batchDone;
        int _batchSuccess;
        bool _hasSeenBatch;
        /// <summary>
        /// When true, busy means only IsCrafting, and a held hand stops the wait at once; it is
        /// cleared each tick once no batch is active or the bench is crafting again.
        /// </summary>
        bool _isBatchStale;
        (bool, bool, bool, int)? _busyWith;
        double _busySince;
        bool _hasToldBusy;
        bool _hasStarted;
        /// <summary>
        /// When the current stage was entered; the fill, start and collect timeouts and the resume
        /// settle all read it.
        /// </summary>
        double _stageSince;
        double? _settledSince;
        double _clickedAt;
        double? _quietSince;
        int _intermediateBatches;
        /// <summary>
        /// Last non-zero bench id seen; 0 means none since Start, and then any bench may resume the
        /// run.
        /// </summary>
        long _benchId;
        bool _hasToldElsewhere;
        double? _heldSince;
        /// <summary>
        /// Set by StuckHand so that WaitForBench will not resume until the bench shows the hand put
        /// down.
        /// </summary>
        bool _needsReopen;
        double? _waitingSince;
        /// <summary>
        /// _hasRechecked allows one recheck per finished step; _recheckSince and _recheckRefreshes
        /// hold the pending refresh wait.
        /// </summary>
        bool _hasRechecked;
        double? _recheckSince;
        int _recheckRefreshes;
        /// <summary>
        /// The bench's result count when the craft was sent; null makes result-based counting
        /// untrusted.
        /// </summary>
        ResultCount? _resultsAtSend;
        /// <summary>
        /// _made is the count from results, _credited is what was already reported through Made
        /// commands for this step.
        /// </summary>
        int _made;
        int _credited;
        int _emptySteps;
        /// <summary>
        /// Starts at negative infinity so IsTooSoonToTrust is false until a step has finished.
        /// </summary>
        double _stepDoneAt = double.NegativeInfinity;

        /// <summary>
        /// By default a closed bench pauses the run, and only the same bench may resume it.
        /// </summary>
        public QueueRunner(bool resumesOnReopen = true, bool resumesAtOtherBenches = false, Func<bool>? isChinese = null)
        {
            _resumesOnReopen = resumesOnReopen;
            _resumesAtOtherBenches = resumesAtOtherBenches;
            _isChinese = isChinese ?? (() => false);
        }

        /// <summary>Set how a stopped run pauses.</summary>
        public void Use(bool resumesOnReopen, bool resumesAtOtherBenches)
        {
            // Changes only later pause or stop decisions; the current stage is left as it is.
            _resumesOnReopen = resumesOnReopen;
            _resumesAtOtherBenches = resumesAtOtherBenches;
        }

        bool IsChinese => _isChinese();

        /// <summary>
        /// True while paused as well; only Stop puts the runner back to Idle.
        /// </summary>
        public bool IsRunning => _stage != Stage.Idle;
        public bool IsPaused => _stage is Stage.Paused or Stage.Resuming;

        /// <summary>
        /// Where a fresh goal's first step goes: refused while paused, at the front of the
        /// queue when no step is running, behind the head when one is.
        /// </summary>
        public CraftNowPlace CraftNowPlace =>
            IsPaused ? CraftNowPlace.Refused :
            _current == null ? CraftNowPlace.Front : CraftNowPlace.BehindHead;

        /// <summary>The order the current step's crafts are being made for — null when no step is running.</summary>
        public long? CraftingFor => _current?.OrderId;

        /// <summary>
        /// Ignored when already running, including while paused; resets the per-run counters, while
        /// _current is already null after any stop.
        /// </summary>
        public void Start()
        {
            if (IsRunning) return;
            _stage = Stage.Ready;
            _benchId = 0;
            _intermediateBatches = 0;
            _isBatchStale = false;
            _heldSince = null;
            _needsReopen = false;
            _waitingSince = null;
            _stepDoneAt = double.NegativeInfinity;
            _hasRechecked = false;
            _recheckSince = null;
            _emptySteps = 0;
        }

        /// <summary>
        /// Also callable from outside; it clears the stage and step but leaves counters for Start
        /// to reset.
        /// </summary>
        public RunnerCommand Stop(string reason, bool isDone = false, bool isOutOfStamina = false)
        {
            _stage = Stage.Idle;
            _current = null;
            return new RunnerCommand.Stopped(reason, isDone, isOutOfStamina);
        }

        /// <summary>
        /// One look at the bench. `next` is asked at most once per call.
        /// </summary>
        public RunnerCommand Tick(BenchView bench, double now, Func<NextStep> next)
        {
            // A stopped runner answers every tick with None and never calls `next`.
            if (_stage == Stage.Idle) return RunnerCommand.None.Instance;

            // Busy memory is only kept while the runner is Ready.
            if (_stage != Stage.Ready) _busyWith = null;

            // The pause path checks whether the bench is open itself, so it runs before the
            // closed-bench check.
            if (IsPaused) return WaitForBench(bench, now);

            // A closed bench in Ready, Filling, Crafting or Collecting is handled as an
            // interruption.
            if (!bench.IsOpen) return Interrupted(bench, now);

            // A read with id 0 keeps the last known id, so a blank read does not make the bench
            // look like a different one.
            if (bench.BenchId != 0) _benchId = bench.BenchId;
            // The stale mark lasts only while the batch stays active and idle.
            if (!bench.BatchActive || bench.IsCrafting) _isBatchStale = false;

            // Each stage handler returns the single command for this tick; Paused and Resuming
            // never reach this switch.
            return _stage switch
            {
                Stage.Ready => PickNext(bench, now, next),
                Stage.Filling => CraftWhenLaidOut(bench, now),
                Stage.Crafting => WaitForResult(bench, now),
                Stage.Collecting => WaitForCollect(bench, now),
                _ => RunnerCommand.None.Instance
            };
        }

        /// <summary>Does the bench hold exactly one craft of the recipe? `contents` is what it has, `materials` the recipe's.</summary>
        public static bool HoldsOneCraft(IReadOnlyDictionary<int, int> contents, IReadOnlyDictionary<int, int> materials)
            => HoldsCraft(contents, materials, (count, perCraft) => count == perCraft);

        /// <summary>The same, counting up — true when every material is there at least once per craft.</summary>
        public static bool HoldsAtLeastOneCraft(IReadOnlyDictionary<int, int> contents, IReadOnlyDictionary<int, int> materials)
            => HoldsCraft(contents, materials, (count, perCraft) => count >= perCraft);

        /// <summary>
        /// Example: materials {1:2, 5:1} with contents {1:2, 5:1} holds one craft; contents {1:4,
        /// 5:2} holds at least one but not exactly one; contents {1:2, 5:1, 9:1} fails on the count
        /// check. Empty contents with empty materials returns true.
        /// </summary>
        static bool HoldsCraft(IReadOnlyDictionary<int, int> contents, IReadOnlyDictionary<int, int> materials, Func<int, int, bool> isEnough)
        {
            // Anything on the bench the recipe does not ask for means it is not a clean craft.
            if (contents.Count != materials.Count) return false;
            // Every recipe material must be present and pass isEnough; together with the count
            // check, contents cannot hold any other id.
            foreach (var (id, perCraft) in materials)
                if (!contents.TryGetValue(id, out int count) || !isEnough(count, perCraft)) return false;
            return true;
        }

        /// <summary>
        /// Checks run in order: bench busy or holding a result, hand held, pending refresh; only
        /// then is the plan asked, and at most once.
        /// </summary>
        RunnerCommand PickNext(BenchView bench, double now, Func<NextStep> next)
        {
            // A busy bench, a result still waiting or a held hand: read the truth first.
            if (IsBusy(bench) || bench.HasResult) return WaitWhileBusy(bench, now);
            // The bench is free, so the next busy spell starts a fresh clock.
            _busyWith = null;
            if (bench.IsHandHeld) return WaitForHand(now);
            // The hand is down, so the held-hand clock is reset.
            _heldSince = null;

            // Returns before `next` is called, so the plan is not consulted on stale figures.
            if (IsAwaitingRefresh(bench, now)) return RunnerCommand.None.Instance;

            var plan = next();
            // A wait times out only over unbroken Wait answers; any other answer restarts it.
            if (plan is not NextStep.Wait) _waitingSince = null;
            switch (plan)
            {
                case NextStep.Finished:
                    // The only stop that is flagged as done, which QueueToast shows with the Done
                    // tone.
                    return Stop(Texts.QueueFinished.Pick(IsChinese), isDone: true);
                case NextStep.Wait wait:
                    return WaitForPlan(wait.Reason, now);
                case NextStep.Blocked blocked:
                    // Example: a step ends at 10.0 and Blocked comes at 10.3: the runner records
                    // the refresh count and returns None, waits until Refreshes changes or 12.3,
                    // then asks the plan again; a second Blocked is believed because _hasRechecked
                    // is now set.
                    if (IsTooSoonToTrust(now)) return Recheck(bench, now);
                    return Stop(blocked.Reason);
                case NextStep.Craft craft:
                    if (!craft.IsTarget)
                    {
                        // Counts intermediate picks since the last finished target step.
                        _intermediateBatches++;
                        if (_intermediateBatches > MaxIntermediateBatches)
                            return Stop(Texts.TooManyIntermediates.Say(IsChinese, MaxIntermediateBatches));
                    }
                    _current = craft;
                    _settledSince = null;
                    // Also the reference for the fill retry: ClickAgain waits
                    // RecipeClickRetrySeconds from here.
                    _clickedAt = now;  // suppresses the immediate retry while the just-clicked recipe takes the bench to fill it
                    // Restarts _stageSince, which the fill timeout measures from.
                    Enter(Stage.Filling, now);
                    return new RunnerCommand.ClickRecipe(craft.Step.Recipe.Key);
                default:
                    return Stop(Texts.NothingToCraft.Pick(IsChinese));
            }
        }

        /// <summary>The hand has been held with no craft long enough that something is stuck.</summary>
        RunnerCommand WaitForHand(double now)
        {
            // Example: hand seen held at 5.0 and the batch not stale, so None until 15.0, then
            // StuckHand; with a stale batch the limit is 0 and StuckHand comes on the first tick.
            _heldSince ??= now;
            if (now - _heldSince.Value < (_isBatchStale ? 0 : HeldHandSeconds))
                return RunnerCommand.None.Instance;
            return StuckHand();
        }

        /// <summary>
        /// Drops the step and either stops or pauses, depending on _resumesOnReopen.
        /// </summary>
        RunnerCommand StuckHand()
        {
            _heldSince = null;
            _current = null;   // the next start asks the plan afresh
            if (!_resumesOnReopen) return Stop(Texts.StuckStopped.Pick(IsChinese));
            // Enters Paused directly without Enter, so _stageSince is set later, when Resuming
            // starts.
            _stage = Stage.Paused;
            _needsReopen = true;
            _hasToldElsewhere = false;
            return new RunnerCommand.Paused(Texts.StuckPaused.Pick(IsChinese));
        }

        /// <summary>A passive wait the plan asked for — ends on its own, so the player is never left with a dead "still working" indicator.</summary>
        RunnerCommand WaitForPlan(string reason, double now)
        {
            // The clock starts at the first Wait in a row.
            _waitingSince ??= now;
            // Example: the first Wait comes at 40.0, so None until 43.0, then a stop with the
            // plan's own reason.
            if (now - _waitingSince.Value < WaitLimitSeconds) return RunnerCommand.None.Instance;
            return Stop(reason);
        }

        /// <summary>True while a step has only just finished and no recheck has been done yet.</summary>
        bool IsTooSoonToTrust(double now) => !_hasRechecked && now - _stepDoneAt < RecheckWindowSeconds;

        /// <summary>
        /// Returns None and only arms the wait; the next ticks are held in IsAwaitingRefresh before
        /// the plan is asked again.
        /// </summary>
        RunnerCommand Recheck(BenchView bench, double now)
        {
            _hasRechecked = true;
            _recheckSince = now;
            _recheckRefreshes = bench.Refreshes;
            return RunnerCommand.None.Instance;
        }

        /// <summary>Waits once for the bench's figures to be refreshed, so a Blocked verdict is not read on stale figures.</summary>
        bool IsAwaitingRefresh(BenchView bench, double now)
        {
            // No pending recheck means there is nothing to wait for.
            if (_recheckSince is not double since) return false;
            // Holds while the refresh counter is unchanged and the wait is under
            // RefreshWaitSeconds; either change ends the wait for good.
            if (bench.Refreshes == _recheckRefreshes && now - since < RefreshWaitSeconds) return true;
            _recheckSince = null;
            return false;
        }

        /// <summary>Waits out a busy bench; a batch that stays active without crafting is marked stale, and a long wait is told once.</summary>
        RunnerCommand WaitWhileBusy(BenchView bench, double now)
        {
            // A snapshot of what the bench shows; the busy clock runs only while this stays the
            // same.
            var tick = (bench.IsCrafting, bench.BatchActive, bench.HasResult, bench.BatchDone);
            // Null compared with a tuple is unequal, so the first busy tick always starts the
            // clock.
            if (_busyWith != tick)
            {
                _busyWith = tick;
                _busySince = now;
                _hasToldBusy = false;
            }

            // Example: batch active, no crafting and no result, unchanged since 20.0: at 23.0 it
            // is marked stale, and from then on IsBusy reads only IsCrafting so PickNext can move
            // on.
            if (bench.BatchActive && !bench.IsCrafting && !bench.HasResult && now - _busySince >= StaleBatchSeconds)
            {
                _isBatchStale = true;
                // Clearing the memory restarts the busy clock for whatever follows.
                _busyWith = null;
                return new RunnerCommand.Notice(Texts.StaleBatch.Pick(IsChinese));
            }

            // The busy notice is given at most once per unchanged busy spell.
            if (_hasToldBusy || now - _busySince < BusyNoticeSeconds) return RunnerCommand.None.Instance;
            _hasToldBusy = true;
            return new RunnerCommand.Notice(Texts.Busy.Pick(IsChinese));
        }

        /// <summary>
        /// A stale batch counts as busy only while the bench is really crafting.
        /// </summary>
        bool IsBusy(BenchView bench) => _isBatchStale ? bench.IsCrafting : bench.IsBusy;

        RunnerCommand CraftWhenLaidOut(BenchView bench, double now)
        {
            // PickNext always sets _current before entering Filling, so this does not throw here.
            var step = Current.Step;

            // A hand in the bench makes its figures unreliable.
            if (bench.IsHandHeld) return HoldFillClock(now);
            _heldSince = null;

            // True only when the bench holds the materials for one craft and nothing else.
            bool isSingle = HoldsOneCraft(bench.Contents, step.Recipe.Materials);
            // A clean single craft on an idle bench that the game allows zero times with its
            // preview ready means the game itself is refusing.
            if (isSingle && !IsBusy(bench) && bench.MaxCrafts < 1 && bench.PreviewReady)
                return HeldBackByGame(bench, now, step.Recipe);

            // Not ready to send: bench busy, no craft allowed yet, or contents wrong.
            if (IsBusy(bench) || bench.MaxCrafts < 1 || !isSingle)
            {
                // Any bad tick restarts the settle wait.
                _settledSince = null;
                // Example: Filling entered at 20.0 and still not ready at 26.1, so the run stops
                // with the reason FillFailure picks.
                if (now - _stageSince > FillTimeoutSeconds) return Stop(FillFailure(bench, step.Recipe));
                // An idle bench with the wrong contents suggests a dropped click, so the recipe is
                // clicked again, spaced by the retry gap.
                if (!IsBusy(bench) && !isSingle) return ClickAgain(step.Recipe.Key, now);

                // Still filling — wait.
                return RunnerCommand.None.Instance;
            }

            // Let the last click settle before the count is sent, then craft as many as
            // the step wants and the bench allows.
            _settledSince ??= now;
            // Example: the first ready tick is at 30.0, so the count is sent on the first tick at
            // or after 30.25.
            if (now - _settledSince.Value < SettleSeconds) return RunnerCommand.None.Instance;
            // Example: the step wants 10 crafts and the bench allows 4, so 4 are sent and the
            // counts are capped at 4.
            _sentQuantity = Math.Min(step.Crafts, bench.MaxCrafts);
            _batchDone = 0;
            _batchSuccess = 0;
            _hasSeenBatch = false;

            _hasStarted = false;
            _quietSince = null;
            // Baseline for CountResults; a null reading leaves result counting untrusted for this
            // step.
            _resultsAtSend = bench.Results;
            _made = 0;
            _credited = 0;
            // Crafting starts its start timeout from now.
            Enter(Stage.Crafting, now);
            return new RunnerCommand.Craft(_sentQuantity);
        }

        /// <summary>While the hand is held, the fill timers are restarted so they only run once it is put down.</summary>
        RunnerCommand HoldFillClock(double now)
        {
            // Keeps pushing the fill timeout forward, so held time never counts.
            _stageSince = now;
            // Lets ClickAgain click right away once the hand is down, since the gap already equals
            // the retry time.
            _clickedAt = now - RecipeClickRetrySeconds;
            _settledSince = null;
            return WaitForHand(now);
        }

        /// <summary>
        /// The bench holds one craft but the craft will not start. Unless it is locked or
        /// out of stamina the recipe is clicked again; otherwise, after settling, it stops
        /// with the reason.
        /// </summary>
        RunnerCommand HeldBackByGame(BenchView bench, double now, Recipe recipe)
        {
            // Neither locked nor stamina-limited: the refusal may be a dropped click, so the
            // recipe is clicked again until the fill timeout ends.
            if (!bench.CraftLocked && !bench.MaxByStamina)
            {
                _settledSince = null;
                return now - _stageSince <= FillTimeoutSeconds ? ClickAgain(recipe.Key, now) : Stop(FillFailure(bench, recipe));
            }

            // Lock and stamina verdicts must hold for SettleSeconds before the run stops.
            _settledSince ??= now;
            if (now - _settledSince.Value < SettleSeconds) return RunnerCommand.None.Instance;
            // Uses the bench's own lock text when it has any.
            if (bench.CraftLocked)
                return Stop(bench.LockText.Length > 0
                    ? Texts.LockedBecause.Say(IsChinese, recipe.Name, bench.LockText)
                    : Texts.Locked.Say(IsChinese, recipe.Name));
            // The only stop flagged as out of stamina.
            return Stop(OutOfStamina(bench.Stamina, recipe.Name), isOutOfStamina: true);
        }

        /// <summary>
        /// Cost and stamina held are quoted only when a read exists with a cost above zero.
        /// </summary>
        string OutOfStamina(StaminaRead? stamina, string recipeName)
            => stamina is { Cost: > 0 } cost
                ? Texts.OutOfStaminaCost.Say(IsChinese, recipeName, cost.Cost, cost.Have)
                : Texts.OutOfStamina.Say(IsChinese, recipeName);

        /// <summary>Picks the right stop line from what the bench shows.</summary>
        string FillFailure(BenchView bench, Recipe recipe)
        {
            // Busy until the timeout: the recipe never got laid out.
            if (IsBusy(bench)) return Texts.NotLaidOut.Say(IsChinese, recipe.Name);
            // A clean single craft the bench still refuses.
            if (HoldsOneCraft(bench.Contents, recipe.Materials)) return Texts.NoCraftAllowed.Say(IsChinese, recipe.Name);
            // Surplus of the right materials means too much on the bench; anything else means it
            // was not laid out.
            return (HoldsAtLeastOneCraft(bench.Contents, recipe.Materials)
                ? Texts.TooMuchOnBench
                : Texts.NotLaidOut).Say(IsChinese, recipe.Name);
        }

        /// <summary>
        /// A dropped click never responds, so after a pause the recipe is clicked again.
        /// The retry waits out the previous click first.
        /// </summary>
        RunnerCommand ClickAgain(string recipeKey, double now)
        {
            // Example: clicked at 50.0, so calls before 50.75 return None.
            if (now - _clickedAt < RecipeClickRetrySeconds) return RunnerCommand.None.Instance;
            _clickedAt = now;
            return new RunnerCommand.ClickRecipe(recipeKey);
        }

        /// <summary>
        /// Waits for the batch to start, collects a result as soon as the bench is idle with
        /// one, credits crafts while it runs, and finishes the step once the bench has been
        /// quiet long enough.
        /// </summary>
        RunnerCommand WaitForResult(BenchView bench, double now)
        {
            // Out means busy, by the stale-aware test, or holding a result.
            bool isOut = IsBusy(bench) || bench.HasResult;
            // Counting runs before the start check so nothing seen on this tick is lost.
            CountBatch(bench);
            CountResults(bench);
            // Once seen out, the step stays started for the rest of the step.
            if (isOut) _hasStarted = true;

            // The craft never started.
            if (!_hasStarted) return now - _stageSince <= StartTimeoutSeconds ? RunnerCommand.None.Instance : Stop(Texts.DidNotStart.Say(IsChinese, Current.Step.Recipe.Name));

            // Uses bench.IsBusy, not the stale-aware test: a result is confirmed only when the
            // bench reports itself fully idle.
            if (bench.HasResult && !bench.IsBusy)
            {
                // Collecting restarts _stageSince for the collect timeout.
                Enter(Stage.Collecting, now);
                return new RunnerCommand.ConfirmResult();
            }

            // Still running, so the quiet clock is cleared and any new crafts are credited.
            if (isOut)
            {
                _quietSince = null;
                return CreditMade(bench);
            }

            // Only once the bench has been quiet for a while is the batch over.
            _quietSince ??= now;
            // Example: quiet from 60.0, so crafts keep being credited until 61.5, then the step
            // finishes.
            if (now - _quietSince.Value < QuietDoneSeconds) return CreditMade(bench);
            return FinishStep(bench, now);
        }

        /// <summary>Credits this order's crafts the moment they happen — not at the end of the step.</summary>
        RunnerCommand CreditMade(BenchView bench)
        {
            // Counted is capped at the sent count, so credit never goes beyond it.
            int made = Counted(bench);
            // Non-target steps are never credited, so their _credited stays 0.
            if (!Current.IsTarget || made <= _credited) return RunnerCommand.None.Instance;
            int newlyMade = made - _credited;
            _credited = made;
            // Example: 2 already credited and 5 counted now, so Made reports 3 and _credited
            // becomes 5.
            return new RunnerCommand.Made(Current.OrderId, newlyMade);
        }

        /// <summary>Crafts made so far, never more than were sent.</summary>
        int Counted(BenchView bench)
        {
            // Untrusted result counts fall back on batch counters alone.
            bool trust = IsCountTrusted(bench);
            int raw = trust ? Math.Max(_made, _batchDone) : _batchDone;
            // Example: 4 sent, 6 from results and 3 from the batch counters, so the max is 6 and
            // the cap gives 4.
            return Math.Min(raw, _sentQuantity);
        }

        /// <summary>Result counts are only trusted when there was a count at send and the bench proves its results.</summary>
        bool IsCountTrusted(BenchView bench) => _resultsAtSend is not null && bench.ResultsProven;

        /// <summary>Waits for the confirmed result to leave the bench, then finishes the step.</summary>
        RunnerCommand WaitForCollect(BenchView bench, double now)
        {
            // Counters keep updating while the result waits to be taken.
            CountBatch(bench);
            CountResults(bench);
            // The result left the bench: finish; if it stays past the collect timeout, stop.
            return bench.HasResult
                ? now - _stageSince <= CollectTimeoutSeconds ? RunnerCommand.None.Instance : Stop(Texts.ResultStuck.Pick(IsChinese))
                : FinishStep(bench, now);
        }

        /// <summary>
        /// The batch counters are only absorbed once the bench has been seen actively
        /// crafting this batch, so an earlier batch's numbers are not read into this one.
        /// </summary>
        void CountBatch(BenchView bench)
        {
            // Only batches of more than one mark the batch as seen, so a single craft never
            // absorbs batch counters.
            if (_sentQuantity > 1 && bench.BatchActive && bench.IsCrafting) _hasSeenBatch = true;
            if (!_hasSeenBatch) return;
            // Max keeps the highest value seen; a counter that drops back does not lower the
            // count.
            _batchDone = Math.Max(_batchDone, bench.BatchDone);
            _batchSuccess = Math.Max(_batchSuccess, bench.BatchSuccess);
        }

        /// <summary>Every result added since the send counts as one craft made.</summary>
        void CountResults(BenchView bench)
        {
            // Both a baseline and a current count are needed, or nothing is counted.
            if (_resultsAtSend is not ResultCount atSend || bench.Results is not ResultCount now) return;
            // Example: 12 results at send and 15 now, so _made is at least 3.
            _made = Math.Max(_made, now.All - atSend.All);
        }

        /// <summary>
        /// Counts against the closing bench's own counters, so successes that landed
        /// between two polls are kept. Batch numbers are only absorbed once the bench has
        /// shown this batch really ran.
        /// </summary>
        void CountLateCrafts(BenchView closed)
        {
            // Result counting applies even when the batch was never seen.
            CountResults(closed);
            if (!_hasSeenBatch) return;
            // Example: 2 successes absorbed and 4 shown by the closing bench, so 2 more are added
            // to _batchDone.
            _batchDone += Math.Max(0, closed.BatchSuccess - _batchSuccess);
            _batchSuccess = Math.Max(_batchSuccess, closed.BatchSuccess);
        }

        /// <summary>The bench was closed. A step that is done or has made something finishes; otherwise the run pauses or stops.</summary>
        RunnerCommand Interrupted(BenchView bench, double now)
        {
            // Only Crafting and Collecting have a batch whose last counts matter.
            if (_stage is Stage.Crafting or Stage.Collecting) CountLateCrafts(bench);
            // Read after the late counts so they are included.
            int done = Counted(bench);

            // Collecting, or crafting with the bench already quiet: the step is over.
            if (_stage == Stage.Collecting || (_stage == Stage.Crafting && _quietSince != null))
                return FinishStep(bench, now);

            // Closed mid-batch after some crafts were made: finish with what was made.
            if (_stage == Stage.Crafting && done > 0) return FinishStep(done, now);

            // Any other case (Ready, Filling, or Crafting with nothing made) drops the step, and
            // the plan is asked again after resuming.
            _current = null;
            // Without resume-on-reopen, closing the bench ends the run.
            if (!_resumesOnReopen) return Stop(Texts.Closed.Pick(IsChinese));

            // _needsReopen is not set here, so reopening resumes even with a hand held.
            _stage = Stage.Paused;
            _hasToldElsewhere = false;
            return new RunnerCommand.Paused((_resumesAtOtherBenches ? Texts.PausedAnyBench : Texts.Paused).Pick(IsChinese));
        }

        /// <summary>Paused: waits for the bench to come back, then carries on. Refuses a different bench unless allowed.</summary>
        RunnerCommand WaitForBench(BenchView bench, double now)
        {
            // Closing the bench again, even while Resuming, drops back to Paused, so the settle
            // wait starts over after reopening.
            if (!bench.IsOpen)
            {
                _stage = Stage.Paused;
                _hasToldElsewhere = false;
                _needsReopen = false;
                return RunnerCommand.None.Instance;
            }

            // After a stuck hand, wait until the bench shows the hand put down.
            if (_needsReopen && bench.IsHandHeld) return RunnerCommand.None.Instance;
            // The hand is seen down, or was never stuck.
            _needsReopen = false;

            // Different bench, resuming elsewhere not allowed, and a bench remembered: stay paused
            // and say so once. A blank read (id 0) is not taken for a different bench.
            if (!_resumesAtOtherBenches && _benchId != 0 && bench.BenchId != 0 && bench.BenchId != _benchId) return WaitElsewhere();

            // First open tick: start the settle wait without saying anything yet.
            if (_stage == Stage.Paused)
            {
                Enter(Stage.Resuming, now);
                return RunnerCommand.None.Instance;
            }
            // Example: Resuming entered at 70.0, so the runner stays put until 71.0.
            if (now - _stageSince < ResumeSettleSeconds) return RunnerCommand.None.Instance;

            // Ready asks the plan afresh, since _current was dropped when the run paused.
            _stage = Stage.Ready;
            return new RunnerCommand.Resumed((_resumesAtOtherBenches ? Texts.ResumedAnyBench : Texts.Resumed).Pick(IsChinese));
        }

        /// <summary>
        /// Stays Paused so a later tick at the right bench goes through Resuming again.
        /// </summary>
        RunnerCommand WaitElsewhere()
        {
            _stage = Stage.Paused;
            if (_hasToldElsewhere) return RunnerCommand.None.Instance;
            _hasToldElsewhere = true;
            // Told once until the bench closes or the run pauses again.
            return new RunnerCommand.Paused(Texts.Elsewhere.Pick(IsChinese));
        }

        /// <summary>
        /// Finishes with the counted crafts; with none counted, an untrusted count assumes
        /// everything sent was made and a trusted one means nothing was made.
        /// </summary>
        RunnerCommand FinishStep(BenchView bench, double now)
        {
            // Any counted craft finishes with that count.
            int crafts = Counted(bench);
            if (crafts > 0) return FinishStep(crafts, now);
            // Without trusted results the sent count is assumed; with trusted results showing
            // none, the step made nothing.
            if (!IsCountTrusted(bench)) return FinishStep(_sentQuantity, now);
            return NothingMade(now);
        }

        /// <summary>
        /// Finishes with a given count; also used directly by Interrupted with its own count.
        /// </summary>
        RunnerCommand FinishStep(int crafts, double now)
        {
            var step = Current;
            // A finished target step resets the intermediate limit.
            if (step.IsTarget) _intermediateBatches = 0;
            EndStep(now);
            // Any finished step breaks a run of empty steps.
            _emptySteps = 0;
            // _credited is still the step's value here, so the caller can match it against the
            // Made commands already sent.
            return new RunnerCommand.StepDone(step.Step, crafts, step.IsTarget, step.OrderId, _credited);
        }

        /// <summary>
        /// A step that made nothing is told once; a second one in a row stops the run.
        /// </summary>
        RunnerCommand NothingMade(double now)
        {
            // Read before EndStep clears _current.
            string name = Current.Step.Recipe.Name;
            EndStep(now);
            // Example: the first empty step makes _emptySteps 1, giving a notice; a second in a
            // row makes it 2 and stops. A finished step or Start resets it.
            return ++_emptySteps < MaxEmptySteps
                ? new RunnerCommand.Notice(Texts.NothingMadeOnce.Say(IsChinese, name))
                : Stop(Texts.NothingMadeTwice.Say(IsChinese, name));
        }

        /// <summary>
        /// Marks when the step ended and re-arms the one-time recheck for a Blocked verdict that
        /// follows.
        /// </summary>
        void EndStep(double now)
        {
            _current = null;
            _stage = Stage.Ready;
            _stepDoneAt = now;
            _hasRechecked = false;
        }

        /// <summary>The step in progress; throws when there is none.</summary>
        NextStep.Craft Current => _current ?? throw new InvalidOperationException("no step in progress");

        /// <summary>
        /// Every stage change through here restarts the stage clock and clears the held-hand clock.
        /// </summary>
        void Enter(Stage stage, double now)
        {
            _stage = stage;
            _stageSince = now;
            _heldSince = null;
        }
    }

    /// <summary>Small pure decisions drained by the adapter after Tick.</summary>
    public static class QueueToast
    {
        /// <summary>The toast a command should surface, or null when there is nothing to say (the bench is open,
        /// or the command carries no text).</summary>
        public static (string Text, QueueToastTone Tone)? Of(RunnerCommand command, bool isBenchOpen)
        {
            // While the bench is open, no toast is made for any command.
            if (isBenchOpen) return null;  // contextual UI is already the signal while the bench is open
            // Finished stops get the Done tone, other stops Warning, and pauses and notices Info;
            // other commands give nothing.
            var toast = command switch
            {
                RunnerCommand.Stopped { IsDone: true } stopped => (stopped.Reason, QueueToastTone.Done),
                RunnerCommand.Stopped stopped => (stopped.Reason, QueueToastTone.Warning),
                RunnerCommand.Paused paused => (paused.Reason, QueueToastTone.Info),
                RunnerCommand.Notice notice => (notice.Text, QueueToastTone.Info),

                _ => ((string Text, QueueToastTone Tone)?)null
            };
            // A command with empty text gives no toast.
            return toast is { Text.Length: > 0 } ? toast : null;
        }
    }

    /// <summary>
    /// Lets a slow read of the bench happen at most once per `intervalMs`.
    /// </summary>
    public sealed class ReadThrottle
    {
        /// <summary>
        /// Interval and times share one unit chosen by the caller.
        /// </summary>
        readonly long _intervalMs;
        /// <summary>
        /// Null until the first read, so the first call is always due.
        /// </summary>
        long? _lastReadAt;

        public ReadThrottle(long intervalMs) => _intervalMs = intervalMs;

        public bool IsDue(long now)
        {
            // Example: interval 500 with a read at 1000: 1300 is not due, 1500 is; refused calls
            // do not move the mark.
            if (_lastReadAt is long at && now - at < _intervalMs) return false;
            _lastReadAt = now;
            return true;
        }
    }
}
