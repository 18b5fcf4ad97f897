/*
 * Value records for stamina, result counts and a closed set of next-step outcomes that callers
 * switch on.
 */
using System;

namespace CraftingHub.Core;

// The small value types the executor's pure logic depends on.

public readonly record struct StaminaRead(float Current, float PerCraft)
{
    /// <summary>
    /// Have floors and Cost ceils, so Current 2.7 with PerCraft 1.2 gives Have 2 and Cost 2.
    /// </summary>
    public int Have => (int)Math.Floor(Current);
    public int Cost => (int)Math.Ceiling(PerCraft);
    /// <summary>
    /// When PerCraft is zero or negative, both IsShort and CoversACraft are false.
    /// </summary>
    public bool IsShort => PerCraft > 0 && Current < PerCraft;
    public bool CoversACraft => PerCraft > 0 && Current >= PerCraft;
    /// <summary>
    /// Only an exact zero in both fields counts as unanswered.
    /// </summary>
    public bool IsUnanswered => Current == 0 && PerCraft == 0;
}

public readonly record struct ResultCount(int All, int Successes);

public abstract record NextStep
{
    /// <summary>
    /// The private constructor leaves the four nested records as the only possible kinds of step.
    /// </summary>
    private NextStep() { }

    public sealed record Craft(CraftStep Step, bool IsTarget, long OrderId = 0) : NextStep;
    public sealed record Finished : NextStep;
    public sealed record Blocked(string Reason) : NextStep;
    public sealed record Wait(string Reason) : NextStep;
}
