/*
 * Holds BenchView, one immutable snapshot of the bench's observed state.
 */
using System.Collections.Generic;

namespace CraftingHub.Core;

/// <summary>
/// Only the first six fields are required; every later field defaults to false, zero, null or an
/// empty string when not given.
/// </summary>
public readonly record struct BenchView(
    bool IsOpen, bool IsBusy, bool HasResult, int MaxCrafts, IReadOnlyDictionary<int, int> Contents, int BatchDone,
    long BenchId = 0, bool BatchActive = false, int BatchSuccess = 0,
    bool IsCrafting = false, bool IsHandHeld = false, bool PreviewReady = false,
    bool MaxByStamina = false,
    bool CraftLocked = false, string LockText = "",
    StaminaRead? Stamina = null,
    ResultCount? Results = null,
    int Refreshes = 0,
    bool ResultsProven = false);
