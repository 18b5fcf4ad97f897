/*
 * Keeps an ordered list of craft orders and edits it in place. Appending merges into the bottom
 * order, and pushing to the front merges into the head or second slot. The other calls find an
 * order by its id. Each new entry takes the next id from a private counter, so ids start at 1 and
 * never repeat, while merged crafts keep the existing entry's id. Every call that changes the list
 * bumps Version.
 */
namespace CraftingHub.Core;

/// One order in the craft queue. `Key` names the recipe by `Recipe.Key`.
public readonly record struct QueueEntry(
	string Key,
	string Name,
	int Crafts,
	bool IsTopUp = false,
	long Id = 0);

/// Orders the player has lined up, in the order they run. Order ids are
/// handed out in the order orders are added.
public sealed class CraftQueue
{
	private readonly List<QueueEntry> _entries = new List<QueueEntry>();
	/// <summary>
	/// The last id handed out. It is pre-incremented on use, so a queued order never gets the
	/// default Id of zero.
	/// </summary>
	private long _lastId;

	public IReadOnlyList<QueueEntry> Entries => _entries;

	/// Bumped on every change, so a UI can tell its cached copy is stale.
	public int Version { get; private set; }

	public QueueEntry? Head => _entries.Count > 0 ? _entries[0] : null;

	/// Append an order. When the bottom order is for the same recipe and
	/// has the same `IsTopUp`, the crafts are added to it instead;
	/// otherwise a fresh entry is appended.
	public void Add(string key, string name, int crafts, bool isTopUp = false)
	{
		// Zero or negative crafts are ignored, and Version is left untouched.
		if (crafts <= 0) return;
		Version++;
		if (_entries.Count > 0)
		{
			var lastEntry = _entries[_entries.Count - 1];
			// Only the bottom entry is checked. Queueing plank 2, rope 1, then plank 3 leaves
			// three entries, not one plank order of 5.
			if (lastEntry.Key == key && lastEntry.IsTopUp == isTopUp)
			{
				_entries[_entries.Count - 1] = lastEntry with { Crafts = lastEntry.Crafts + crafts };
				return;
			}
		}
		_entries.Add(new QueueEntry(key, name, crafts, isTopUp, ++_lastId));
	}

	/// Put the craft at the front of the run order, or right behind the
	/// head when `behindHead` is set. An order for the same recipe already
	/// in that slot, and not a top-up, gains the crafts instead.
	public void PushFront(string key, string name, int crafts, bool behindHead = false)
	{
		if (crafts <= 0) return;
		Version++;
		// With behindHead the slot is 1, or 0 when the queue is empty, so the index stays in range
		// for both the check and the insert.
		int at = behindHead ? Math.Min(1, _entries.Count) : 0;
		if (at < _entries.Count && _entries[at].Key == key && !_entries[at].IsTopUp)
		{
			_entries[at] = _entries[at] with { Crafts = _entries[at].Crafts + crafts };
			return;
		}
		// Orders pushed to the front are never top-ups.
		_entries.Insert(at, new QueueEntry(key, name, crafts, false, ++_lastId));
	}

	public void Remove(long orderId)
	{
		// Version moves only when some entry was actually removed.
		if (_entries.RemoveAll(entry => entry.Id == orderId) > 0) Version++;
	}

	public void Clear()
	{
		if (_entries.Count == 0) return;
		_entries.Clear();
		Version++;
	}

	/// Move an order to another place in the queue. `to` is the index the
	/// order lands at once it's removed.
	public void Move(long orderId, int to)
	{
		var from = _entries.FindIndex(entry => entry.Id == orderId);
		if (from < 0) return;
		Version++;
		var entry = _entries[from];
		_entries.RemoveAt(from);
		// The index is clamped against the shortened list. With three orders, moving the first to
		// 5 lands it at index 2, the end.
		_entries.Insert(Math.Clamp(to, 0, _entries.Count), entry);
	}

	public void SetCrafts(long orderId, int crafts)
	{
		var index = _entries.FindIndex(entry => entry.Id == orderId);
		// Unknown ids and non-positive counts change nothing. An order leaves the queue only
		// through Remove, Clear or Progress.
		if (index < 0 || crafts <= 0) return;
		Version++;
		_entries[index] = _entries[index] with { Crafts = crafts };
	}

	/// Count crafts off an order. Dropping to zero removes the order.
	public void Progress(long orderId, int crafts)
	{
		var index = _entries.FindIndex(entry => entry.Id == orderId);
		if (index < 0 || crafts <= 0) return;
		Version++;
		// Counting off more than remains also removes the order. With 3 crafts left and 5 counted,
		// left is -2, so the entry goes.
		var left = _entries[index].Crafts - crafts;
		if (left > 0)
		{
			_entries[index] = _entries[index] with { Crafts = left };
		}
		else _entries.RemoveAt(index);
	}
}
