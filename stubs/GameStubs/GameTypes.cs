/*
 * Stand-in for the game's own types, with the members the plugin reads: the singletons, the
 * language setting, the save manager, the config tables (items, production rows, dyed rows, dye
 * colours, local text), the world (leading role, home furniture with bags, the item store,
 * stamina), the result hook, and the workbench's UI state and item view. Their rules live in
 * Reducer_Web_ToolTable and Game.
 */
using System.Runtime.CompilerServices;
using static System.Collections.Generic.CollectionExtensions;
using GameCore.HotUpdate.ReduxUI;
using Il2CppSystem.Collections.Generic;
using R3;
using Vuplex.WebView;

namespace GameCore.HotUpdate
{
    public class BaseSingleton<T> where T : BaseSingleton<T>, new()
    {
        private static T? _instance;

        public static bool IsInstanceCreated => _instance is not null;
        public static T Instance => _instance ??= new T();
    }

    public sealed class SettingManager : BaseSingleton<SettingManager>
    {
        public bool Chinese { get; set; }

        public bool IsChinese() => Chinese;
    }

    public sealed class GameSave
    {
        public GameSave(string fileName) => FileName = fileName;

        public string FileName { get; }
    }

    public sealed class GameSaveManager : BaseSingleton<GameSaveManager>
    {
        public GameSave? gameSave;
    }

    public sealed class Config_Item
    {
        public string ItemName = "";
        public string ItemName_Local = "";
    }

    public sealed class Config_ProductionList : Il2CppSystem.Object
    {
        public int ID;
        public List<int> ProductID = new();
        public List<int> MaterialList = new();
    }

    public sealed class ConfigManager : BaseSingleton<ConfigManager>
    {
        internal readonly Dictionary<string, Config_ProductionList> Production = new();
        internal readonly System.Collections.Generic.Dictionary<int, List<Config_ProductionList>> Dyed = new();
        internal readonly System.Collections.Generic.Dictionary<int, int> DyeOfRow = new();
        internal readonly System.Collections.Generic.Dictionary<int, string> DyeHex = new();
        internal readonly System.Collections.Generic.Dictionary<int, Config_Item> Items = new();
        internal readonly System.Collections.Generic.Dictionary<string, (string En, string Zh)> Local = new();

        public Dictionary<string, Config_ProductionList> GetAllProductionListMap() => Production;

        /// <summary>The dyed rows of a plain production row, as the general object the game hands out.</summary>
        public Il2CppSystem.Object? GetDyedVariants(int productionId) => Dyed.GetValueOrDefault(productionId);

        public int GetDyedRecipeDyeItemId(int productionId) => DyeOfRow.GetValueOrDefault(productionId);

        public Config_Item? Get_Config_Item(int id) => Items.GetValueOrDefault(id);

        public string GetLocalTxt(string key)
            => Local.TryGetValue(key, out var text) ? SettingManager.Instance.IsChinese() ? text.Zh : text.En : key;
    }

    public static class GameKey
    {
        public static string GetDyeColorName(int dyeId) => ConfigManager.Instance.GetLocalTxt("dye_color_" + dyeId);
    }

    public static class DyePaletteRules
    {
        public static string GetDyeHex(int dyeId) => ConfigManager.Instance.DyeHex.GetValueOrDefault(dyeId, "");
    }

    public static class WorkbenchDrawerConfig
    {
        public const long DrawerOwnerId = 900;
    }

    public static class NeighborRules
    {
        public const int BasketConfigId = 7001;

        public static int GetBasketFurnitureId() => BasketConfigId;
    }

    public enum HandMadeState { None, Executing, Succeeded, Failed }

    public static class LogicAdapter
    {
        /// <summary>The logic's word that one craft at a bench finished: the bench's batch counters move.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnHandMadeResult(long furnitureId, HandMadeState state)
        {
            var table = Game.Table;
            if (table.CurrentFurnitureId != furnitureId) return;
            table.BatchDone++;
            if (state == HandMadeState.Succeeded) table.BatchSuccess++;
        }
    }
}

namespace GameCore.HotUpdate.Battle.Logic
{
    public sealed class BattleLogicWorld : BaseSingleton<BattleLogicWorld>
    {
        public AgentManager _AgentManager = new();
        public ItemManager _ItemManager = new();
        public ToolTableManager _ToolTableManager = new();
    }

    public sealed class Furniture
    {
        public long InstanceId;
        public int AgentConfigId;
        public bool IsWorkbench;
    }

    public sealed class AgentManager
    {
        public const int HomeMapId = 1;

        public long LeadingRoleId;
        internal readonly System.Collections.Generic.List<Furniture> Home = new();

        public int GetHomeMapId() => HomeMapId;

        /// <summary>The furniture on a map that has a bag; the game has no hidden furniture here.</summary>
        public List<Furniture> GetFurnituresWithBag(int mapId, bool withWorkbenches, bool withStorages, bool withHidden)
        {
            var found = new List<Furniture>();
            foreach (var furniture in Home)
                if (mapId == HomeMapId && (furniture.IsWorkbench ? withWorkbenches : withStorages))
                    found.Add(furniture);
            return found;
        }
    }

    public sealed class ItemData
    {
        public long InstanceId;
        public long OwnerId;
        public int ItemConfigId;
        public int ItemCount;
    }

    /// <summary>Every item in the world, by owner and then by item instance.</summary>
    public sealed class ItemManager
    {
        internal static readonly System.Collections.Generic.HashSet<long> Excluded = new();
        private long _nextInstance = 1;

        public Dictionary<long, Dictionary<long, ItemData>> OwnerCache = new();

        public static bool IsExcludedFromCostPool(long ownerId) => Excluded.Contains(ownerId);

        internal void Add(long owner, int itemId, int units)
        {
            for (var i = 0; i < units; i++)
            {
                var item = new ItemData { InstanceId = _nextInstance++, OwnerId = owner, ItemConfigId = itemId, ItemCount = 1 };
                Bag(owner)[item.InstanceId] = item;
            }
        }

        internal void Move(long instanceId, long from, long to)
        {
            var item = Bag(from)[instanceId];
            Bag(from).Remove(instanceId);
            item.OwnerId = to;
            Bag(to)[instanceId] = item;
        }

        internal void Remove(long instanceId, long owner) => Bag(owner).Remove(instanceId);

        internal Dictionary<long, ItemData> Bag(long owner)
        {
            if (!OwnerCache.TryGetValue(owner, out var bag)) OwnerCache[owner] = bag = new Dictionary<long, ItemData>();
            return bag;
        }
    }

    public sealed class ToolTableManager
    {
        public float Stamina;
        public float MaxStamina;
        public float PerCraft;

        public bool GetCraftStamina(out float current, out float perCraft)
        {
            current = Stamina;
            perCraft = PerCraft;
            return true;
        }
    }
}

namespace GameCore.HotUpdate.ReduxUI
{
    public sealed class WebUI_ToolTable
    {
    }

    public sealed class WebUILayer
    {
        public WebUILayer(CanvasWebViewPrefab prefab) => canvasWebViewPrefab = prefab;

        public CanvasWebViewPrefab canvasWebViewPrefab;
    }

    public sealed class ReduxUISystem : BaseSingleton<ReduxUISystem>
    {
        private readonly System.Collections.Generic.Dictionary<System.Type, object> _data = new()
        {
            [typeof(State_Web_ToolTable)] = Game.Table,
            [typeof(State_Data_Item)] = Game.ItemView,
        };
        private Il2CppSystem.Type? _active;
        internal WebUILayer? Layer;

        public bool IsUIActive(Il2CppSystem.Type type) => type.Equals(_active);

        public T? GetData<T>(Il2CppSystem.Type type) where T : class => _data.GetValueOrDefault(type.Managed) as T;

        public WebUILayer? GetWebUILayer() => Layer;

        internal void SetActive(System.Type? ui) => _active = ui is null ? null : new Il2CppSystem.Type(ui);
    }

    public sealed class Data_Web_ToolTable_Recipe
    {
        public ReactiveProperty<string> RecipeKey = new("");
        public ReactiveProperty<string> Name = new("");
        public ReactiveProperty<bool> CraftLocked = new(false);
        public ReactiveProperty<bool> CanCraft = new(false);
        public ReactiveProperty<bool> Dyeable = new(false);
    }

    /// <summary>The bench's fixed recipe table as the list shows it.</summary>
    public sealed class Data_Web_ToolTable_RecipeStatic
    {
        public ReactiveProperty<string> RecipeKey = new("");
        public ReactiveProperty<string> Name = new("");
        public ReactiveProperty<bool> Dyeable = new(false);
    }

    public sealed class RecipeStaticInfo
    {
        public string Name = "";
        public bool Dyeable;
    }

    public enum ToolTableHandMadeState { None, Executing, Succeeded, Failed }

    public sealed class State_Web_ToolTable
    {
        public List<Data_Web_ToolTable_Recipe> RecipeList = new();
        public List<Data_Web_ToolTable_RecipeStatic> RecipeStaticList = new();
        public Dictionary<string, RecipeStaticInfo> RecipeStaticCache = new();
        public ReactiveProperty<long> WorkbenchOwnerId = new(0);
        public long CurrentFurnitureId;
        public int BatchDone;
        public bool BatchActive;
        public int BatchSuccess;
        public ReactiveProperty<bool> IsCrafting = new(false);
        public ToolTableHandMadeState HandMadeState;
        public ReactiveProperty<bool> ResultShow = new(false);
        public ReactiveProperty<int> MaxCraftCount = new(0);
        public ReactiveProperty<bool> PreviewShow = new(false);
        public ReactiveProperty<bool> PreviewUnknown = new(false);
        public ReactiveProperty<bool> MaxByStamina = new(false);
        public ReactiveProperty<bool> CraftBtnLocked = new(false);
        public ReactiveProperty<string> CraftBtnLockText = new("");
        public ReactiveProperty<float> CraftSpeed = new(0f);

        // The bench's own bookkeeping: its recipes, the pick on it and the batch being made.
        internal System.Collections.Generic.List<string> BenchRecipes = new();
        internal string? Selected;
        internal int SelectedDye;
        internal int BatchTotal;
        internal float NextCraftAt;
    }

    public sealed class Data_Item
    {
        internal long InstanceId;
        public long OwnerId;
        public int ItemConfigId;
        public int ItemCount;
    }

    /// <summary>The UI's copy of the item store, refreshed from the logic's after every change.</summary>
    public sealed class State_Data_Item
    {
        public Dictionary<long, Dictionary<long, Data_Item>>? OwnerCache = new();
    }

    public sealed class State_Data_Furniture
    {
    }

    public static class State_Extensions_Item
    {
        public static List<Data_Item>? GetItemDataList(State_Data_Item items, long ownerId)
        {
            if (items.OwnerCache is null || !items.OwnerCache.TryGetValue(ownerId, out var bag)) return null;
            var list = new List<Data_Item>();
            foreach (var item in bag.Values) list.Add(item);
            return list;
        }
    }
}
