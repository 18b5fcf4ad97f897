/*
 * Merges home backpack ids into an existing linked set and returns only the ids that are new.
 */
namespace CraftingHub.Core;

/// Picks the home backpack ids to add to the linked ones.
public static class HomeOwners
{
	public static List<long> ToAdd(
		IReadOnlyCollection<long> linked,
		IEnumerable<long> home,
		IReadOnlyCollection<long> excluded)
		=> ToAdd(linked, home, excluded, new HashSet<long>(), new List<long>());

	/// Home ids not already linked, every id once, zero and excluded ids
	/// skipped.
	public static List<long> ToAdd(
		IReadOnlyCollection<long> linked,
		IEnumerable<long> home,
		IReadOnlyCollection<long> excluded,
		HashSet<long> seen,
		List<long> added)
	{
		// The caller's set and list are cleared and refilled, and the list returned is the one
		// passed in.
		seen.Clear();
		added.Clear();
		foreach (var id in linked) seen.Add(id);
		foreach (var id in home)
		{
			// Output follows the order of home. With linked [1], home [0, 1, 2, 2, 3] and excluded
			// [3], the result is [2].
			if (id != 0 && !Contains(excluded, id) && seen.Add(id)) added.Add(id);
		}
		return added;
	}

	/// `Contains` on `IReadOnlyCollection<long>`, spelled out: it is not one
	/// of the interface's members.
	private static bool Contains(IReadOnlyCollection<long> owners, long owner)
	{
		foreach (var id in owners)
		{
			if (id == owner) return true;
		}
		return false;
	}
}
