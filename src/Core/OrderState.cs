/*
 * Defines the readiness states an order can be in and the tones a queue toast can use to report
 * commands.
 */

namespace CraftingHub.Core;

public enum OrderState
{
    Ready,
    MakesFirst,
    Short,

    /// <summary>The game would refuse it, for example an uncrafted recipe or a locked room.</summary>
    Locked,

    NotListed,

    /// <summary>No order was forecast, so there is no state to tell.</summary>
    NoFrame,
}

public enum QueueToastTone
{
    Info,
    Done,

    /// <summary>A command that did not return a clear OK, or whose log line is unreadable.</summary>
    Warning,
}
