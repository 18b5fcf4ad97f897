/*
 * Condenses a stamina read and the queue state into what the panel and log show, then spreads the
 * single per-craft cost over the recipes on display. Of yields null for a missing or unanswered
 * read, and IsOut stays false whenever there is no queue.
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core;

/// <summary>One stamina reading for the panel and the log: what the player has, whether the queue is out of stamina, and the cost per craft, 0 when nothing costs stamina.</summary>
public readonly record struct StaminaGist(int Have, bool IsOut, int Cost)
{
    /// <summary>Null while there is no answered read. Out only with a queue, when the read is short, or when a stop for stamina was seen and the stamina doesn't cover a craft.</summary>
    public static StaminaGist? Of(StaminaRead? read, bool hasQueue, bool hasStoppedForStamina = false) =>
        read is not { IsUnanswered: false } current
            ? null
            : new StaminaGist(current.Have, hasQueue && (current.IsShort || (hasStoppedForStamina && !current.CoversACraft)), current.Cost);

    /// <summary>The view with the one cost for every distinct recipe key, or no costs when the cost is 0.</summary>
    public StaminaView For(IEnumerable<string> recipeKeys)
    {
        var cost = Cost;
        // Distinct keeps ToDictionary from throwing on repeated keys. Every key maps to the same
        // cost.
        var costs = cost > 0
            ? recipeKeys.Distinct().ToDictionary(key => key, _ => cost)
            : new Dictionary<string, int>();
        return new StaminaView(Have, IsOut, costs);
    }
}
