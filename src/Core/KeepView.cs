namespace CraftingHub.Core;

/// The keep box's page: whether it is on, its targets, counts by key, and
/// optionally what is held.
public readonly record struct KeepView(
	bool IsOn,
	IReadOnlyList<KeepTarget> Targets,
	IReadOnlyDictionary<string, int> ByKey,
	IReadOnlyDictionary<int, int>? Have = null);
