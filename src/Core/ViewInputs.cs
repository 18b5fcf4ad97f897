/*
 * Holds every input the hub view is built from in one record struct, which ViewGate compares
 * against the previous build before turning it into text through Build. Record equality compares
 * each member: value fields by value, and collections and class references by identity, so changes
 * made inside a collection only count when the matching version number moves. Build passes these
 * same fields, in HubView's order, to HubView.Build.
 */
using System.Collections.Generic;

namespace CraftingHub.Core;

/// <summary>
/// everything the hub view is built from. This is the gate's comparison point.
///
/// Queue, Targets, KeepByKey, KeepHave and RecipeKeys are live collections that
/// mutate in place. The version numbers are what tell a change from the same.
///
/// This is the exact value Build sends, so this comparison and the text the
/// browser gets are the same data and cannot disagree.
/// </summary>
public readonly record struct ViewInputs(IReadOnlyDictionary<string, string> Marks, CraftQueue Queue,
                                         int QueueVersion, bool IsRunning, bool IsPaused, long ActiveOrderId,
                                         string? Status, bool KeepOn, KeepTargets Targets, int TargetsVersion,
                                         IReadOnlyDictionary<string, int> KeepByKey,
                                         IReadOnlyDictionary<int, int> KeepHave, QueueOutlook Outlook,
                                         IReadOnlyDictionary<string, int> Yields, IReadOnlyList<string> RecipeKeys,
                                         StaminaGist? Stamina, bool TakesUnits, IReadOnlyList<DyeOption> Dyes,
                                         float CraftSpeed = 0f)
{
    /// <summary>
    /// Folds the keep-stocked fields into one KeepView and narrows Stamina to the recipe keys; when
    /// Stamina is null, HubView.Build receives null for it. CraftSpeed is 0 unless the caller sets
    /// it.
    /// </summary>
    public string Build() =>
        HubView.Build(Marks, Queue.Entries, IsRunning, Status,
                      new KeepView(KeepOn, Targets.All, KeepByKey, KeepHave), IsPaused, Outlook,
                      Yields, ActiveOrderId, Stamina?.For(RecipeKeys), TakesUnits, Dyes, CraftSpeed);
}
