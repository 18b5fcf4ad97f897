/*
 * Runs one workbench visit frame by frame: Tick clears the per-frame bench read, drains page
 * messages into queue, run and keep-stocked changes, reacts to the bench opening, and re-reads
 * recipes, marks and keeps only when the bench reports a new screen refresh. It then advances the
 * runner, which asks Next for the planner's step and hands back a RunnerCommand that Apply turns
 * into page clicks, queue progress, status text, log lines or toasts. Keep-stocked targets live in
 * a per-save slot, and switching saves empties the queue. Every frame ends in Show, which passes
 * all state to the view and sends html to the page only when the view returns some.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CraftingHub.Core;
using ExiledToolkit;
namespace CraftingHub.Adapters;

// One trip to a workbench, end to end: keeping the page alive, reading the bench,
// managing the queue and the keep-stocked targets, and drawing the result.
//
// Page messages are taken from PageMessages at the top of each frame; the owner's
// settings can be swapped in with UseSettings without building a new session.

internal sealed class HubSession
{
    readonly Workbench _bench;
    readonly WorkbenchPage _page;
    readonly KeepPorts _keep;
    HubSettings _settings;
    readonly Func<bool> _takesUnitsOffStacks;
    readonly Action<string> _log;
    readonly Action<string> _logFileOnly;

    /// <summary>
    /// The orders waiting to be crafted; its Version feeds both the outlook stamp and the view
    /// inputs, so any change to it redraws and replans.
    /// </summary>
    readonly CraftQueue _queue = new();
    readonly QueueRunner _runner;
    /// <summary>
    /// Holds the keep-stocked targets for the save it currently follows, read from and written to
    /// the keep store.
    /// </summary>
    readonly KeepSlot _slot;
    readonly TopUpTiming _topUps = new();
    IReadOnlyDictionary<string, string> _marks = NoMarks;
    IReadOnlyDictionary<string, int> _keepByKey = NoKeeps;
    /// <summary>
    /// Stock counts for the target items; null when there are no targets or when the count could
    /// not be taken.
    /// </summary>
    IReadOnlyDictionary<int, int>? _keepHave;
    /// <summary>
    /// Only recipes yielding more than one per craft, rebuilt with the outlook.
    /// </summary>
    IReadOnlyDictionary<string, int> _yields = NoYields;
    readonly Func<NextStep> _next;
    readonly Func<bool> _isIdle;
    readonly Func<int, string> _itemName;
    QueueOutlook _outlook = QueueOutlook.Empty;
    OutlookStamp? _outlookFor;   // the inputs the outlook above was worked out from
    string _status = "";
    readonly ViewGate _view = new();
    /// <summary>
    /// Key and display name of the recipe last clicked by the runner, used to label the crafting
    /// status line.
    /// </summary>
    string _pickedKey = "";
    string _pickedName = "";
    /// <summary>
    /// -1 means no refresh seen yet, so the refresh block in Tick runs on the next open frame.
    /// </summary>
    int _seenRefreshes = -1;
    /// <summary>
    /// Starts at -1 so the first marks result is always logged, since a real count is never
    /// negative.
    /// </summary>
    int _loggedMarkCount = -1;
    /// <summary>
    /// Null until the first Show asks the delegate.
    /// </summary>
    bool? _takesUnits;
    /// <summary>
    /// Last frame's open state, so Tick can detect the moment the bench opens.
    /// </summary>
    bool _wasOpen;
    BenchRead? _read;                          // this frame's bench read, once taken
    /// <summary>
    /// Separate from _read because a failed read is null too; this flag stops a null read from
    /// being retried within the same frame.
    /// </summary>
    bool _hasRead;
    /// <summary>
    /// True only after the runner stopped for lack of stamina; cleared by a start, a clear or a
    /// save switch.
    /// </summary>
    bool _hasStoppedForStamina;
    IReadOnlyList<string> _recipeKeys = NoRecipeKeys;
    IReadOnlyList<DyeOption> _dyes = Array.Empty<DyeOption>();

    /// <summary>
    /// Shared empty defaults, so clearing never allocates.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> NoMarks = new Dictionary<string, string>();
    static readonly IReadOnlyDictionary<string, int> NoKeeps = new Dictionary<string, int>();
    static readonly IReadOnlyDictionary<string, int> NoYields = new Dictionary<string, int>();
    static readonly IReadOnlyList<string> NoRecipeKeys = Array.Empty<string>();
    /// <summary>
    /// Asked on every use, so a language switch mid-session shows up in the next text picked.
    /// </summary>
    static bool IsChinese => GameLanguage.IsChinese();

    // What the outlook is worked out from. Compared by value, so the outlook is only
    // rebuilt when one of these has changed.
    private readonly record struct OutlookStamp(
        bool IsChinese, int Refreshes, int QueueVersion, KeepTargets Targets, int TargetsVersion);

    public HubSession(Workbench bench, WorkbenchPage page, KeepPorts keep,
                      HubSettings settings, Func<bool> takesUnitsOffStacks,
                      Action<string> log, Action<string> logFileOnly)
    {
        _bench = bench;
        _page = page;
        _keep = keep;
        _settings = settings;
        _takesUnitsOffStacks = takesUnitsOffStacks;
        _log = log;
        _logFileOnly = logFileOnly;
        // The runner gets the language check as a delegate, so it picks its own texts in whatever
        // language is active when it speaks.
        _runner = new QueueRunner(settings.ResumeOnReopen, settings.ResumeAtOtherBenches, GameLanguage.IsChinese);
        _slot = new KeepSlot(keep.Store);
        // Cached once so no delegate is allocated on every call.
        _next = Next;
        _isIdle = IsIdle;
        _itemName = bench.ItemName;
    }

    // Swaps in new settings. The queue, the keep slot and the top-up clock keep on
    // running, so they are not rebuilt.
    public void UseSettings(HubSettings settings)
    {
        _settings = settings;
        // The runner keeps its state; only the two resume rules are replaced.
        _runner.Use(settings.ResumeOnReopen, settings.ResumeAtOtherBenches);
        _seenRefreshes = -1;      // the marks change with the settings
        _outlookFor = null;       // and so does the planner's cap
    }


    public void Tick(float now)
    {
        var open = _bench.IsOpen;
        // Clearing the cache first makes every ReadBench call in this frame share one fresh read.
        _hasRead = false;
        _read = null;
        _page.KeepInstalled(now);
        // Messages are handled before anything else, so their queue and target changes are seen by
        // the runner, top-up and view in this same frame.
        while (PageMessages.TryTake(out var command))
            Handle(command);

        if (open && !_wasOpen)
        {
            // Forcing the refresh block and an outlook rebuild on reopening, since the bench may
            // have changed while closed; LoadTargets also catches a save switch here.
            _seenRefreshes = -1;
            _outlookFor = null;      // the outlook is rebuilt the next time it is read
            LoadTargets();
        }
        _wasOpen = open;

        // Recipe keys, dyes, marks and keeps are recomputed only when the bench's refresh counter
        // moves, not every frame.
        if (open && _bench.Refreshes != _seenRefreshes)
        {
            var startedAt = Stopwatch.GetTimestamp();
            var read = ReadBench();              // ONE bench read per screen refresh
            _recipeKeys = read is null ? NoRecipeKeys : KeysOf(read.Book);   // the Mod tab's recipe list; refreshed on the same rule as the tint
            _dyes = read?.Dyes ?? Array.Empty<DyeOption>();                  // the dye order for the page's rows; the same refresh
            RefreshMarks(read, startedAt);              // logs when the mark count changes or the work was slow
            RefreshKeeps(read);
        }

        // The runner's tick reads the bench view and may call Next for a planned step; whatever
        // command comes back is acted on at once.
        if (_runner.IsRunning)
            Apply(_runner.Tick(_bench.View(), now, _next));

        // Top-ups run only when keep-stocked is on and the timing allows, with the idle check
        // passed in so it can be asked lazily.
        if (_settings.KeepStocked && _topUps.IsDue(open, now, _isIdle))
            TopUp();

        // The outlook is only worked out while the bench is open; while closed the last one is
        // kept.
        if (open)
            RefreshOutlook();

        // Runs even while the bench is closed, so status changes from a background run still reach
        // the view.
        Show();
    }


    // ---- page messages -------------------------------------------------------

    void Handle(PageCommand command)
    {
        switch (command)
        {
            // The name comes from this frame's bench read, falling back to the key itself when
            // there is no read or no such recipe.
            case PageCommand.Add add: AddOrder(new NewOrder(add.Key, RecipeName(add.Key), add.Crafts)); break;
            case PageCommand.CraftNow now: CraftNow(now.Key, now.Crafts); break;
            case PageCommand.Start: StartQueue(); break;
            case PageCommand.Stop: Apply(_runner.Stop(Texts.Stopped.Pick(IsChinese), false, false)); break;
            case PageCommand.Remove remove: RemoveOrder(remove.Id); break;
            case PageCommand.Clear:
                if (_runner.IsRunning) Apply(_runner.Stop(Texts.QueueCleared.Pick(IsChinese), false, false));
                _queue.Clear();
                _hasStoppedForStamina = false;   // nothing left to top up now
                break;
            case PageCommand.Move move: _queue.Move(move.Id, move.To); break;
            case PageCommand.Amount amount: _queue.SetCrafts(amount.Id, amount.Crafts); break;
            case PageCommand.Keep keep: SetKeep(keep.Key, keep.Count); break;
            case PageCommand.Unkeep unkeep: Unkeep(unkeep.ItemId); break;
            case PageCommand.Ready:
                _log("page script running");
                // The view is told to forget what it has drawn once the page script reports in.
                _view.Forget();
                break;
            case PageCommand.NoScript:
                // The page is open without its script: install it again.
                _page.Install();
                break;
            case PageCommand.Diagnostic diagnostic: _log("page: " + diagnostic.Text); break;
            case PageCommand.Unknown unknown: _log("page sent something unrecognised: " + unknown.Text); break;

        }
    }

    // ---- starting work -------------------------------------------------------

    void StartQueue()
    {
        // An empty queue never starts the runner; only the status line changes.
        if (_queue.Head is null) { _status = Texts.QueueEmpty.Pick(IsChinese); return; }
        StartRun("Craft queue");
        _status = Texts.Running.Pick(IsChinese);
    }

    // Logged to the file only: the in-game console is needed for the reason a queue
    // STOPPED, not for announcing that one started.
    void StartRun(string source)
    {
        // Starting twice is a no-op, so a craft-now or top-up during a run does not restart it.
        if (_runner.IsRunning) return;
        _runner.Start();
        _hasStoppedForStamina = false;   // a player starting work always wins
        _logFileOnly("queue started: " + source);
    }

    // ---- errors from elsewhere -----------------------------------------------

    public bool StopForErrors()
    {
        // Returns false when nothing was running, true after stopping and drawing the stop reason
        // right away rather than waiting for the next Tick.
        if (!_runner.IsRunning) return false;
        Apply(_runner.Stop(Texts.RepeatedErrors.Pick(IsChinese), false, false));
        Show();
        return true;
    }

    // ---- queue changes -------------------------------------------------------

    void AddOrder(NewOrder order)
    {
        // The request is split into the orders the queue runs, planned against the
        // bench; without a read it is queued as it is.
        var read = ReadBench();
        // With a read, the split plans against the current queue, book, stock, keep targets and
        // MaxDepth, so the queue may gain several orders for one request.
        IReadOnlyList<NewOrder> orders = read is null
            ? new[] { order }
            : QueueForecast.Split(_queue.Entries, read.Book, read.Stock, _slot.Targets.All, _settings.MaxDepth, order);
        foreach (var o in orders) _queue.Add(o.Key, o.Name, o.Crafts);
        // The status names the request as the player gave it, not the pieces it was split into.
        _status = Texts.Queued.Say(IsChinese, order.Name, order.Crafts);
    }

    // 'Craft right away', which depends on where the runner allows it:
    //
    //  1. Refused → say why.
    //  2. Behind the head → queue it next, without moving the order being worked on.
    //  3. Front → put it at the front of the queue and start.
    void CraftNow(string key, int crafts)
    {
        var name = RecipeName(key);
        switch (_runner.CraftNowPlace)
        {
            case CraftNowPlace.Refused:
                // Which refusal text is shown depends only on the ResumeAtOtherBenches setting.
                _status = _settings.ResumeAtOtherBenches ? Texts.RefusedHere.Pick(IsChinese) : Texts.RefusedElsewhere.Pick(IsChinese);
                return;
            case CraftNowPlace.BehindHead:
                // The flag passed is true when the current head is the very order the runner is
                // crafting for.
                _queue.PushFront(key, name, crafts, _queue.Head?.Id == _runner.CraftingFor);
                _status = Texts.MakingNext.Say(IsChinese, name, crafts);
                return;
            case CraftNowPlace.Front:
                _queue.PushFront(key, name, crafts);
                StartRun("craft now");
                _status = Texts.MakingNow.Say(IsChinese, name, crafts);
                return;
        }
    }

    void RemoveOrder(long orderId)
    {
        // Removing the order under the cursor is the confusing case, so say so and stop.
        if (_runner.CraftingFor == orderId) Apply(_runner.Stop(Texts.OrderRemoved.Pick(IsChinese), false, false));
        // Removal happens after the stop, so the runner no longer points at the order when it
        // disappears.
        _queue.Remove(orderId);
    }

    // ---- runner --------------------------------------------------------------

    void Apply(RunnerCommand command)
    {
        // The toast is decided first, from the command and whether the bench is open, before the
        // command changes any state.
        ToastIfClosed(command);
        switch (command)
        {
            case RunnerCommand.ClickRecipe click:
                _pickedKey = click.Key;
                _pickedName = RecipeName(click.Key);
                _page.ClickRecipe(click.Key);
                break;
            case RunnerCommand.Craft craft:
                _page.Craft(craft.Quantity);
                // Example: crafting a part of 5 for a head order named Sword gives the crafting
                // text with quantity 5 plus the Sword suffix from ForHead.
                _status = Texts.Crafting.Say(IsChinese, _pickedName, craft.Quantity, ForHead());
                break;
            case RunnerCommand.ConfirmResult: _page.ConfirmResult(); break;
            case RunnerCommand.Made made: _queue.Progress(made.OrderId, made.Crafts); break;
            case RunnerCommand.StepDone step:
                // Only a target step credits its uncredited crafts to the order; an intermediate
                // step changes no order's progress.
                if (step.IsTarget) _queue.Progress(step.OrderId, step.Uncredited);
                _bench.NoteStepDone();
                _logFileOnly($"made {step.Step.Recipe.Name} ×{step.Crafts}{(step.IsTarget ? "" : " (intermediate)")}");
                break;
            case RunnerCommand.Stopped stop:
                _status = stop.Reason;
                _hasStoppedForStamina = stop.IsOutOfStamina;   // the bar decides from THIS, not from the word
                _log(stop.IsDone ? "queue finished" : "queue stopped: " + stop.Reason);
                break;
            case RunnerCommand.Paused pause:
                _status = pause.Reason;
                _logFileOnly("queue paused: " + pause.Reason);
                break;
            case RunnerCommand.Resumed resume:
                _status = resume.Reason;
                _logFileOnly("queue resumed");
                break;
            case RunnerCommand.Notice notice:
                _status = notice.Text;
                _logFileOnly("queue: " + notice.Text);
                break;
        }
    }

    // A toast tells the player something they would otherwise only see by opening the
    // menu, so the table being open means they are already looking at the status line.
    void ToastIfClosed(RunnerCommand command)
    {
        // A null from QueueToast.Of means this command gets no toast.
        if (QueueToast.Of(command, _bench.IsOpen) is not { } toast) return;
        // Done and Warning tones map to their own kinds; every other tone shows as Info.
        var kind = toast.Tone switch
        {
            QueueToastTone.Done => ToastKind.Success,
            QueueToastTone.Warning => ToastKind.Warning,
            _ => ToastKind.Info,
        };
        Toasts.Show(new ToastRequest(Texts.Source.Pick(IsChinese), toast.Text) { Kind = kind });
    }

    // ' (for <order>)' on the crafting line. Empty when the queue is empty, or when the
    // line belongs to the head order anyway.
    string ForHead()
    {
        // Example: picked key is an intermediate while the head is Sword, so the suffix names
        // Sword; picking Sword itself gives an empty suffix.
        return _queue.Head is { } head && head.Key != _pickedKey
            ? Texts.ForOrder.Say(IsChinese, head.Name)
            : "";
    }

    // One outcome from the planner, from the bench's read for this frame.
    NextStep Next()
    {
        var read = ReadBench();
        // A failed read becomes a Wait step carrying a reason, rather than a stop.
        return read is null
            ? new NextStep.Wait(Texts.CouldNotReadBench.Pick(IsChinese))
            : QueuePlanner.Next(_queue.Head, read.Book, read.Stock, _slot.Targets.All, _settings.MaxDepth, _itemName, IsChinese);
    }

    // True when nothing is happening and nothing is about to, so a top-up cannot steal
    // anything from a craft the player is staring at or one that is about to start.
    bool IsIdle()
    {
        // A running queue is never idle, whatever the bench shows.
        if (_runner.IsRunning) return false;
        var view = _bench.View();
        return view.IsOpen && !view.IsBusy && !view.HasResult;
    }

    void TopUp()
    {
        var targets = _slot.Targets.All;
        // No targets means there is nothing to top up, and no read is spent.
        if (targets.Count == 0) return;
        if (ReadBench() is not { } read) return;   // couldn't read: look again next time
        // Stock is counted for the target item ids, which is separate from the bench read's own
        // stock.
        var have = _keep.Stock.Count(targets.Select(target => target.ItemId));
        if (have is null) return;                  // couldn't read: look again next time
        // Orders already queued are passed in, so the plan accounts for work already waiting.
        var plan = TopUpPlanner.Plan(
            targets, read.Book, read.Stock, have, _queue.Entries, _settings.MaxDepth, IsChinese);

        // Only a top-up into an empty queue may start the runner on its own.
        var wasEmpty = _queue.Head is null;
        // wasEmpty is taken before anything is added; after adding, the queue is never empty.
        if (plan.IsEmpty) return;
        // Each top-up order is queued with the extra flag set, unlike orders added by the player.
        foreach (var order in plan.Orders) _queue.Add(order.Recipe.Key, order.Recipe.Name, order.Crafts, true);

        _status = TopUpPlanner.Describe(plan, IsChinese);
        _logFileOnly(TopUpPlanner.LogLine(plan, targets, have));
        // Example: with auto-start on, an empty queue and two planned orders, the run starts; if
        // an order was already queued, the orders only wait.
        if (_settings.AutoStartTopUps && wasEmpty && plan.Orders.Count > 0) StartRun("keep stocked");
    }

    void SetKeep(string key, int count)
    {
        // With keep-stocked off, keep and unkeep requests from the page are ignored.
        if (!_settings.KeepStocked) return;
        // Loading first makes the edit land in the slot for the save that is loaded now.
        LoadTargets();
        // No bench read or a key not in the book both end with the same not-listed status.
        var recipe = ReadBench()?.Book.Find(key);
        if (recipe is null) { _status = Texts.NotListedRecipe.Pick(IsChinese); return; }
        // Named off the bench's own item list, the same as everywhere else.
        var itemName = _bench.ItemName(recipe.ProductId);
        var edit = _slot.Set(new KeepTarget(recipe.ProductId, key, itemName, count));
        _status = Describe(edit, count > 0 ? Texts.Keeping.Say(IsChinese, count, itemName) : Texts.NoLongerKeeping.Say(IsChinese, itemName));
        RefreshKeeps();
        // Only a successful save or replace with a positive count asks for an early top-up; a
        // count of zero or a failed write does not.
        if (count > 0 && edit is KeepEdit.Saved)
            _topUps.Request();   // a brand-new target may fill from what is already made
    }

    void Unkeep(int itemId)
    {
        if (!_settings.KeepStocked) return;
        LoadTargets();
        var target = _slot.Targets.All.FirstOrDefault(target => target.ItemId == itemId);
        // Returns without touching the slot when the matching target's count is not positive.
        if (target.Count <= 0) return;   // already leaving it alone
        _status = Describe(_slot.Remove(itemId), Texts.NoLongerKeeping.Say(IsChinese, target.Name));
        RefreshKeeps();
    }

    /// <summary>
    /// Failure outcomes replace the change text; NotSaved wraps it so the player still sees what
    /// was meant; any other outcome shows the change as it is.
    /// </summary>
    static string Describe(KeepEdit edit, string change) => edit switch
    {
        KeepEdit.NoSave => Texts.NoSaveLoaded.Pick(IsChinese),
        KeepEdit.Unreadable => Texts.TargetsUnreadable.Pick(IsChinese),
        KeepEdit.NotSaved => Texts.NotSaved.Say(IsChinese, change),
        _ => change,
    };

    // ---- keep-stocked targets ------------------------------------------------

    void LoadTargets()
    {
        // The queue is per save just like the targets. Checked independently of the
        // toggle, in case a save is read while it is off.
        if (_slot.Follow(_keep.SaveKey())) ForgetQueue();
        // Past this point the targets are only loaded while keep-stocked is on.
        if (!_settings.KeepStocked) return;
        var load = _slot.Load();
        if (load == SlotLoad.AlreadyRead) return;   // nothing loaded, or the same save
        RefreshKeeps();   // a save was read into the slot, or it was forgotten: re-decide now
        if (load == SlotLoad.Read)
            _logFileOnly($"keep-stocked targets for {_slot.Save}: {_slot.Targets.All.Count}");
        // An unreadable targets file only shows a status; it does not stop or clear anything.
        if (load == SlotLoad.Unreadable)
            _status = Texts.TargetsFileUnreadable.Pick(IsChinese);
    }

    // Work queued against one save is not work for the next, so another save empties
    // the queue and stops a run.
    void ForgetQueue()
    {
        // The stop goes through Apply so the reason reaches the status, the log and a toast like
        // any other stop.
        if (_runner.IsRunning) Apply(_runner.Stop(Texts.AnotherSave.Pick(IsChinese), false, false));
        _queue.Clear();
        _hasStoppedForStamina = false;
        _logFileOnly("another save was loaded; the queue was emptied");
    }

    void RefreshKeeps() => RefreshKeeps(ReadBench());   // one read whichever caller has none in hand

    // The keeps a RECIPE can be kept under, and the stock against each of them. The
    // per-recipe part needs the bench's recipe book.
    void RefreshKeeps(BenchRead? read)
    {
        var targets = _slot.Targets.All;
        // Without a read, the per-recipe keeps are empty, but the stock counts below are still
        // taken.
        _keepByKey = read is null ? NoKeeps : _slot.Targets.ByRecipe(read.Book);
        // Stock is only counted when at least one target exists.
        _keepHave = targets.Count > 0 ? _keep.Stock.Count(targets.Select(target => target.ItemId)) : null;
    }

    void RefreshOutlook()
    {
        var stamp = new OutlookStamp(
            IsChinese, _bench.Refreshes, _queue.Version, _slot.Targets, _slot.Targets.Version);
        // Any change to the language, bench refreshes, queue version, targets or their version
        // rebuilds the outlook; otherwise the cached one stands.
        if (_outlookFor is { } seen && seen == stamp) return;
        if (ReadBench() is not { } read) return;   // cannot read: keep the last good outlook
        // The stamp is stored only after a successful read, so a failed read is retried on the
        // next frame.
        _outlookFor = stamp;
        _outlook = QueueForecast.Plan(
            _queue.Entries, read.Book, read.Stock, _slot.Targets.All,
            _settings.MaxDepth, _itemName, IsChinese);
        // Yields are rebuilt with the outlook, from the same read.
        _yields = YieldsOf(read.Book);
    }

    // The Mod tab's recipe list: every recipe's key, in the book's order.
    static IReadOnlyList<string> KeysOf(RecipeBook book)
    {
        var keys = new List<string>();
        foreach (var recipe in book.All)
            keys.Add(recipe.Key);
        return keys;
    }

    // The recipes that make more than one per craft, for the page's qty column. Only
    // those: a 1 means nothing, so it is left out.
    static IReadOnlyDictionary<string, int> YieldsOf(RecipeBook book)
    {
        var yields = new Dictionary<string, int>();
        foreach (var recipe in book.All)
            if (recipe.Yield > 1)
                yields.Add(recipe.Key, recipe.Yield);
        return yields;
    }

    // Which recipes the Mod tab tints. Worked out ONLY on a screen refresh, so the page
    // is not handed a new dictionary every frame.
    void RefreshMarks(BenchRead? read, long startedAt)
    {
        _seenRefreshes = _bench.Refreshes;   // done the same either way
        // Marks are off when the setting is off or MaxDepth is zero or below; the refresh counter
        // is still recorded so this is not rerun every frame.
        if (!_settings.ShowMarks || _settings.MaxDepth <= 0)
        {
            _marks = NoMarks;
            return;
        }
        // Marks come from the book, stock, what is craftable now and MaxDepth; no read means no
        // marks.
        _marks = read is null ? NoMarks : ChainMarks.Find(read.Book, read.Stock, read.CraftableNow, _settings.MaxDepth, IsChinese);
        // The cost is logged to the file only when the result changes, or when working
        // it out took longer than SlowMarksMs.
        var ms = (Stopwatch.GetTimestamp() - startedAt) * 1000.0 / Stopwatch.Frequency;
        if (_marks.Count == _loggedMarkCount && ms <= SlowMarksMs) return;
        _loggedMarkCount = _marks.Count;
        _logFileOnly($"chain marks: {_marks.Count} recipes in {ms:0.#} ms");
    }

    const double SlowMarksMs = 5;   // slower than this is worth a line

    /// <summary>
    /// The order the runner is crafting for comes first, then the queue head, and 0 when there is
    /// neither.
    /// </summary>
    long ActiveOrderId() => _runner.CraftingFor ?? _queue.Head?.Id ?? 0;

    /// <summary>
    /// Falls back to the key when there is no read or the book has no such recipe.
    /// </summary>
    string RecipeName(string key) => ReadBench()?.Book.Find(key)?.Name ?? key;

    // One bench read per frame at most: Tick clears it, and every caller in that frame
    // shares the same read.
    BenchRead? ReadBench() => _hasRead ? _read : ((_read, _hasRead) = (_bench.Read(), true)).Item1;

    // ---- view ----------------------------------------------------------------

    void Show()
    {
        // The gist is worked out from stamina, whether any order is queued, and whether the last
        // stop was for stamina.
        var staminaGist = StaminaGist.Of(_bench.Stamina(), _queue.Head is not null, _hasStoppedForStamina);
        // Asked once, then kept.
        _takesUnits ??= _takesUnitsOffStacks();
        // Craft speed is passed as 0 whenever the runner is not running; the view returns null
        // when it has no new html, and then the page is left alone.
        var html = _view.Next(new ViewInputs(_marks, _queue, _queue.Version, _runner.IsRunning, _runner.IsPaused, ActiveOrderId(), _status, _settings.KeepStocked, _slot.Targets, _slot.Targets.Version, _keepByKey, _keepHave, _outlook, _yields, _recipeKeys, staminaGist, _takesUnits.Value, _dyes, _runner.IsRunning ? _bench.CraftSpeed() : 0));
        if (html is not null) _page.Show(html);
    }
}
