/*
 * Holds every player-facing message as a Phrase that pairs English with Chinese, plus Join for
 * lists whose separator follows the language. Messages with placeholders are filled with
 * string.Format, whose numbered slots let each language put the arguments in its own order. Page
 * pairs the panel's texts with string keys. All is built once, during static initialization, by
 * Collect: it takes every public Phrase field by reflection and then Page's texts. A new message
 * therefore joins All just by being declared as a public static Phrase field, with no list to
 * update.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CraftingHub.Core;

/// <summary>English, and the Chinese the rest of the mod already shows.</summary>
/// <remarks>
/// <para>
/// Every string the player reads is reachable from <see cref="All"/>: each public <see cref="Phrase"/> field of this
/// class, followed by the texts in <see cref="Page"/>.
/// </para>
/// <para>
/// A phrase with a number in it takes <c>string.Format</c> arguments, in source order. They are positional, so a
/// Chinese sentence can put the count where it reads naturally.
/// </para>
/// </remarks>
public static class Texts
{
    /// <summary>The path of this mod's own log file.</summary>
    private const string Log = "BepInEx/crafting-hub.log";

    /// <summary>Joins entries with the comma that fits the language around them.</summary>
    public static string Join(bool isChinese, IEnumerable<string> entries) => string.Join(isChinese ? "\u3001" : ", ", entries);

    /// <summary>
    /// Runs once, from All's initializer. Static initializers run in textual order and All is
    /// declared last, so every Phrase field and Page already hold their values by the time this
    /// runs. Moving All above them would make GetValue return unset fields and leave Page null for
    /// the loop below.
    /// </summary>
    private static List<Phrase> Collect()
    {
        // GetFields with no binding flags returns only public fields, so a private or internal
        // Phrase is left out of All. The type test is an exact match, so a field declared with any
        // other type is skipped as well.
        var all = typeof(Texts).GetFields()
            .Where(field => field.FieldType == typeof(Phrase))
            .Select(field => (Phrase)field.GetValue(null)!)
            .ToList();
        // Page's keys are dropped and only its texts are appended after the fields. Nothing is
        // de-duplicated, so identical texts such as Ready and Page's ready entry, or NoteShort and
        // shortOf, each appear in All as separate phrases.
        foreach (var (_, text) in Page) all.Add(text);
        return all;
    }

    /// <summary>
    /// Source has no placeholders. Like every public Phrase field, it reaches All without being
    /// registered anywhere.
    /// </summary>
    public static readonly Phrase Source = new("Crafting Hub", "\u5236\u4f5c\u4e2d\u5fc3");

    /// <summary>
    /// Closed, Paused and PausedAnyBench describe the same closed workbench. They differ only in
    /// what carries the queue on: a press of Craft queue, reopening that workbench, or opening any
    /// workbench. None of them takes arguments.
    /// </summary>
    public static readonly Phrase Closed = new(
        "the workbench closed; the queue is kept, press Craft queue to carry on",
        "\u5de5\u4f5c\u53f0\u5df2\u5173\u95ed\uff1b\u961f\u5217\u5df2\u4fdd\u7559\uff0c\u70b9\u300c\u5236\u4f5c\u961f\u5217\u300d\u7ee7\u7eed");
    public static readonly Phrase Paused = new(
        "the workbench closed; the queue carries on when you open it again",
        "\u5de5\u4f5c\u53f0\u5df2\u5173\u95ed\uff1b\u518d\u6b21\u6253\u5f00\u5b83\u65f6\u961f\u5217\u4f1a\u7ee7\u7eed");
    public static readonly Phrase PausedAnyBench = new(
        "the workbench closed; the queue carries on when you open any workbench",
        "\u5de5\u4f5c\u53f0\u5df2\u5173\u95ed\uff1b\u6253\u5f00\u4efb\u610f\u5de5\u4f5c\u53f0\u65f6\u961f\u5217\u4f1a\u7ee7\u7eed");
    /// <summary>
    /// Resumed and ResumedAnyBench are the counterparts of Paused and PausedAnyBench: one for the
    /// same workbench opening again, the other for any workbench.
    /// </summary>
    public static readonly Phrase Resumed = new(
        "the workbench is open again; carrying on with the queue",
        "\u5de5\u4f5c\u53f0\u5df2\u91cd\u65b0\u6253\u5f00\uff0c\u7ee7\u7eed\u5236\u4f5c\u961f\u5217");
    public static readonly Phrase ResumedAnyBench = new(
        "a workbench is open; carrying on with the queue here",
        "\u5df2\u6253\u5f00\u5de5\u4f5c\u53f0\uff0c\u5728\u8fd9\u91cc\u7ee7\u7eed\u5236\u4f5c\u961f\u5217");
    /// <summary>
    /// The English names the Stop and Craft queue buttons, which match Page's stop and craftQueue
    /// texts. Renaming a button in Page means updating this sentence and the others that name it:
    /// Closed, StuckStopped, NothingMadeTwice, RefusedHere and RefusedElsewhere.
    /// </summary>
    public static readonly Phrase Elsewhere = new(
        "the queue carries on at the workbench it was running on; press Stop, then Craft queue, to run it here",
        "\u961f\u5217\u4f1a\u5728\u539f\u6765\u7684\u5de5\u4f5c\u53f0\u7ee7\u7eed\uff1b\u5148\u70b9\u300c\u505c\u6b62\u300d\uff0c\u518d\u70b9\u300c\u5236\u4f5c\u961f\u5217\u300d\uff0c\u5c31\u80fd\u5728\u8fd9\u91cc\u8fd0\u884c");
    /// <summary>
    /// StaleBatch reports moving past a batch that is shown with nothing being made. Busy reports
    /// still waiting on a craft that shows no change. Neither takes arguments.
    /// </summary>
    public static readonly Phrase StaleBatch = new(
        "the workbench shows a batch in progress with nothing being made; carrying on with the next craft",
        "\u5de5\u4f5c\u53f0\u663e\u793a\u6709\u4e00\u6279\u6b63\u5728\u5236\u4f5c\uff0c\u4f46\u5b9e\u9645\u6ca1\u6709\u5728\u505a\uff1b\u7ee7\u7eed\u4e0b\u4e00\u6b21\u5236\u4f5c");
    public static readonly Phrase Busy = new(
        "waiting for the workbench: it has shown a craft in progress for a while with no change",
        "\u6b63\u5728\u7b49\u5f85\u5de5\u4f5c\u53f0\uff1a\u5b83\u663e\u793a\u5236\u4f5c\u4e2d\u5df2\u6709\u4e00\u6bb5\u65f6\u95f4\uff0c\u6ca1\u6709\u53d8\u5316");
    /// <summary>
    /// StuckPaused and StuckStopped mirror Paused and Closed. With the first, reopening the
    /// workbench alone carries the queue on; with the second, the player must also press Craft
    /// queue.
    /// </summary>
    public static readonly Phrase StuckPaused = new(
        "the workbench is stuck after the last craft; close it and open it again to carry on with the queue",
        "\u4e0a\u4e00\u6b21\u5236\u4f5c\u540e\u5de5\u4f5c\u53f0\u5361\u4f4f\u4e86\uff1b\u5173\u6389\u518d\u6253\u5f00\u5373\u53ef\u7ee7\u7eed\u961f\u5217");
    public static readonly Phrase StuckStopped = new(
        "the workbench is stuck after the last craft; close it and open it again, then press Craft queue",
        "\u4e0a\u4e00\u6b21\u5236\u4f5c\u540e\u5de5\u4f5c\u53f0\u5361\u4f4f\u4e86\uff1b\u5173\u6389\u518d\u6253\u5f00\uff0c\u7136\u540e\u70b9\u300c\u5236\u4f5c\u961f\u5217\u300d");
    public static readonly Phrase QueueFinished = new("queue finished", "\u961f\u5217\u5df2\u5b8c\u6210");
    /// <summary>
    /// {0} is the number of intermediate crafts already made. With 12, the English reads "stopped
    /// after 12 intermediate crafts without finishing the target".
    /// </summary>
    public static readonly Phrase TooManyIntermediates = new(
        "stopped after {0} intermediate crafts without finishing the target",
        "\u5df2\u5236\u4f5c {0} \u6b21\u4e2d\u95f4\u6750\u6599\u4ecd\u672a\u5b8c\u6210\u76ee\u6807\uff0c\u5df2\u505c\u6b62");
    public static readonly Phrase NothingToCraft = new("nothing to craft", "\u6ca1\u6709\u53ef\u5236\u4f5c\u7684\u4e1c\u897f");
    /// <summary>
    /// LockedBecause takes the name as {0} and a reason as {1}. Locked is the same sentence with
    /// only the name.
    /// </summary>
    public static readonly Phrase LockedBecause = new("{0} is locked: {1}", "{0}\u5df2\u9501\u5b9a\uff1a{1}");
    public static readonly Phrase Locked = new("{0} is locked", "{0}\u5df2\u9501\u5b9a");
    /// <summary>
    /// Three arguments: the recipe name, the stamina one craft costs, and the stamina the player
    /// has. Formatting with ("Plank", 5, 2) gives "Out of stamina: Plank needs 5 per craft, you
    /// have 2". OutOfStamina below takes only the name.
    /// </summary>
    public static readonly Phrase OutOfStaminaCost = new(
        "Out of stamina: {0} needs {1} per craft, you have {2}",
        "\u7cbe\u529b\u4e0d\u8db3\uff1a{0}\u6bcf\u6b21\u5236\u4f5c\u9700\u8981 {1}\uff0c\u4f60\u73b0\u5728\u6709 {2}");
    public static readonly Phrase OutOfStamina = new(
        "Out of stamina: there is not enough stamina for a craft of {0}",
        "\u7cbe\u529b\u4e0d\u8db3\uff1a\u4e0d\u591f\u5236\u4f5c\u4e00\u6b21{0}");
    /// <summary>
    /// NotLaidOut, NoCraftAllowed, TooMuchOnBench and DidNotStart each take the recipe name as
    /// their only argument, {0}.
    /// </summary>
    public static readonly Phrase NotLaidOut = new("the game did not lay out the materials for {0}", "\u6e38\u620f\u6ca1\u6709\u6446\u597d{0}\u7684\u6750\u6599");
    public static readonly Phrase NoCraftAllowed = new(
        "the materials for {0} are laid out but the game allows no craft of it",
        "{0}\u7684\u6750\u6599\u5df2\u6446\u597d\uff0c\u4f46\u6e38\u620f\u4e0d\u5141\u8bb8\u5236\u4f5c");
    public static readonly Phrase TooMuchOnBench = new(
        "the workbench holds more than one craft's worth of materials for {0}; the game crafts only from exactly one craft's worth, so take the extra off the workbench",
        "\u5de5\u4f5c\u53f0\u4e0a{0}\u7684\u6750\u6599\u8d85\u8fc7\u4e00\u6b21\u5236\u4f5c\u7684\u91cf\uff1b\u6e38\u620f\u53ea\u7528\u6b63\u597d\u4e00\u6b21\u7684\u91cf\u5236\u4f5c\uff0c\u8bf7\u628a\u591a\u4f59\u7684\u4ece\u5de5\u4f5c\u53f0\u4e0a\u62ff\u8d70");
    public static readonly Phrase DidNotStart = new("the craft of {0} did not start", "{0}\u7684\u5236\u4f5c\u6ca1\u6709\u5f00\u59cb");
    public static readonly Phrase ResultStuck = new("the result screen did not close", "\u7ed3\u679c\u754c\u9762\u6ca1\u6709\u5173\u95ed");
    /// <summary>
    /// NothingMadeOnce announces an automatic retry, while NothingMadeTwice hands the retry to the
    /// player through Craft queue. They are worded as the first and the second time in a row.
    /// </summary>
    public static readonly Phrase NothingMadeTwice = new(
        "the game made nothing from {0} twice in a row; press Craft queue to try again",
        "\u6e38\u620f\u8fde\u7eed\u4e24\u6b21\u6ca1\u6709\u505a\u51fa{0}\uff1b\u70b9\u300c\u5236\u4f5c\u961f\u5217\u300d\u91cd\u8bd5");
    public static readonly Phrase NothingMadeOnce = new(
        "the game made nothing from the {0} craft just sent; trying again",
        "\u521a\u53d1\u51fa\u7684{0}\u5236\u4f5c\u6ca1\u6709\u505a\u51fa\u4e1c\u897f\uff1b\u6b63\u5728\u91cd\u8bd5");
    /// <summary>
    /// NotListed and NotUnlocked take the recipe name in {0}. The HeadsUp variants below add that
    /// the queue will stop there. The Note variants drop the name and begin with a capital.
    /// </summary>
    public static readonly Phrase NotListed = new("{0} is not in your recipe list yet", "{0}\u8fd8\u4e0d\u5728\u4f60\u7684\u914d\u65b9\u5217\u8868\u91cc");
    public static readonly Phrase NotUnlocked = new("{0} is not unlocked yet", "{0}\u8fd8\u6ca1\u6709\u89e3\u9501");
    /// <summary>
    /// {0} is the recipe, {1} the count written right after the sign, and {2} what is short.
    /// Several missing materials can be passed as one string built with Join, so the separators
    /// follow the language.
    /// </summary>
    public static readonly Phrase CannotMake = new("can't make {0} \u00d7{1}: short of {2}", "\u65e0\u6cd5\u5236\u4f5c{0} \u00d7{1}\uff1a\u7f3a\u5c11{2}");
    public static readonly Phrase NoPlan = new("no plan for {0}", "\u65e0\u6cd5\u4e3a{0}\u5b89\u6392\u5236\u4f5c");
    public static readonly Phrase CouldNotReadBench = new("could not read the workbench", "\u65e0\u6cd5\u8bfb\u53d6\u5de5\u4f5c\u53f0");
    public static readonly Phrase HeadsUpShort = new(
        "Heads up: {0} is short of {1}. The queue will stop there.",
        "\u6ce8\u610f\uff1a{0}\u7f3a\u5c11{1}\u3002\u961f\u5217\u4f1a\u5728\u8fd9\u91cc\u505c\u4e0b\u3002");
    public static readonly Phrase HeadsUpLocked = new(
        "Heads up: {0} is not unlocked yet. The queue will stop there.",
        "\u6ce8\u610f\uff1a{0}\u8fd8\u6ca1\u6709\u89e3\u9501\u3002\u961f\u5217\u4f1a\u5728\u8fd9\u91cc\u505c\u4e0b\u3002");
    public static readonly Phrase HeadsUpNotListed = new(
        "Heads up: {0} is not in your recipe list yet. The queue will stop there.",
        "\u6ce8\u610f\uff1a{0}\u8fd8\u4e0d\u5728\u4f60\u7684\u914d\u65b9\u5217\u8868\u91cc\u3002\u961f\u5217\u4f1a\u5728\u8fd9\u91cc\u505c\u4e0b\u3002");
    public static readonly Phrase NoteNotListed = new("Not in your recipe list yet", "\u8fd8\u4e0d\u5728\u4f60\u7684\u914d\u65b9\u5217\u8868\u91cc");
    public static readonly Phrase NoteLocked = new("Not unlocked yet", "\u8fd8\u6ca1\u6709\u89e3\u9501");
    /// <summary>
    /// Same English and Chinese as Page's shortOf entry, but a separate Phrase, so editing one does
    /// not change the other.
    /// </summary>
    public static readonly Phrase NoteShort = new("Short: {0}", "\u7f3a\u5c11\uff1a{0}");
    /// <summary>
    /// {0} names what gets made before the chosen recipe. A list of several can be passed as one
    /// string built with Join.
    /// </summary>
    public static readonly Phrase MakesFirst = new("Makes first: {0}", "\u5148\u5236\u4f5c\uff1a{0}");
    public static readonly Phrase Ready = new("Ready", "\u5c31\u7eea");
    /// <summary>
    /// WaitsCannotMake and WaitsLocked both take the queued item as {0} and differ only in the
    /// reason the queue is held.
    /// </summary>
    public static readonly Phrase WaitsCannotMake = new(
        "the queue holds {0}, which this workbench cannot make",
        "\u961f\u5217\u91cc\u6709{0}\uff0c\u8fd9\u4e2a\u5de5\u4f5c\u53f0\u505a\u4e0d\u4e86");
    public static readonly Phrase WaitsLocked = new(
        "the queue holds {0}, which is not unlocked yet",
        "\u961f\u5217\u91cc\u6709{0}\uff0c\u5b83\u8fd8\u6ca1\u6709\u89e3\u9501");
    /// <summary>
    /// KeepWaits, KeepQueued and KeepShort each take one argument. KeepQueuedAndShort merges the
    /// last two into one line, taking the queued text as {0} and the short text as {1}.
    /// </summary>
    public static readonly Phrase KeepWaits = new("Keep stocked waits: {0}", "\u4fdd\u6301\u5e93\u5b58\u6682\u7f13\uff1a{0}");
    public static readonly Phrase KeepQueued = new("Keep stocked: queued {0}", "\u4fdd\u6301\u5e93\u5b58\uff1a\u5df2\u52a0\u5165\u961f\u5217 {0}");
    public static readonly Phrase KeepShort = new("Keep stocked: not enough materials for {0}", "\u4fdd\u6301\u5e93\u5b58\uff1a\u6750\u6599\u4e0d\u591f\u5236\u4f5c{0}");
    public static readonly Phrase KeepQueuedAndShort = new(
        "Keep stocked: queued {0}; not enough materials for {1}",
        "\u4fdd\u6301\u5e93\u5b58\uff1a\u5df2\u52a0\u5165\u961f\u5217 {0}\uff1b\u6750\u6599\u4e0d\u591f\u5236\u4f5c{1}");
    /// <summary>
    /// The English uses {0} then {1}, but the Chinese places {1} before {0}; positional arguments
    /// make that possible. Formatting with (10, "Plank") gives "Keeping 10 Plank in stock" in
    /// English, while the Chinese sentence shows the name first and the count after.
    /// </summary>
    public static readonly Phrase Keeping = new("Keeping {0} {1} in stock", "\u4fdd\u6301{1}\u5e93\u5b58 {0} \u4e2a");
    public static readonly Phrase NoLongerKeeping = new("No longer keeping {0} in stock", "\u4e0d\u518d\u4fdd\u6301{0}\u7684\u5e93\u5b58");
    /// <summary>
    /// NoSaveLoaded, TargetsUnreadable and TargetsFileUnreadable take no arguments.
    /// </summary>
    public static readonly Phrase NoSaveLoaded = new(
        "no save is loaded, so the target was not kept",
        "\u6ca1\u6709\u8f7d\u5165\u5b58\u6863\uff0c\u6240\u4ee5\u6ca1\u6709\u4fdd\u5b58\u8fd9\u4e2a\u76ee\u6807");
    public static readonly Phrase TargetsUnreadable = new(
        "the targets file could not be read, so nothing was changed (see the log)",
        "\u65e0\u6cd5\u8bfb\u53d6\u76ee\u6807\u6587\u4ef6\uff0c\u6240\u4ee5\u6ca1\u6709\u505a\u4efb\u4f55\u4fee\u6539\uff08\u8be6\u89c1\u65e5\u5fd7\uff09");
    /// <summary>
    /// Takes an already formatted message as {0} and appends a parenthetical note pointing to the
    /// log.
    /// </summary>
    public static readonly Phrase NotSaved = new(
        "{0} (could not save it to the targets file, see the log)",
        "{0}\uff08\u65e0\u6cd5\u4fdd\u5b58\u5230\u76ee\u6807\u6587\u4ef6\uff0c\u8be6\u89c1\u65e5\u5fd7\uff09");
    public static readonly Phrase TargetsFileUnreadable = new(
        "the keep-stocked targets file could not be read (see the log)",
        "\u65e0\u6cd5\u8bfb\u53d6\u4fdd\u6301\u5e93\u5b58\u7684\u76ee\u6807\u6587\u4ef6\uff08\u8be6\u89c1\u65e5\u5fd7\uff09");
    public static readonly Phrase NotListedRecipe = new("that recipe is not in your recipe list yet", "\u8fd9\u4e2a\u914d\u65b9\u8fd8\u4e0d\u5728\u4f60\u7684\u914d\u65b9\u5217\u8868\u91cc");
    /// <summary>
    /// Both language strings spell out the same path as the private Log constant. If Log changes,
    /// these two literals must be changed by hand to match.
    /// </summary>
    public static readonly Phrase RepeatedErrors = new(
        "the craft queue stopped after repeated errors; details are in BepInEx/crafting-hub.log",
        "\u5236\u4f5c\u961f\u5217\u591a\u6b21\u51fa\u9519\u540e\u5df2\u505c\u6b62\uff1b\u8be6\u60c5\u89c1 BepInEx/crafting-hub.log");
    public static readonly Phrase Queued = new("Queued {0} \u00d7{1}", "\u5df2\u52a0\u5165\u961f\u5217\uff1a{0} \u00d7{1}");
    /// <summary>
    /// Not the same Phrase as Page's queueIsEmpty or queueEmptyHint, even though the wording
    /// overlaps.
    /// </summary>
    public static readonly Phrase QueueEmpty = new("the queue is empty", "\u961f\u5217\u662f\u7a7a\u7684");
    public static readonly Phrase Running = new("running the queue", "\u6b63\u5728\u8fd0\u884c\u961f\u5217");
    /// <summary>
    /// RefusedHere and RefusedElsewhere follow the same split as Resumed and ResumedAnyBench.
    /// Either way, pressing Stop first frees the workbench for a direct craft.
    /// </summary>
    public static readonly Phrase RefusedHere = new(
        "the queue is paused and carries on here in a moment; press Stop first to craft this now",
        "\u961f\u5217\u5df2\u6682\u505c\uff0c\u7a0d\u540e\u4f1a\u5728\u8fd9\u91cc\u7ee7\u7eed\uff1b\u60f3\u73b0\u5728\u5236\u4f5c\u8fd9\u4e2a\uff0c\u8bf7\u5148\u70b9\u300c\u505c\u6b62\u300d");
    public static readonly Phrase RefusedElsewhere = new(
        "the queue is paused and carries on at the workbench it was running on; press Stop first to craft this now",
        "\u961f\u5217\u5df2\u6682\u505c\uff0c\u4f1a\u5728\u539f\u6765\u7684\u5de5\u4f5c\u53f0\u7ee7\u7eed\uff1b\u60f3\u73b0\u5728\u5236\u4f5c\u8fd9\u4e2a\uff0c\u8bf7\u5148\u70b9\u300c\u505c\u6b62\u300d");
    /// <summary>
    /// MakingNext and MakingNow both take the recipe as {0} and the craft count as {1}.
    /// </summary>
    public static readonly Phrase MakingNext = new(
        "Making {0} x{1} next, once the craft in progress is done",
        "\u5f53\u524d\u5236\u4f5c\u5b8c\u6210\u540e\uff0c\u63a5\u7740\u5236\u4f5c{0} x{1}");
    public static readonly Phrase MakingNow = new("Making {0} \u00d7{1} with its intermediates", "\u6b63\u5728\u5236\u4f5c{0} \u00d7{1}\uff0c\u5305\u62ec\u5b83\u7684\u4e2d\u95f4\u6750\u6599");
    public static readonly Phrase OrderRemoved = new(
        "stopped: the running order was removed",
        "\u5df2\u505c\u6b62\uff1a\u6b63\u5728\u6267\u884c\u7684\u8ba2\u5355\u88ab\u79fb\u9664\u4e86");
    /// <summary>
    /// {2} is written directly after the count. ForOrder's English form starts with a space, so it
    /// can fill that slot and still read correctly; an empty string leaves just the name and count.
    /// </summary>
    public static readonly Phrase Crafting = new("Crafting {0} \u00d7{1}{2}", "\u6b63\u5728\u5236\u4f5c{0} \u00d7{1}{2}");
    public static readonly Phrase ForOrder = new(" for {0}", "\uff08\u4e3a{0}\uff09");
    /// <summary>
    /// Stopped, QueueCleared and AnotherSave are plain texts with no arguments.
    /// </summary>
    public static readonly Phrase Stopped = new("stopped", "\u5df2\u505c\u6b62");
    public static readonly Phrase QueueCleared = new("queue cleared", "\u961f\u5217\u5df2\u6e05\u7a7a");
    public static readonly Phrase AnotherSave = new("another save was loaded", "\u8f7d\u5165\u4e86\u53e6\u4e00\u4e2a\u5b58\u6863");

    /// <summary>The panel's own texts, each with its key.</summary>
    public static readonly IReadOnlyList<(string Key, Phrase Text)> Page =
    [
        ("filterAll", new("All", "\u5168\u90e8")),
        ("filterNow", new("Can make", "\u80fd\u505a")),
        ("filterVia", new("Parts first", "\u5148\u505a\u6750\u6599")),
        ("filterShort", new("Short", "\u6750\u6599\u4e0d\u8db3")),
        ("filterKept", new("Kept", "\u4fdd\u6301\u4e2d")),
        ("oneLess", new("One less", "\u5c11\u4e00\u4e2a")),
        ("oneMore", new("One more", "\u591a\u4e00\u4e2a")),
        ("locked", new("Locked", "\u5df2\u9501\u5b9a")),
        ("canMakeNow", new("Can make now", "\u73b0\u5728\u80fd\u505a")),
        ("shortOf", new("Short: {0}", "\u7f3a\u5c11\uff1a{0}")),
        ("cannotMake", new("Cannot make now", "\u73b0\u5728\u505a\u4e0d\u4e86")),
        ("clearSearch", new("Clear the search", "\u6e05\u7a7a\u641c\u7d22")),
        ("search", new("Search a recipe or a material", "\u641c\u7d22\u914d\u65b9\u6216\u6750\u6599")),
        ("recipes", new("Recipes", "\u914d\u65b9")),
        ("outOfStamina", new("Stamina too low to craft. Rest, then press \"Craft queue\" to carry on.", "\u7cbe\u529b\u4e0d\u8db3\uff0c\u65e0\u6cd5\u5236\u4f5c\u3002\u4f11\u606f\u540e\u6309\u300c\u5236\u4f5c\u961f\u5217\u300d\u7ee7\u7eed\u3002")),
        ("keepInStock", new("Keep in stock", "\u4fdd\u6301\u5e93\u5b58")),
        ("keepInStockAside", new("topped up when you open a workbench", "\u6253\u5f00\u5de5\u4f5c\u53f0\u65f6\u8865\u5145")),
        ("craftQueue", new("Craft queue", "\u5236\u4f5c\u961f\u5217")),
        ("materials", new("Materials", "\u6750\u6599")),
        ("materialsAside", new("need / you have", "\u9700\u8981 / \u62e5\u6709")),
        ("countOf", new("{0} of {1}", "{0} / {1}")),
        ("noMatch", new("No recipes match \"{0}\".", "\u6ca1\u6709\u7b26\u5408\u300c{0}\u300d\u7684\u914d\u65b9\u3002")),
        ("noRecipes", new("No recipes in this view.", "\u8fd9\u4e2a\u89c6\u56fe\u91cc\u6ca1\u6709\u914d\u65b9\u3002")),
        ("allGroups", new("All groups", "\u5168\u90e8\u5206\u7ec4")),
        ("canMakeCount", new("{0} / {1} can make", "{0} / {1} \u53ef\u5236\u4f5c")),
        ("staminaCost", new("{0} stamina", "\u7cbe\u529b {0}")),
        ("add", new("Add", "\u6dfb\u52a0")),
        ("addTip", new("Add this many crafts to the queue", "\u628a\u8fd9\u4e48\u591a\u6b21\u5236\u4f5c\u52a0\u5165\u961f\u5217")),
        ("keepTip", new("Keep {0} of this in your home; opening any workbench queues the crafts to top it back up", "\u5728\u5bb6\u91cc\u4fdd\u6301 {0} \u4e2a\uff1b\u6253\u5f00\u4efb\u610f\u5de5\u4f5c\u53f0\u65f6\u4f1a\u628a\u8865\u5145\u6240\u9700\u7684\u5236\u4f5c\u52a0\u5165\u961f\u5217")),
        ("keepStopTip", new("Stop keeping this in stock", "\u4e0d\u518d\u4fdd\u6301\u8fd9\u4e2a\u7684\u5e93\u5b58")),
        ("queueEmptyHint", new("The queue is empty. Use Add on any recipe.", "\u961f\u5217\u662f\u7a7a\u7684\u3002\u5728\u4efb\u610f\u914d\u65b9\u4e0a\u70b9\u300c\u6dfb\u52a0\u300d\u3002")),
        ("idle", new("Idle", "\u7a7a\u95f2")),
        ("crafting", new("Crafting", "\u5236\u4f5c\u4e2d")),
        ("paused", new("Paused", "\u5df2\u6682\u505c")),
        ("stamina", new("Stamina", "\u7cbe\u529b")),
        ("staminaHave", new("Stamina {0}", "\u7cbe\u529b {0}")),
        ("staminaOut", new("{0} (out)", "{0}\uff08\u4e0d\u8db3\uff09")),
        ("dragTip", new("Drag to change the order", "\u62d6\u52a8\u53ef\u8c03\u6574\u987a\u5e8f")),
        ("ready", new("Ready", "\u5c31\u7eea")),
        ("removeTip", new("Remove from the queue", "\u4ece\u961f\u5217\u79fb\u9664")),
        ("craftOne", new("{0} craft", "{0} \u6b21\u5236\u4f5c")),
        ("craftMany", new("{0} crafts", "{0} \u6b21\u5236\u4f5c")),
        ("orderOne", new("{0} order", "{0} \u4e2a\u8ba2\u5355")),
        ("orderMany", new("{0} orders", "{0} \u4e2a\u8ba2\u5355")),
        ("listSep", new(", ", "\uff0c")),
        ("itemSep", new(", ", "\u3001")),
        ("workbench", new("Workbench", "\u5de5\u4f5c\u53f0")),
        ("topUp", new("Top-up", "\u8865\u5145")),
        ("makes", new(", makes {0}", "\uff0c\u4ea7\u51fa {0}")),
        ("noMaterials", new("No materials to show.", "\u6ca1\u6709\u8981\u663e\u793a\u7684\u6750\u6599\u3002")),
        ("nothingQueued", new("Nothing queued.", "\u961f\u5217\u91cc\u6ca1\u6709\u4e1c\u897f\u3002")),
        ("shortN", new("short {0}", "\u7f3a {0}")),
        ("enough", new("ok", "\u8db3\u591f")),
        ("craftingNow", new("Crafting...", "\u5236\u4f5c\u4e2d\u2026")),
        ("stop", new("Stop", "\u505c\u6b62")),
        ("stopTip", new("Stop after nothing more is started; the queue is kept", "\u4e0d\u518d\u5f00\u59cb\u65b0\u7684\u5236\u4f5c\u540e\u505c\u6b62\uff1b\u961f\u5217\u4f1a\u4fdd\u7559")),
        ("clear", new("Clear", "\u6e05\u7a7a")),
        ("clearTip", new("Empty the queue", "\u6e05\u7a7a\u961f\u5217")),
        ("queueIsEmpty", new("Queue is empty", "\u961f\u5217\u662f\u7a7a\u7684")),
        ("craftQueueTip", new("Craft everything in the queue, making intermediates as needed", "\u5236\u4f5c\u961f\u5217\u91cc\u7684\u6240\u6709\u7269\u54c1\uff0c\u9700\u8981\u65f6\u5148\u505a\u4e2d\u95f4\u6750\u6599")),
        ("nothingKept", new("Nothing kept in stock. Use the bell on any recipe.", "\u8fd8\u6ca1\u6709\u4fdd\u6301\u5e93\u5b58\u7684\u7269\u54c1\u3002\u5728\u4efb\u610f\u914d\u65b9\u4e0a\u70b9\u94c3\u94db\u3002")),
        ("unkeepTip", new("Stop keeping {0} in stock", "\u4e0d\u518d\u4fdd\u6301{0}\u7684\u5e93\u5b58")),
        ("craftChain", new("Craft with intermediates", "\u8fde\u540c\u4e2d\u95f4\u6750\u6599\u4e00\u8d77\u5236\u4f5c")),
        ("craftChainTip", new("Make the missing intermediates first, then this, using the amount set on its recipe card", "\u5148\u505a\u7f3a\u5c11\u7684\u4e2d\u95f4\u6750\u6599\uff0c\u518d\u6309\u914d\u65b9\u5361\u4e0a\u8bbe\u5b9a\u7684\u6570\u91cf\u5236\u4f5c\u8fd9\u4e2a")),
        ("queueTab", new("Queue", "\u961f\u5217")),
        ("queueNeeds", new("queue needs {0}", "\u961f\u5217\u9700\u8981 {0}")),
        ("queueNeedsTip", new("Stamina the queued orders take, not counting the intermediates made on the way", "\u961f\u5217\u4e2d\u8ba2\u5355\u6240\u9700\u7684\u7cbe\u529b\uff0c\u4e0d\u542b\u9014\u4e2d\u5236\u4f5c\u7684\u4e2d\u95f4\u6750\u6599")),
        ("shortCount", new("{0} short", "{0} \u79cd\u4e0d\u8db3")),
        ("allCovered", new("All covered", "\u5168\u90e8\u8db3\u591f")),
        ("showAll", new("show all {0}", "\u663e\u793a\u5168\u90e8 {0}")),
        ("materialsTip", new("Show or hide every material the queue uses", "\u663e\u793a\u6216\u9690\u85cf\u961f\u5217\u7528\u5230\u7684\u6240\u6709\u6750\u6599")),
        ("amountTip", new("How many crafts Add puts in the queue", "\u70b9\u300c\u6dfb\u52a0\u300d\u65f6\u52a0\u5165\u961f\u5217\u7684\u5236\u4f5c\u6b21\u6570")),
        ("plainTip", new("Plain, no dye", "\u539f\u8272\uff0c\u4e0d\u67d3\u8272")),
        ("dyeTip", new("{0}: takes {1} dye per craft, you have {2}", "{0}\uff1a\u6bcf\u6b21\u5236\u4f5c\u7528 {1} \u4efd\u67d3\u6599\uff0c\u4f60\u6709 {2} \u4efd")),
    ];

    /// <summary>Every phrase in this class, found by reflection, followed by the texts of <see cref="Page"/>.</summary>
    public static IReadOnlyList<Phrase> All { get; } = Collect();

}
