/*
 * Adds up how many of each requested item sits across a set of backpacks, reading each backpack's
 * stacks through a callback the caller supplies.
 */
namespace CraftingHub.Core;

/// One stack read from a backpack: the owning backpack's id, the item,
/// and the count.
public readonly record struct HeldStack(long OwnerId, int ItemId, int Count);

/// What a stack is worth to the tally: its count, or one when the count
/// is not positive.
public static class HeldCount
{
	/// <summary>
	/// A stack with a count of 0 or -2 still counts as one unit, while a count of 5 counts as 5.
	/// </summary>
	public static int Units(int count) => count > 0 ? count : 1;

	/// Held stacks by item, counted once for each backpack id. Zero ids
	/// are skipped, and `stacksIn` is not called twice for one id.
	public static Dictionary<int, int> Tally(
		IEnumerable<int> itemIds,
		IEnumerable<long> owners,
		Func<long, IEnumerable<HeldStack>> stacksIn)
	{
		var tally = new Dictionary<int, int>();
		var counted = new HashSet<long>();
		// Every requested item appears in the result, at zero when none is held.
		foreach (var itemId in itemIds) tally[itemId] = 0;
		foreach (var owner in owners)
		{
			// Owners [7, 7, 0] read backpack 7 once and skip 0.
			if (owner == 0 || !counted.Add(owner)) continue;
			foreach (var stack in stacksIn(owner))
			{
				// Only rows of the backpack being read, and only items
				// asked for, count.
				if (stack.OwnerId == owner && tally.ContainsKey(stack.ItemId))
					tally[stack.ItemId] += Units(stack.Count);
			}
		}
		return tally;
	}
}
