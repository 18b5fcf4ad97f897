/*
 * Stand-in for the game itself: the world read from a plain-text file (see stubs/world.txt for
 * the format), the workbench's rules that sit outside the reducer (what a bench draws on, laying
 * out, the preview's count, one craft at a time over frames, stamina, language, saves), and its
 * workbench page: the state pushed to the page with window.game.render and the page's messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using Vuplex.WebView;
using Vuplex.WebView.Internal;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace GameCore
{
    public sealed class Bench
    {
        public long Id;
        public string Name = "";
        public List<long> Linked = new();
        public List<string> Recipes = new();
    }

    public static class Game
    {
        public const float SecondsPerCraft = 1f;

        public static readonly State_Web_ToolTable Table = new();
        public static readonly State_Data_Item ItemView = new();
        public static readonly State_Data_Furniture Furniture = new();
        public static readonly List<Bench> Benches = new();
        public static readonly List<string> Saves = new();
        internal static readonly HashSet<string> Locked = new();
        private static readonly Dictionary<long, string> OwnerNames = new();
        private static BaseWebView? _view;
        private static int _pushed = -1;

        public static float Now { get; private set; }
        public static int Version { get; private set; }

        private static ConfigManager Config => ConfigManager.Instance;
        private static ItemManager Store => BattleLogicWorld.Instance._ItemManager;
        private static ToolTableManager Tools => BattleLogicWorld.Instance._ToolTableManager;
        private static bool IsOpen => ReduxUISystem.Instance.IsUIActive(new Il2CppSystem.Type(typeof(WebUI_ToolTable)));

        internal static void Changed() => Version++;

        // ---- the world file ------------------------------------------------------------------

        public static void Load(string worldText)
        {
            var nextRow = 1;
            Local("name_player", "Backpack", "背包");
            Local("name_drawer", "Workbench drawer", "工作台抽屉");
            Local("text_locked", "learn this recipe first", "先学会这个配方");
            foreach (var raw in worldText.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                var f = line.Split('|').Select(field => field.Trim()).ToArray();
                switch (f[0])
                {
                    case "item":
                        var id = int.Parse(f[1], CultureInfo.InvariantCulture);
                        Config.Items[id] = new Config_Item { ItemName = "item_" + id, ItemName_Local = f[2] };
                        Local("item_" + id, f[2], f[3]);
                        break;
                    case "recipe":
                        Config.Production[f[1]] = Row(nextRow++, f[2], f[3]);
                        break;
                    case "dyed":
                        var dyeId = int.Parse(f[2], CultureInfo.InvariantCulture);
                        var dyed = Row(nextRow++, f[6], f[7]);
                        var plainId = Config.Production[f[1]].ID;
                        if (!Config.Dyed.TryGetValue(plainId, out var rows)) Config.Dyed[plainId] = rows = new Il2Cpp.List<Config_ProductionList>();
                        rows.Add(dyed);
                        Config.DyeOfRow[dyed.ID] = dyeId;
                        Config.DyeHex[dyeId] = f[3];
                        Local("dye_color_" + dyeId, f[4], f[5]);
                        break;
                    case "player":
                        BattleLogicWorld.Instance._AgentManager.LeadingRoleId = long.Parse(f[1], CultureInfo.InvariantCulture);
                        Fill(long.Parse(f[1], CultureInfo.InvariantCulture), "name_player", f[2]);
                        break;
                    case "drawer":
                        Fill(WorkbenchDrawerConfig.DrawerOwnerId, "name_drawer", f[1]);
                        break;
                    case "storage" or "basket" or "excluded":
                        var owner = long.Parse(f[1], CultureInfo.InvariantCulture);
                        Home(owner, false, f[0] == "basket" ? NeighborRules.BasketConfigId : 0);
                        if (f[0] == "excluded") ItemManager.Excluded.Add(owner);
                        Fill(owner, f[2], f[3]);
                        break;
                    case "bench":
                        var bench = new Bench { Id = long.Parse(f[1], CultureInfo.InvariantCulture), Name = f[2] };
                        bench.Linked.AddRange(Words(f[3]).Select(word => long.Parse(word, CultureInfo.InvariantCulture)));
                        bench.Recipes.AddRange(Words(f[4]));
                        Benches.Add(bench);
                        Home(bench.Id, true, 0);
                        OwnerNames[bench.Id] = bench.Name;
                        break;
                    case "locked":
                        Locked.Add(f[1]);
                        break;
                    case "stamina":
                        Tools.Stamina = float.Parse(f[1], CultureInfo.InvariantCulture);
                        Tools.MaxStamina = float.Parse(f[2], CultureInfo.InvariantCulture);
                        Tools.PerCraft = float.Parse(f[3], CultureInfo.InvariantCulture);
                        break;
                    case "save":
                        Saves.Add(f[1]);
                        GameSaveManager.Instance.gameSave ??= new GameSave(f[1]);
                        break;
                    default:
                        throw new FormatException("the world file has a line it does not know: " + raw);
                }
            }
            SyncItems();
        }

        private static Config_ProductionList Row(int id, string products, string materials)
        {
            var row = new Config_ProductionList { ID = id };
            foreach (var word in Words(products)) row.ProductID.Add(int.Parse(word, CultureInfo.InvariantCulture));
            foreach (var word in Words(materials)) row.MaterialList.Add(int.Parse(word, CultureInfo.InvariantCulture));
            return row;
        }

        private static void Home(long id, bool isWorkbench, int configId)
            => BattleLogicWorld.Instance._AgentManager.Home.Add(new Furniture { InstanceId = id, IsWorkbench = isWorkbench, AgentConfigId = configId });

        /// <summary>Contents are written "itemId*count", separated by spaces: each unit a stack of its own.</summary>
        private static void Fill(long owner, string name, string contents)
        {
            OwnerNames[owner] = name;
            Store.Bag(owner);
            foreach (var word in Words(contents))
            {
                var parts = word.Split('*');
                Store.Add(owner, int.Parse(parts[0], CultureInfo.InvariantCulture),
                    parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 1);
            }
        }

        private static void Local(string key, string english, string chinese) => Config.Local[key] = (english, chinese);

        private static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // ---- the bench's rules ---------------------------------------------------------------

        internal static Bench? BenchOf(long id) => Benches.FirstOrDefault(bench => bench.Id == id);

        internal static string ItemName(int id)
            => Config.Get_Config_Item(id) is { } item ? Config.GetLocalTxt(item.ItemName) : "Item " + id;

        internal static Config_ProductionList? Row(string key, int dyeId)
        {
            if (!Config.Production.TryGetValue(key, out var plain)) return null;
            if (dyeId == 0) return plain;
            var rows = Config.Dyed.GetValueOrDefault(plain.ID);
            for (var i = 0; rows is not null && i < rows.Count; i++)
                if (Config.DyeOfRow[rows[i].ID] == dyeId) return rows[i];
            return null;
        }

        internal static Il2Cpp.Dictionary<int, int> Needed(Config_ProductionList row)
        {
            var needed = new Il2Cpp.Dictionary<int, int>();
            for (var i = 0; i < row.MaterialList.Count; i++)
                needed[row.MaterialList[i]] = (needed.TryGetValue(row.MaterialList[i], out var count) ? count : 0) + 1;
            return needed;
        }

        /// <summary>Where a bench's crafts take materials from: the bench itself, then its storages.</summary>
        internal static long[] Sources(State_Web_ToolTable state)
        {
            var owners = new List<long> { state.WorkbenchOwnerId.Value };
            var linked = Reducer_Web_ToolTable.GetAllLinkedOwnerIds(state);
            for (var i = 0; i < linked.Count; i++) owners.Add(linked[i]);
            return owners.ToArray();
        }

        internal static void EmptyBench(State_Web_ToolTable state)
        {
            var bench = state.WorkbenchOwnerId.Value;
            foreach (var item in Store.Bag(bench).Values.ToList())
                Store.Move(item.InstanceId, bench, BattleLogicWorld.Instance._AgentManager.LeadingRoleId);
            SyncItems();
        }

        internal static void MoveToBench(State_Web_ToolTable state, Il2Cpp.List<Data_Item> picked)
        {
            for (var i = 0; i < picked.Count; i++)
                Store.Move(picked[i].InstanceId, picked[i].OwnerId, state.WorkbenchOwnerId.Value);
            SyncItems();
        }

        /// <summary>The preview's craft count: what the materials within reach and the stamina allow.</summary>
        internal static void Preview(State_Web_ToolTable state)
        {
            var row = state.Selected is null ? null : Row(state.Selected, state.SelectedDye);
            var isLocked = state.Selected is not null && Locked.Contains(state.Selected);
            var units = new Dictionary<int, int>();
            foreach (var owner in Sources(state).Distinct())
                foreach (var item in Store.Bag(owner).Values)
                    units[item.ItemConfigId] = units.GetValueOrDefault(item.ItemConfigId) + Math.Max(1, item.ItemCount);
            var byMaterials = int.MaxValue;
            var needed = row is null ? null : Needed(row).GetEnumerator();
            while (needed is not null && needed.MoveNext())
                byMaterials = Math.Min(byMaterials, units.GetValueOrDefault(needed.Current.Key) / needed.Current.Value);
            if (row is null) byMaterials = 0;
            var byStamina = Tools.PerCraft > 0 ? (int)Math.Floor(Tools.Stamina / Tools.PerCraft) : int.MaxValue;
            state.MaxCraftCount.Value = isLocked ? 0 : Math.Min(byMaterials, byStamina);
            state.MaxByStamina.Value = !isLocked && byStamina < byMaterials;
            state.CraftBtnLocked.Value = isLocked;
            state.CraftBtnLockText.Value = isLocked ? Config.GetLocalTxt("text_locked") : "";
            Changed();
        }

        public static void Update(float now)
        {
            Now = now;
            if (Table.IsCrafting.Value && now >= Table.NextCraftAt) CraftOne(Table);
        }

        /// <summary>One craft of the batch: materials and stamina taken, the product laid on the bench.</summary>
        private static void CraftOne(State_Web_ToolTable state)
        {
            var row = Row(state.Selected!, state.SelectedDye);
            var picked = row is null || Tools.Stamina < Tools.PerCraft
                ? null
                : Reducer_Web_ToolTable.SelectItemsForRecipe(ItemView, Needed(row), Sources(state));
            if (picked is null)
            {
                EndBatch(state);
                return;
            }
            for (var i = 0; i < picked.Count; i++) Store.Remove(picked[i].InstanceId, picked[i].OwnerId);
            Tools.Stamina -= Tools.PerCraft;
            for (var i = 0; i < row!.ProductID.Count; i++) Store.Add(state.WorkbenchOwnerId.Value, row.ProductID[i], 1);
            SyncItems();
            LogicAdapter.OnHandMadeResult(state.CurrentFurnitureId, HandMadeState.Succeeded);
            if (state.BatchDone >= state.BatchTotal) EndBatch(state);
            else state.NextCraftAt = Now + SecondsPerCraft;
            Reducer_Web_ToolTable.RefreshRecipeList(state, Furniture, ItemView);
        }

        private static void EndBatch(State_Web_ToolTable state)
        {
            state.IsCrafting.Value = false;
            state.BatchActive = false;
            state.CraftSpeed.Value = 0f;
            state.HandMadeState = ToolTableHandMadeState.Succeeded;
            state.ResultShow.Value = true;
            Changed();
        }

        private static void SyncItems()
        {
            var view = new Il2Cpp.Dictionary<long, Il2Cpp.Dictionary<long, Data_Item>>();
            var owners = Store.OwnerCache.GetEnumerator();
            while (owners.MoveNext())
            {
                var bag = new Il2Cpp.Dictionary<long, Data_Item>();
                foreach (var item in owners.Current.Value.Values)
                    bag[item.InstanceId] = new Data_Item { InstanceId = item.InstanceId, OwnerId = item.OwnerId, ItemConfigId = item.ItemConfigId, ItemCount = item.ItemCount };
                view[owners.Current.Key] = bag;
            }
            ItemView.OwnerCache = view;
            Changed();
        }

        private static void FillStaticList()
        {
            Table.RecipeStaticList = new Il2Cpp.List<Data_Web_ToolTable_RecipeStatic>();
            foreach (var key in Table.BenchRecipes)
            {
                if (Row(key, 0) is not { } row) continue;
                var fixedRow = new Data_Web_ToolTable_RecipeStatic();
                fixedRow.RecipeKey.Value = key;
                fixedRow.Name.Value = ItemName(row.ProductID[0]);
                fixedRow.Dyeable.Value = Config.Dyed.ContainsKey(row.ID);
                Table.RecipeStaticList.Add(fixedRow);
            }
        }

        // ---- what the player does ------------------------------------------------------------

        /// <summary>A bench opens only while none is: the player walks away from one first.</summary>
        public static void Open(long benchId)
        {
            if (IsOpen || BenchOf(benchId) is not { } bench) return;
            Table.CurrentFurnitureId = bench.Id;
            Table.WorkbenchOwnerId.Value = bench.Id;
            Table.BenchRecipes = bench.Recipes;
            Table.BatchDone = 0;
            Table.BatchSuccess = 0;
            Table.MaxCraftCount.Value = 0;
            Table.CraftBtnLocked.Value = false;
            FillStaticList();
            ReduxUISystem.Instance.SetActive(typeof(WebUI_ToolTable));
            Reducer_Web_ToolTable.RefreshRecipeList(Table, Furniture, ItemView);
        }

        public static void SetChinese(bool isChinese)
        {
            SettingManager.Instance.Chinese = isChinese;
            if (IsOpen)
            {
                FillStaticList();
                Reducer_Web_ToolTable.RefreshRecipeList(Table, Furniture, ItemView);
            }
            Changed();
        }

        /// <summary>Loading a save leaves any bench first.</summary>
        public static void LoadSave(string fileName)
        {
            if (IsOpen) Reducer_Web_ToolTable.RA_Close(Table);
            GameSaveManager.Instance.gameSave = new GameSave(fileName);
            Changed();
        }

        public static void Rest()
        {
            Tools.Stamina = Tools.MaxStamina;
            if (Table.PreviewShow.Value) Preview(Table);
            Changed();
        }

        // ---- the workbench page --------------------------------------------------------------

        public static void Attach(PageServer server)
        {
            _view = new BaseWebView(server);
            _view.MessageEmitted += Handle;
            ReduxUISystem.Instance.Layer = new WebUILayer(new CanvasWebViewPrefab(_view));
        }

        public static void DeliverMessages() => _view?.DeliverMessages();

        private static void Handle(string message)
        {
            var f = message.Split('|');
            if (f[0] != "game") return;
            switch (f[1..])
            {
                case ["hello"]: _pushed = -1; break;
                case ["open", var id] when long.TryParse(id, out var benchId): Open(benchId); break;
                case ["close"] when IsOpen: Reducer_Web_ToolTable.RA_Close(Table); break;
                case ["recipe", var key] when IsOpen: Reducer_Web_ToolTable.RA_RecipeClick(Table, ItemView, Uri.UnescapeDataString(key), 0); break;
                case ["dye", var key, var dye] when IsOpen && int.TryParse(dye, out var dyeId):
                    Reducer_Web_ToolTable.RA_RecipeClick(Table, ItemView, Uri.UnescapeDataString(key), dyeId);
                    break;
                case ["make", var count] when IsOpen && int.TryParse(count, out var crafts): Reducer_Web_ToolTable.RA_Make(Table, ItemView, crafts); break;
                case ["confirm"] when IsOpen: Reducer_Web_ToolTable.RA_ConfirmResult(Table, ItemView); break;
                case ["save", var name]: LoadSave(Uri.UnescapeDataString(name)); break;
                case ["lang", var lang]: SetChinese(lang == "zh"); break;
                case ["rest"]: Rest(); break;
            }
        }

        /// <summary>Draws the page again when anything it shows has changed since the last push.</summary>
        public static void PushPage()
        {
            if (_view is null || _pushed == Version) return;
            _pushed = Version;
            _view.ExecuteJavaScript("window.game&&window.game.render(" + JsonSerializer.Serialize(PageState()) + ")", null);
        }

        private static object PageState() => new
        {
            lang = SettingManager.Instance.IsChinese() ? "zh" : "en",
            save = GameSaveManager.Instance.gameSave?.FileName,
            saves = Saves,
            benches = Benches.Select(bench => new { id = bench.Id, name = bench.Name }),
            stamina = new { have = Tools.Stamina, max = Tools.MaxStamina, cost = Tools.PerCraft },
            home = OwnerNames.Where(owner => BenchOf(owner.Key) is null)
                .Select(owner => new { id = owner.Key, name = Config.GetLocalTxt(owner.Value), items = Items(owner.Key) }),
            bench = IsOpen ? BenchState() : null,
        };

        private static object BenchState()
        {
            var state = Table;
            var recipes = new List<object>();
            for (var i = 0; i < state.RecipeList.Count; i++)
            {
                var recipe = state.RecipeList[i];
                var row = Row(recipe.RecipeKey.Value, 0)!;
                var dyes = Config.Dyed.GetValueOrDefault(row.ID);
                recipes.Add(new
                {
                    key = recipe.RecipeKey.Value,
                    name = recipe.Name.Value,
                    canCraft = recipe.CanCraft.Value,
                    locked = recipe.CraftLocked.Value,
                    materials = Needed(row).Pairs().Select(pair => new { item = pair.Key, name = ItemName(pair.Key), count = pair.Value }),
                    dyes = Enumerable.Range(0, dyes?.Count ?? 0).Select(index => Config.DyeOfRow[dyes![index].ID])
                        .Select(dye => new { dye, hex = Config.DyeHex[dye], color = GameKey.GetDyeColorName(dye) }),
                });
            }
            return new
            {
                id = state.CurrentFurnitureId,
                name = BenchOf(state.CurrentFurnitureId)?.Name,
                recipes,
                selected = state.Selected,
                selectedDye = state.SelectedDye,
                contents = state.ResultShow.Value ? Array.Empty<object>() : Items(state.WorkbenchOwnerId.Value),
                preview = state.PreviewShow.Value,
                maxCount = state.MaxCraftCount.Value,
                busy = state.IsCrafting.Value,
                progress = new { done = state.BatchDone, total = state.BatchTotal },
                result = state.ResultShow.Value ? Items(state.WorkbenchOwnerId.Value) : null,
                locked = state.CraftBtnLocked.Value,
                lockText = state.CraftBtnLockText.Value,
            };
        }

        private static object[] Items(long owner)
            => Store.Bag(owner).Values.GroupBy(item => item.ItemConfigId).OrderBy(group => group.Key)
                .Select(group => (object)new { item = group.Key, name = ItemName(group.Key), count = group.Sum(item => Math.Max(1, item.ItemCount)) })
                .ToArray();

        private static IEnumerable<KeyValuePair<int, int>> Pairs(this Il2Cpp.Dictionary<int, int> dictionary)
        {
            var pairs = dictionary.GetEnumerator();
            while (pairs.MoveNext()) yield return new KeyValuePair<int, int>(pairs.Current.Key, pairs.Current.Value);
        }
    }
}
