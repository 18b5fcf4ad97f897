/*
 * Stand-in for the game's workbench reducer: the recipe list rebuild, the craftable check and the
 * item pick behind it, the linked storages, the recipe click that lays one craft's materials on
 * the bench, the craft, the can-craft-again check, the result's confirm and the close. The patched
 * methods keep one overload each, the parameter names the plugin's patches read, and NoInlining.
 */
using System.Runtime.CompilerServices;
using GameCore.HotUpdate.Battle.Logic;
using Il2CppSystem.Collections.Generic;

namespace GameCore.HotUpdate.ReduxUI
{
    public static class Reducer_Web_ToolTable
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RefreshRecipeList(State_Web_ToolTable state, State_Data_Furniture furniture, State_Data_Item items)
        {
            var config = ConfigManager.Instance;
            var list = new List<Data_Web_ToolTable_Recipe>();
            foreach (var key in state.BenchRecipes)
            {
                if (!config.Production.TryGetValue(key, out var row)) continue;
                var isLocked = Game.Locked.Contains(key);
                var recipe = new Data_Web_ToolTable_Recipe();
                recipe.RecipeKey.Value = key;
                recipe.Name.Value = Game.ItemName(row.ProductID[0]);
                recipe.CraftLocked.Value = isLocked;
                recipe.Dyeable.Value = config.Dyed.ContainsKey(row.ID);
                recipe.CanCraft.Value = !isLocked && CheckMaterialSufficiencyAcrossLinked(state, items, Game.Needed(row));
                list.Add(recipe);
            }
            state.RecipeList = list;
            Game.Changed();
        }

        /// <summary>Whether one craft's materials can be picked from the bench and its linked storages.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CheckMaterialSufficiencyAcrossLinked(State_Web_ToolTable state, State_Data_Item items, Dictionary<int, int> needed)
            => SelectItemsForRecipe(items, needed, Game.Sources(state)) != null;

        /// <summary>
        /// The stacks that make up each material: whole stacks, largest first, the last may hold
        /// more than is still needed; owners in the order given; null when any material falls short.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<Data_Item>? SelectItemsForRecipe(State_Data_Item items, Dictionary<int, int> needed, long[] owners)
        {
            var picked = new List<Data_Item>();
            var wanted = needed.GetEnumerator();
            while (wanted.MoveNext())
            {
                var remaining = wanted.Current.Value;
                var stacks = new System.Collections.Generic.List<Data_Item>();
                foreach (var owner in System.Linq.Enumerable.Distinct(owners))
                {
                    var list = State_Extensions_Item.GetItemDataList(items, owner);
                    for (var i = 0; list is not null && i < list.Count; i++)
                        if (list[i].ItemConfigId == wanted.Current.Key) stacks.Add(list[i]);
                }
                foreach (var stack in System.Linq.Enumerable.OrderByDescending(stacks, Units))
                {
                    if (remaining <= 0) break;
                    picked.Add(stack);
                    remaining -= Units(stack);
                }
                if (remaining > 0) return null;
            }
            return picked;
        }

        /// <summary>The storages the bench draws on: the player's own bag and the storages linked to it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<long> GetAllLinkedOwnerIds(State_Web_ToolTable state)
        {
            var owners = new List<long>();
            owners.Add(BattleLogicWorld.Instance._AgentManager.LeadingRoleId);
            foreach (var id in Game.BenchOf(state.CurrentFurnitureId)?.Linked ?? new System.Collections.Generic.List<long>())
                owners.Add(id);
            return owners;
        }

        /// <summary>Takes what lies on the bench back and lays out one craft of the recipe (or its dyed row).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RA_RecipeClick(State_Web_ToolTable state, State_Data_Item items, string recipeKey, int dyeId)
        {
            if (state.IsCrafting.Value || state.ResultShow.Value || Game.Row(recipeKey, dyeId) is not { } row) return;
            Game.EmptyBench(state);
            state.Selected = recipeKey;
            state.SelectedDye = dyeId;
            if (SelectItemsForRecipe(items, Game.Needed(row), Game.Sources(state)) is { } picked)
                Game.MoveToBench(state, picked);
            Game.Preview(state);
            state.PreviewShow.Value = true;
            RefreshRecipeList(state, Game.Furniture, items);
        }

        /// <summary>Starts a batch of up to the preview's count; Game makes one craft at a time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RA_Make(State_Web_ToolTable state, State_Data_Item items, int count)
        {
            if (!state.PreviewShow.Value || state.IsCrafting.Value || state.MaxCraftCount.Value < 1 || count < 1) return;
            state.BatchTotal = System.Math.Min(count, state.MaxCraftCount.Value);
            state.BatchDone = 0;
            state.BatchSuccess = 0;
            state.BatchActive = state.BatchTotal > 1;
            state.IsCrafting.Value = true;
            state.HandMadeState = ToolTableHandMadeState.Executing;
            state.PreviewShow.Value = false;
            state.CraftSpeed.Value = 1f / Game.SecondsPerCraft;
            state.NextCraftAt = Game.Now + Game.SecondsPerCraft;
            Game.Changed();
        }

        /// <summary>Whether the recipe just made could be made again from what is left.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool EvalCanCraftAgain(State_Web_ToolTable state, State_Data_Item items)
        {
            if (state.Selected is null) return false;
            Game.Preview(state);
            return state.MaxCraftCount.Value > 0;
        }

        /// <summary>The result's OK: what the batch made goes from the bench to the player's bag.</summary>
        public static void RA_ConfirmResult(State_Web_ToolTable state, State_Data_Item items)
        {
            if (!state.ResultShow.Value) return;
            Game.EmptyBench(state);
            state.ResultShow.Value = false;
            state.HandMadeState = ToolTableHandMadeState.None;
            EvalCanCraftAgain(state, items);
            RefreshRecipeList(state, Game.Furniture, items);
        }

        /// <summary>Leaving the bench ends a batch where it stands and hands back what lay on it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RA_Close(State_Web_ToolTable state)
        {
            state.IsCrafting.Value = false;
            state.BatchActive = false;
            state.ResultShow.Value = false;
            state.PreviewShow.Value = false;
            state.CraftSpeed.Value = 0f;
            state.HandMadeState = ToolTableHandMadeState.None;
            state.Selected = null;
            Game.EmptyBench(state);
            ReduxUISystem.Instance.SetActive(null);
            Game.Changed();
        }

        private static int Units(Data_Item stack) => stack.ItemCount > 0 ? stack.ItemCount : 1;
    }
}
