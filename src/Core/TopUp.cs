using System.Collections.Generic;

namespace CraftingHub.Core;

/// <summary>One batch: these many crafts of this recipe, in line.</summary>
public readonly record struct TopUpOrder(Recipe Recipe, int Crafts);

/// <summary>
/// What this workbench can do for the recipes you keep in stock, and what it cannot.
/// </summary>
/// <remarks>
/// The orders to queue, the recipes whose materials are short, and what the queue is waiting on.
/// </remarks>
public sealed record TopUpPlan(
    IReadOnlyList<TopUpOrder> Orders,
    IReadOnlyList<string> Short,
    string Waiting = "")
{
    /// <summary>Neither an order to make nor a shortfall to report, so there is nothing to say at all.</summary>
    public bool IsEmpty => Orders.Count == 0 && Short.Count == 0 && Waiting.Length == 0;
}
