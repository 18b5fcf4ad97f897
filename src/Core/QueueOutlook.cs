/*
 * Immutable records that carry the crafting queue's outlook to the panel. QueueOutlook bundles the
 * orders in their queue order, one MaterialTotal row per material, and a single HeadsUp line.
 * MadeOnTheWay and NewOrder have the same shape: a requirement key, its name and a craft count.
 * They are kept apart so that crafts already made are never mixed up with crafts a new order would
 * take. Because these are records, equality compares members. For QueueOutlook, that compares the
 * two lists by reference.
 */
using System.Collections.Generic;

namespace CraftingHub.Core;

/// <summary>One order in the line, as shown up front.</summary>
/// <param name="Id">The order's id.</param>
/// <param name="State">Where the order is in the line.</param>
/// <param name="Note">The short gloss for where it stands.</param>
public readonly record struct OrderOutlook(long Id, OrderState State, string Note);

/// <summary>What the line asks of the materials: one item, how much it takes for all the
/// queued orders, how much on hand, and how much is still short.</summary>
/// <param name="ItemId">The material's item id.</param>
/// <param name="Name">The page's own name for the item.</param>
/// <param name="Need">Pieces the line asks for in all.</param>
/// <param name="Have">Pieces on hand.</param>
/// <param name="Short">Pieces still missing, or zero when the line is covered.</param>
public readonly record struct MaterialTotal(int ItemId, string Name, int Need, int Have, int Short);

/// <summary>What was made up so far, per requirement.</summary>
/// <param name="Key">The requirement's key.</param>
/// <param name="Name">The page's own name for it.</param>
/// <param name="Crafts">How many of it were made.</param>
public readonly record struct MadeOnTheWay(string Key, string Name, int Crafts);

/// <summary>A requirement that a new order would be made up of.</summary>
/// <param name="Key">The requirement's key.</param>
/// <param name="Name">The page's own name for it.</param>
/// <param name="Crafts">How many of it the order takes.</param>
public readonly record struct NewOrder(string Key, string Name, int Crafts);

/// <summary>
/// What the panel's outlook throws up: the line in order, and the materials it asks for.
/// </summary>
/// <param name="Orders">The line, in order.</param>
/// <param name="Totals">Materials for the line: one row a material.</param>
/// <param name="HeadsUp">One small line when the outlook can't be drawn at all, or empty.</param>
public sealed record QueueOutlook(
	IReadOnlyList<OrderOutlook> Orders,
	IReadOnlyList<MaterialTotal> Totals,
	string HeadsUp)
{
	/// <summary>
	/// One shared instance with no orders, no totals and an empty HeadsUp. It stands for "nothing
	/// to show". Since the record is immutable, a with expression yields a changed copy and leaves
	/// this instance as it is.
	/// </summary>
	public static readonly QueueOutlook Empty = new([], [], "");
}
