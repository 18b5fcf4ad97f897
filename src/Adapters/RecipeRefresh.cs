/*
 * Patches the game's workbench reducer in two ways. Rebuild calls go through RefreshBatch:
 * RunOrHold asks the batch whether this one runs now and holds the rest, counting the ones that
 * run in _rebuildsRunning. Dependent actions flush first, and closing drops a held rebuild.
 * CheckFromPool answers the craftable check only while a counted rebuild runs, from a MaterialPool
 * built by ReadStorages and cached in _storages until that rebuild ends. The first ChecksCompared
 * answers are also checked against SelectItemsForRecipe, and once _isPoolTrusted is false every
 * later check goes back to the game.
 */
using CraftingHub.Core;
using HarmonyLib;
using System;
using System.Collections.Generic;
using GameCore.HotUpdate.ReduxUI;

namespace CraftingHub.Adapters
{
    // The game rebuilds the workbench's whole recipe list after many actions. Rebuilds are batched: one that
    // isn't run at once is held, and a held one runs before any action that depends on the list, or is
    // dropped when the workbench closes.

    // While a rebuild runs, the craftable check is answered from one pool of the stacks in the workbench's
    // own and linked storages, read once per rebuild. The first answers are compared with the game's own
    // rule; on any disagreement that a fresh read doesn't explain, or any failure, the game's own check is
    // used from then on.
    internal static class RecipeRefresh
    {
        /// <summary>
        /// A mismatch that a reread explains still counts toward the 400, because MatchesGame
        /// increments _compared before comparing.
        /// </summary>
        private const int ChecksCompared = 400; // answers compared with the game's rule before the pool is used alone
        /// <summary>
        /// Fail keeps counting past this number; only the logging stops.
        /// </summary>
        private const int MaxLoggedFailures = 3;

        /// <summary>
        /// The arguments of a held RefreshRecipeList call, replayed unchanged when Flush runs it.
        /// </summary>
        private sealed record Rebuild(State_Web_ToolTable State, State_Data_Furniture Furniture, State_Data_Item Items);

        // The stacks of every owner the workbench draws from, in one pool, and those owners.
        private sealed record Storages(MaterialPool Pool, long[] Owners);

        // Cleared for good on the first unexplained disagreement or failure.
        private static bool _isPoolTrusted = true;

        private static readonly RefreshBatch<Rebuild> Batch = new();
        /// <summary>
        /// The list returned by Needed is this same buffer, so each call overwrites what the last
        /// one returned.
        /// </summary>
        private static readonly List<KeyValuePair<int, int>> NeededBuffer = new(); // reused by Needed on every check
        /// <summary>
        /// Does nothing until Apply sets the real log.
        /// </summary>
        private static Action<string> _log = static _ => { };
        /// <summary>
        /// Null at each counted rebuild's start and end. The first check inside a rebuild fills it.
        /// </summary>
        private static Storages _storages;
        private static bool _hasLoggedReread; // the storages changing while one rebuild reads them is handled, and logged once
        private static int _compared;
        private static int _failures;
        /// <summary>
        /// A count rather than a flag, so checks stay pooled until every counted rebuild that
        /// started has ended.
        /// </summary>
        private static int _rebuildsRunning;

        public static void Apply(Harmony harmony, Action<string> log)
        {
            _log = log;
            try
            {
                Patch(harmony, nameof(Reducer_Web_ToolTable.RA_Make), prefix: nameof(FlushFirst));
                Patch(harmony, nameof(Reducer_Web_ToolTable.RA_RecipeClick), prefix: nameof(FlushFirst));
                Patch(harmony, nameof(Reducer_Web_ToolTable.EvalCanCraftAgain), prefix: nameof(FlushFirst));
                Patch(harmony, nameof(Reducer_Web_ToolTable.RA_Close), prefix: nameof(DropHeld));
                Patch(harmony, nameof(Reducer_Web_ToolTable.RefreshRecipeList), prefix: nameof(RunOrHold), postfix: nameof(Rebuilt));
                log("workbench recipe list rebuilds are batched");
            }
            catch (Exception ex) { log($"could not hook the workbench recipe list rebuilds, the game rebuilds it as before: {ex.Message}"); }

            // The craftable check is hooked on its own, so a failure hooking the rebuilds doesn't
            // stop this attempt. Without counted rebuilds, though, it never answers from the pool.
            try { Patch(harmony, nameof(Reducer_Web_ToolTable.CheckMaterialSufficiencyAcrossLinked), prefix: nameof(CheckFromPool)); }
            catch (Exception ex) { log($"could not hook the craftable check, the game's own runs: {ex.Message}"); }
        }

        // Runs any held rebuild now.
        public static void Flush()
        {
            // The held rebuild is replayed with the arguments it was held with. An exception is
            // counted and logged through Fail instead of reaching the patched action.
            try { Batch.Flush(static rebuild => Reducer_Web_ToolTable.RefreshRecipeList(rebuild.State, rebuild.Furniture, rebuild.Items)); }
            catch (Exception ex) { Fail("running a held recipe list rebuild failed", ex); }
        }

        private static void Patch(Harmony harmony, string name, string prefix = null, string postfix = null)
            => harmony.Patch(
                original: AccessTools.Method(typeof(Reducer_Web_ToolTable), name),
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RecipeRefresh), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RecipeRefresh), postfix));

        /// <summary>
        /// Harmony passes the rebuild's first three arguments as __0 to __2, and __state tells
        /// Rebuilt whether this call was counted. Calls missing the table state or the item data
        /// run untouched and uncounted. After a failure the rebuild still runs but uncounted, so
        /// the pool is not used during it.
        /// </summary>
        private static bool RunOrHold(State_Web_ToolTable __0, State_Data_Furniture __1, State_Data_Item __2, out bool __state)
        {
            __state = false;
            try
            {
                if (__0 == null || __2 == null) return true;

                // False from the batch means the rebuild is held: returning false skips the game's
                // rebuild for now.
                if (!Batch.RunsNow(new Rebuild(__0, __1, __2))) return false;

                __state = true;
                _rebuildsRunning++;
                _storages = null; // each rebuild reads the storages afresh
            }
            catch (Exception ex) { Fail("holding a recipe list rebuild failed", ex); }
            return true;
        }

        /// <summary>
        /// Only a counted rebuild decrements, which keeps _rebuildsRunning in step with RunOrHold.
        /// The cache is dropped so nothing read during this rebuild is used after it.
        /// </summary>
        private static void Rebuilt(bool __state) { if (!__state) return; _rebuildsRunning--; _storages = null; }

        // Actions that depend on the recipe list see it rebuilt first.
        private static void FlushFirst() => Flush();

        // A closed workbench needs no held rebuild.
        private static void DropHeld() => Batch.Drop();
        /// <summary>
        /// Returning false makes __result the answer and skips the game's method; returning true
        /// lets the game's check run.
        /// </summary>
        private static bool CheckFromPool(State_Web_ToolTable __0, State_Data_Item __1, Il2CppSystem.Collections.Generic.Dictionary<int, int> __2, ref bool __result)
        {
            if (!_isPoolTrusted || _rebuildsRunning == 0) return true;
            // A missing workbench owner, owner cache or ingredient list leaves the check to the
            // game.
            if (__0?.WorkbenchOwnerId == null || __1?.OwnerCache == null || __2 == null) return true;

            try
            {
                // The first check of a rebuild reads the storages, and later checks in that
                // rebuild reuse the same pool.
                _storages ??= ReadStorages(__0, __1);

                bool covers = _storages.Pool.Covers(Needed(__2));

                // Until ChecksCompared answers have matched, the game's rule is asked too, and the game's own
                // check runs on any answer that doesn't match.
                if (_compared < ChecksCompared && !MatchesGame(_storages, __0, __1, __2, covers)) return true;

                __result = covers;
                return false;
            }
            catch (Exception ex)
            {
                _isPoolTrusted = false; // the game's own check from now on
                Fail("the fast craftable check failed, the game's own is used from now on", ex);
                return true;
            }
        }

        // The game's own rule: whether it can pick items for every ingredient from these owners' storages.
        private static bool GameRule(State_Data_Item items, Il2CppSystem.Collections.Generic.Dictionary<int, int> needed, long[] owners)
            => Reducer_Web_ToolTable.SelectItemsForRecipe(items, needed, owners) != null;

        /// <summary>
        /// Returns true only when the pool's answer may be used, and every call counts toward
        /// ChecksCompared. A mismatch always returns false, so the game's check answers that call.
        /// What differs is whether _storages is replaced or trust is withdrawn for good.
        /// </summary>
        private static bool MatchesGame(Storages storages, State_Web_ToolTable state, State_Data_Item items, Il2CppSystem.Collections.Generic.Dictionary<int, int> needed, bool covers)
        {
            bool gameCovers = GameRule(items, needed, storages.Owners);
            _compared++;

            if (gameCovers == covers)
            {
                if (_compared == ChecksCompared) _log($"the fast craftable check matched the game's on {ChecksCompared} recipes, it is used alone from now on");
                return true;
            }

            // The storages may have changed since they were read: a fresh read that agrees replaces the pool.
            if (IsFixedByRereading(state, items, needed)) return false;

            // Still a disagreement on a fresh read: the game's own check from now on.
            _isPoolTrusted = false;
            // Needed refills the shared buffer here, after covers has already been computed from
            // it.
            _log($"the fast craftable check said {covers} where the game's rule said {gameCovers} (needed {string.Join<KeyValuePair<int, int>>(", ", Needed(needed))}), the game's own is used from now on");
            return false;
        }

        private static bool IsFixedByRereading(State_Web_ToolTable state, State_Data_Item items, Il2CppSystem.Collections.Generic.Dictionary<int, int> needed)
        {
            // Reads every storage again, and passes only when the new pool and the game's rule
            // agree on this same recipe.
            Storages fresh = ReadStorages(state, items);
            if (fresh.Pool.Covers(Needed(needed)) != GameRule(items, needed, fresh.Owners)) return false;

            _storages = fresh;
            if (!_hasLoggedReread) { _hasLoggedReread = true; _log("the storages changed during a recipe list rebuild, the fast craftable check read them again"); }

            return true;
        }

        // The linked owners and the workbench's own, with the stacks of each owner read once.
        private static Storages ReadStorages(State_Web_ToolTable state, State_Data_Item items)
        {
            // Owners may repeat: linked ids come first, and the workbench's own id is added last
            // even when it is already linked.
            var owners = new List<long>();
            Il2CppSystem.Collections.Generic.List<long> linked = Reducer_Web_ToolTable.GetAllLinkedOwnerIds(state);
            for (int i = 0; linked != null && i < linked.Count; i++) owners.Add(linked[i]);
            owners.Add(state.WorkbenchOwnerId.Value);

            // Every distinct owner's item list is asked for once before the stacks are read.
            foreach (long id in new HashSet<long>(owners)) State_Extensions_Item.GetItemDataList(items, id);

            // Stacks are read once per distinct owner and cached here. Every entry of owners,
            // repeats included, adds its cached list to all.
            var stacks = new Dictionary<long, List<(int Id, int Count)>>();
            var all = new List<(int Id, int Count)>();
            foreach (long owner in owners)
            {
                if (!stacks.TryGetValue(owner, out List<(int Id, int Count)> own)) stacks[owner] = own = Stacks(items, owner);
                all.AddRange(own);
            }
            // Owners keeps its order and any repeats, and it is what GameRule is given.
            return new Storages(MaterialPool.From(all), owners.ToArray());
        }

        private static List<(int Id, int Count)> Stacks(State_Data_Item items, long owner)
        {
            // Null item entries are skipped, and a null list gives no stacks.
            var stacks = new List<(int, int)>();
            Il2CppSystem.Collections.Generic.List<Data_Item> data = State_Extensions_Item.GetItemDataList(items, owner);
            for (int i = 0; data != null && i < data.Count; i++)
            {
                Data_Item item = data[i];
                if (item != null) stacks.Add((item.ItemConfigId, item.ItemCount));
            }
            return stacks;
        }

        /// <summary>
        /// Copies the game's dictionary into NeededBuffer pair by pair, in the dictionary's
        /// enumeration order, and returns the buffer itself rather than a copy.
        /// </summary>
        private static List<KeyValuePair<int, int>> Needed(Il2CppSystem.Collections.Generic.Dictionary<int, int> needed)
        {
            NeededBuffer.Clear();
            Il2CppSystem.Collections.Generic.Dictionary<int, int>.Enumerator enumerator = needed.GetEnumerator();
            while (enumerator.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<int, int> pair = enumerator.Current;
                NeededBuffer.Add(new KeyValuePair<int, int>(pair.Key, pair.Value));
            }
            return NeededBuffer;
        }

        private static void Fail(string what, System.Exception ex)
        {
            _failures++;
            // The count goes on past the cap: for example, a fourth failure is counted but not
            // logged.
            if (_failures <= MaxLoggedFailures) _log($"{what} (logged {_failures} of {MaxLoggedFailures}): {ex}");
        }
    }
}
