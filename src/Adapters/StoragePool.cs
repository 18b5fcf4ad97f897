/*
 * A Harmony postfix on the workbench reducer's linked-owner lookup appends home storage IDs to the
 * list the game returns. Use must run first: it sets the on switch and installs the hook once. The
 * postfix then excludes the bench owner and the current furniture, and asks HomeOwners which IDs
 * to add. Home storage IDs are scanned at most once per frame into a shared cache that skips
 * excluded furniture and the neighbour basket.
 */
using System.Collections.Generic;
using CraftingHub.Core;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using UnityEngine;

namespace CraftingHub.Adapters;

/// <summary>
/// Widens a workbench's list of storages to every home storage, by adding them to the IDs the game
/// already reports. The game then uses its own path to find each item, as if the player had picked
/// that storage on the bench. A storage already in the game's list keeps its own slot.
/// </summary>
internal static class StoragePool
{
    private const int MaxLoggedFailures = 3;

    /// <summary>
    /// Counts every caught postfix failure, but only the first MaxLoggedFailures are logged; for
    /// example, the fourth failure raises the count to 4 and writes nothing.
    /// </summary>
    private static int _failures;
    private static bool _isOn;
    /// <summary>
    /// Set before patching, so a failed patch is never retried and a second Use never patches
    /// twice.
    /// </summary>
    private static bool _isHooked;

    /// <summary>
    /// These buffers are static, and each call clears and refills them instead of allocating new
    /// ones.
    /// </summary>
    private static readonly List<long> HomeCache = new();
    private static readonly List<long> Linked = new();
    private static readonly long[] Excluded = new long[2];
    private static readonly HashSet<long> Seen = new();
    private static readonly List<long> Added = new();
    /// <summary>
    /// Time.frameCount never equals -1, so the first call always builds the cache.
    /// </summary>
    private static int _cachedFrame = -1;
    private static System.Action<string> _log = _ => { };

    public static void Use(Harmony harmony, bool isOn, System.Action<string> log)
    {
        _log = log;
        _isOn = isOn;
        // Turning the feature off later leaves the patch in place, and the postfix then returns
        // early on _isOn.
        if (isOn && !_isHooked) Hook(harmony, log);
        log(isOn ? "workbenches use every home storage" : "workbenches use only their linked storages");
    }

    private static void Hook(Harmony harmony, System.Action<string> log)
    {
        _isHooked = true;
        try
        {
            harmony.Patch(
                AccessTools.Method(typeof(Reducer_Web_ToolTable), nameof(Reducer_Web_ToolTable.GetAllLinkedOwnerIds)),
                postfix: new HarmonyMethod(typeof(StoragePool), nameof(AddHomeStorages)));
            log("hooked the workbench's storage list");
        }
        catch (System.Exception ex)
        {
            log("could not hook the workbench's storage list, only nearby storages will count: " + ex.Message);
        }
    }

    // Never fail this host game call: it would break every workbench, not only this mod's picks.
    private static void AddHomeStorages(State_Web_ToolTable? state, Il2CppSystem.Collections.Generic.List<long>? __result)
    {
        if (!_isOn || state == null || __result == null) return;

        try
        {
            Linked.Clear();
            // Copies the game's IL2CPP list into a managed list before handing it to HomeOwners.
            for (int i = 0; i < __result.Count; i++) Linked.Add(__result[i]);

            // A missing owner ID becomes 0L. Both slots are overwritten on every call, so no
            // exclusion carries over from another bench.
            Excluded[0] = state.WorkbenchOwnerId?.Value ?? 0L;
            Excluded[1] = state.CurrentFurnitureId;

            var toAdd = HomeOwners.ToAdd(Linked, HomeStorages(), Excluded, Seen, Added);
            // Adding to __result changes the very list the game returned, so the game's callers
            // see the extra storages.
            foreach (var id in toAdd) __result.Add(id);
        }
        catch (System.Exception ex)
        {
            _failures++;
            if (_failures <= MaxLoggedFailures)
                _log(
                    $"adding home storages failed, the game keeps its own list (logged {_failures} of "
                        + $"{MaxLoggedFailures}): {ex}");
        }
    }

    private static List<long> HomeStorages()
    {
        // All bench queries within one frame share a single scan, so a storage placed mid-frame
        // only counts from the next frame.
        if (_cachedFrame == Time.frameCount) return HomeCache;

        HomeCache.Clear();
        _cachedFrame = Time.frameCount;
        var agentManager = GameSingleton.Existing<BattleLogicWorld>()?._AgentManager;
        // A missing world or agent manager leaves the cache empty, and then nothing is added.
        var furnishings = agentManager?.GetFurnituresWithBag(agentManager.GetHomeMapId(), true, true, false);
        for (var i = 0; furnishings != null && i < furnishings.Count; i++)
        {
            var furniture = furnishings[i];
            if (furniture == null
                || ItemManager.IsExcludedFromCostPool(furniture.InstanceId)
                || IsNeighborBasket(furniture)) continue;

            HomeCache.Add(furniture.InstanceId);
        }

        return HomeCache;
    }

    /// <summary>True for a neighbour's basket.</summary>
    public static bool IsNeighborBasket(Furniture furniture)
    {
        // A basket ID of zero or below means there is no neighbour basket, so no furniture
        // matches.
        var basketId = NeighborRules.GetBasketFurnitureId();
        return basketId > 0 && furniture.AgentConfigId == basketId;
    }
}

/// <summary>The bench's recipes on a save, with each one's stock and affordability.</summary>
internal sealed record BenchRead(
    RecipeBook Book,
    IReadOnlyDictionary<int, int> Stock,
    IReadOnlySet<string> CraftableNow,
    IReadOnlyList<DyeOption> Dyes);

/// <summary>A recipe as its colour variant, with how it shows in the dialog.</summary>
internal sealed record DyedVariant(Recipe Recipe, string Hex, string Color);
