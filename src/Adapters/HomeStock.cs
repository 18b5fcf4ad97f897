/*
 * Counts how many of the given items the home holds by collecting the ids of the home's bag owners
 * and pulling each owner's stacks out of the item manager's owner cache. HeldCount.Tally does the
 * counting, taking the owner list and a function that yields each owner's stacks. Any failure
 * gives null, and only the first failure is logged.
 */
using System;
using System.Collections.Generic;

using CraftingHub.Core;

using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace CraftingHub.Adapters;

/// <summary>
/// the home's stock, read from the game's own bags.
///
/// The cache keys each bag by the id of its owner, so the bags are found through
/// the things that own bags: the leading role, the workbench drawer, and every
/// piece of furniture in the home that has a bag, neighbour baskets aside.
///
/// null when the world is not up or the read fails.
/// </summary>
internal sealed class HomeStock
{
    private readonly Action<string> _log;
    /// <summary>
    /// Stays set once set, so only the first failure in this instance's life is logged.
    /// </summary>
    private bool _hasLoggedFailure;

    public HomeStock(Action<string> log) => _log = log;

    public IReadOnlyDictionary<int, int>? Count(IEnumerable<int> itemIds)
    {
        var world  = GameSingleton.Existing<BattleLogicWorld>();
        var agents = world?._AgentManager;
        var cache  = world?._ItemManager?.OwnerCache;

        // With no world, both values are null through the null-conditional chain, and the method
        // returns before the try.
        if (agents is null || cache is null)
            return null;

        try
        {
            // StacksIn is an iterator, so the cache is read while Tally enumerates, inside this
            // try.
            return HeldCount.Tally(itemIds, Owners(agents), owner => StacksIn(cache, owner));
        }
        catch (Exception ex)
        {
            if (!_hasLoggedFailure)
                _log($"could not count the home's items, keep-stocked targets are skipped: {ex.Message}");

            _hasLoggedFailure = true;

            return null;
        }
    }

    private static List<long> Owners(AgentManager agents)
    {
        // The leading role and the workbench drawer are always queried, even when they own no bag.
        var owners = new List<long> { agents.LeadingRoleId, WorkbenchDrawerConfig.DrawerOwnerId };

        var furnitures = agents.GetFurnituresWithBag(agents.GetHomeMapId(), false, true, false);
        // A null furniture list adds nothing.
        for (var i = 0; furnitures is not null && i < furnitures.Count; i++)
        {
            var furniture = furnitures[i];
            if (furniture is not null && !StoragePool.IsNeighborBasket(furniture))
                owners.Add(furniture.InstanceId);
        }

        return owners;
    }

    private static IEnumerable<HeldStack> StacksIn(
        Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, ItemData>> cache,
        long owner)
    {
        // An owner with no bag, or a null one, yields no stacks.
        if (!cache.TryGetValue(owner, out var bag) || bag is null)
            yield break;

        foreach (var item in bag.Values)
            if (item is not null)
                yield return new HeldStack(item.OwnerId, item.ItemConfigId, item.ItemCount);
    }
}
