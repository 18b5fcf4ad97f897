/*
 * Harmony postfixes on the game's recipe-list rebuild and on its hand-made result callback feed
 * two pieces of static state: the latest bench state object and a tally of finished crafts per
 * bench. Instances read that captured state on demand. Read turns the bench's recipe rows into
 * plain and dyed recipes, with held material counts and craftability. View, CraftSpeed and Stamina
 * report the bench's live flags. Apply must run before either hook can fire, and the recipe, shade
 * and item-name caches are dropped whenever the language or save slot changes.
 */
using CraftingHub.Core;
using GameCore;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using GameCore.HotUpdate.ReduxUI;
using HarmonyLib;
using R3;

namespace CraftingHub.Adapters;

/// <summary>
/// Reads the crafting bench's state. The state is captured each time
/// Reducer_Web_ToolTable.RefreshRecipeList runs.
/// </summary>
internal sealed class Workbench
{
	/// <summary>
	/// Keeps a recipe's renamed shades together with the plain name and lock flag they were built
	/// from, so Variants can tell when they are stale.
	/// </summary>
	private sealed record NamedVariants(
		string Name,
		bool IsLocked,
		IReadOnlyList<DyedVariant> Variants);

	/// <summary>
	/// Last state handed to RememberState, shared by every instance; it stays null until the
	/// bench's recipe list has been rebuilt at least once.
	/// </summary>
	private static GameCore.HotUpdate.ReduxUI.State_Web_ToolTable? _state;
	/// <summary>
	/// Bumped on every rebuild and reported through Refreshes and View.
	/// </summary>
	private static int _refreshes;
	/// <summary>
	/// Set only when the finished-craft hook was installed; while false, Results yields null rather
	/// than a zero tally.
	/// </summary>
	private static bool _countsResults;
	/// <summary>
	/// Turns true on the first CountResult call and is never reset.
	/// </summary>
	private static bool _resultsProven;
	/// <summary>
	/// Il2Cpp type handles are looked up on first use and then reused.
	/// </summary>
	private static Il2CppSystem.Type? _toolTableType;
	private static Il2CppSystem.Type? _itemStateType;

	private readonly Action<string> _log;
	/// <summary>
	/// These flags limit each failure or first-read message to one log line per instance.
	/// </summary>
	private bool _hasLoggedVariantFailure;
	private bool _hasLoggedYield;
	private readonly CacheScope _scope = new();
	private readonly Dictionary<string, Recipe> _recipes = [];
	/// <summary>
	/// Shades as read from the production table, before renaming, keyed by the plain recipe's key.
	/// </summary>
	private readonly Dictionary<string, IReadOnlyList<DyedVariant>> _variants = [];
	/// <summary>
	/// Shades renamed for the plain name and lock state that were last seen.
	/// </summary>
	private readonly Dictionary<string, NamedVariants> _namedVariants = [];
	private readonly Dictionary<int, string> _itemNames = [];

	/// <summary>
	/// Last stamina reading, returned between throttled fetches.
	/// </summary>
	private StaminaRead? _stamina;
	private readonly ReadThrottle _staminaReads = new(StaminaReadMs);
	private bool _hasLoggedStaminaFailure;
	private bool _hasLoggedStamina;
	private bool _hasLoggedUnproven;

	/// <summary>
	/// Integer values of HandMadeState that CountResult treats as a finished craft; every other
	/// state is ignored.
	/// </summary>
	private const int Succeeded = 2;
	private const int Failed = 3;
	// Finished crafts, counted per bench.
	private static readonly Dictionary<long, ResultCount> ResultsByBench = [];
	/// <summary>
	/// Shared empty contents for views where the bench is closed or unknown.
	/// </summary>
	private static readonly IReadOnlyDictionary<int, int> NoContents = new Dictionary<int, int>();
	// A fetch about twice a second is plenty for a stamina bar.
	private const long StaminaReadMs = 500;

	/// <param name="log">Receives progress and failure messages.</param>
	public Workbench(Action<string> log) => _log = log;

	/// <summary>How often the workbench's own recipe list has been rebuilt.</summary>
	public int Refreshes => _refreshes;

	/// <summary>
	/// Each postfix is installed on its own, so if one fails the other can still work; a failed
	/// hook is logged, not rethrown.
	/// </summary>
	public static void Apply(Harmony harmony, Action<string> log)
	{
		try
		{
			harmony.Patch(
				AccessTools.Method(typeof(Reducer_Web_ToolTable), nameof(Reducer_Web_ToolTable.RefreshRecipeList)),
				postfix: new HarmonyMethod(typeof(Workbench), nameof(RememberState)));
			log("watching the workbench recipe list");
		}
		catch (Exception exception)
		{
			log($"could not hook the workbench recipe list, chain marks and the queue will not work: {exception.Message}");
		}

		try
		{
			harmony.Patch(
				AccessTools.Method(typeof(LogicAdapter), nameof(LogicAdapter.OnHandMadeResult)),
				postfix: new HarmonyMethod(typeof(Workbench), nameof(CountResult)));
			// _hookLog is assigned only here, so ProveResults writes to a no-op logger unless this
			// hook took.
			_countsResults = true;
			_hookLog = log;
			log("watching for finished crafts");
		}
		catch (Exception exception)
		{
			log($"could not hook finished crafts, a step is credited from the batch count alone: {exception.Message}");
		}
	}

	/// <summary>Whether the bench is on screen right now.</summary>
	public bool IsOpen
		=> _state != null && GameSingleton.Existing<ReduxUISystem>()?.IsUIActive(_toolTableType
		   ??= Il2CppInterop.Runtime.Il2CppType.Of<GameCore.HotUpdate.ReduxUI.WebUI_ToolTable>()) == true;

	/// <summary>The bench and the player's items, or null before either is known.</summary>
	public BenchRead? Read()
	{
		RecipeRefresh.Flush();

		// A local copy keeps one state for the whole read even if RememberState replaces the
		// static field meanwhile.
		GameCore.HotUpdate.ReduxUI.State_Web_ToolTable? state = _state;
		GameCore.HotUpdate.ReduxUI.State_Data_Item? items = ItemState();
		// Null when no state has been captured, when the item store is missing, or when the bench
		// is not on screen.
		if (state?.RecipeList == null || items == null || !IsOpen) return null;

		// When _scope.Follow returns true for the current language and save key, every name cache
		// is cleared before any recipe is built.
		if (_scope.Follow(GameLanguage.IsChinese(), SaveSlot.CurrentKey())) ForgetNames();

		List<Recipe> plainRecipes = new(state.RecipeList.Count);
		HashSet<string> craftable = [];
		List<(Recipe Base, DyedVariant Variant)> dyed = [];
		Dictionary<string, (string? Name, bool Dyeable)> fixedParts = FixedParts(state);
		for (int index = 0; index < state.RecipeList.Count; index++)
		{
			Data_Web_ToolTable_Recipe recipe = state.RecipeList[index];
			string? key = recipe?.RecipeKey?.Value;
			if (recipe == null || string.IsNullOrEmpty(key)) continue;

			// ConfigRecipe caches misses as null too, so an unknown key is logged once and
			// afterwards skipped quietly.
			Recipe? configured = ConfigRecipe(key);
			if (configured is null) continue; // not in the production table
			// The bench's fixed table names a recipe first, then the bench row,
			// then the configured output item.
			string nameText = fixedParts.GetValueOrDefault(key).Name ?? NonEmpty(recipe.Name?.Value) ?? configured.Name;
			// The cached configured recipe stays as it is; this copy carries the bench's name and
			// lock flag.
			Recipe named = configured with
			{
				Name = nameText,
				IsLocked = recipe.CraftLocked?.Value ?? false,
			};
			plainRecipes.Add(named);
			if (recipe.CanCraft?.Value ?? false) craftable.Add(key);
			// Shades are offered when either the fixed table or the bench row marks
			// the recipe dyeable.
			if (fixedParts.GetValueOrDefault(key).Dyeable || recipe.Dyeable?.Value == true)
			{
				foreach (DyedVariant variant in Variants(key, named))
					dyed.Add((named, variant));
			}
		}

		// The book holds the plain recipes followed by every shade as a recipe of its own; its
		// MaterialIds decide which items Stock counts.
		RecipeBook all = new(plainRecipes.Concat(dyed.Select(pair => pair.Variant.Recipe)));
		LogYieldOnce(all);
		Dictionary<int, int> inStock = Stock(state, items, all.MaterialIds);

		List<DyeOption> dyeOptions = new(dyed.Count);
		foreach ((Recipe baseRecipe, DyedVariant shade) in dyed)
		{
			Recipe variant = shade.Recipe;
			// The dye needed is how often the dye id appears in the shade's materials: materials
			// [5,5,9] with dye 9 give {5:2, 9:1}, so 1 is needed.
			int needed = variant.Materials.GetValueOrDefault(variant.DyeId);
			int have = inStock.GetValueOrDefault(variant.DyeId);
			dyeOptions.Add(new DyeOption(
				baseRecipe.Key, variant.Key, variant.DyeId, shade.Hex, shade.Color, needed, have));
			// A shade is craftable when its plain recipe is and enough dye is held.
			if (craftable.Contains(baseRecipe.Key) && have >= needed) craftable.Add(variant.Key);
		}

		return new BenchRead(all, inStock, craftable, dyeOptions);
	}

	/// <summary>
	/// Every shade this recipe's OUTPUT can be dyed to, read from the production
	/// table. Each shade is its own recipe with its own result.
	/// </summary>
	private IReadOnlyList<DyedVariant> Variants(string baseKey, Recipe plain)
	{
		// Renamed shades are reused only while the plain name and lock flag match the ones they
		// were built with; a change rebuilds them from the unrenamed cache.
		if (_namedVariants.TryGetValue(baseKey, out NamedVariants? named)
			&& named.Name == plain.Name
			&& named.IsLocked == plain.IsLocked) return named.Variants;

		// An empty or failed read is cached too, so the table is read once per base key until
		// ForgetNames.
		if (!_variants.TryGetValue(baseKey, out IReadOnlyList<DyedVariant>? variants))
			variants = _variants[baseKey] = ReadVariants(baseKey);

		List<DyedVariant> renamed = variants.Select(variant => variant with
		{
			Recipe = variant.Recipe with
			{
				IsLocked = plain.IsLocked,
				Name = ColoredName(plain.Name, variant),
			},
		}).ToList();
		_namedVariants[baseKey] = new NamedVariants(plain.Name, plain.IsLocked, renamed);
		return renamed;
	}

	/// <summary>
	/// Clears every cache that holds names or recipes, so the next reads rebuild them from the
	/// config.
	/// </summary>
	private void ForgetNames()
	{
		_itemNames.Clear();
		_recipes.Clear();
		_variants.Clear();
		_namedVariants.Clear();
		_log("language or save changed; recipe and item names are read again");
	}

	private IReadOnlyList<DyedVariant> ReadVariants(string baseKey)
	{
		List<DyedVariant> variants = [];
		try
		{
			ConfigManager? config = GameSingleton.Existing<ConfigManager>();
			var map = config?.GetAllProductionListMap();
			if (config is null || map is null
				   || !map.TryGetValue(baseKey, out var plainRow)
				   || plainRow is null)
				return variants;

			// The dyed rows come back as a general Il2Cpp object and must be cast to the list
			// type; if the cast fails, list is null and no shades are produced.
			var list = config.GetDyedVariants(plainRow.ID)?.TryCast<Il2CppSystem.Collections.Generic.List<Config_ProductionList>>();
			for (int index = 0; list is not null && index < list.Count; index++)
			{
				var row = list[index];
				// A null row gets dye id 0, which the check below skips.
				int dyeId = row is null ? 0 : config.GetDyedRecipeDyeItemId(row.ID);
				var productIds = row?.ProductID;
				if (productIds is null || productIds.Count == 0)
					continue;
				var materialList = row!.MaterialList;
				if (materialList is null || materialList.Count == 0 || dyeId <= 0)
					continue;

				List<int> materialIds = new(materialList.Count);
				for (int i = 0; i < materialList.Count; i++)
					materialIds.Add(materialList[i]);
				// The yield is how many product ids equal the first one: products [7,7,8] give
				// output 7 with a yield of 2.
				int first = productIds[0];
				int firstRun = 0;
				for (int i = 0; i < productIds.Count; i++)
					firstRun += productIds[i] == first ? 1 : 0;

				Dictionary<int, int> materials = materialIds
					.GroupBy(id => id)
					.ToDictionary(group => group.Key, group => group.Count());

				// The key is derived from the material list by RecipeBook.KeyOf, while
				// BaseKey keeps the plain recipe's key.
				Recipe recipeRow = new(
					Key: RecipeBook.KeyOf(materialIds),
					Name: ItemName(first),
					ProductId: first,
					Yield: firstRun,
					Materials: materials,
					IsLocked: false,
					BaseKey: baseKey,
					DyeId: dyeId);

				// A blank palette entry falls back to a grey swatch, and a blank colour name falls
				// back to the dye item's own name.
				string hex = NonEmpty(DyePaletteRules.GetDyeHex(dyeId)) ?? "#888888";
				string name = NonEmpty(GameKey.GetDyeColorName(dyeId)) ?? ItemName(dyeId);
				variants.Add(new DyedVariant(recipeRow, hex, name));
			}
		}
		catch (Exception exception)
		{
			// Whatever shades were added before the exception are still returned.
			if (!_hasLoggedVariantFailure)
				_log($"could not read the colors of recipe {baseKey}, it is offered plain only: {exception.Message}");
			_hasLoggedVariantFailure = true;
		}
		return variants;
	}

	/// <summary>
	/// A dyed output with a name of its own keeps it (“Green Dye”); otherwise
	/// the plain name gets the colour appended.
	/// </summary>
	private static string ColoredName(string plainName, DyedVariant variant)
		=> variant.Recipe.Name.Length > 0
			&& variant.Recipe.Name != plainName
			&& !variant.Recipe.Name.StartsWith("Item ", StringComparison.Ordinal)
				? variant.Recipe.Name
				: plainName + " (" + variant.Color + ")";

	/// <summary>What one bench state says it holds, right now.</summary>
	public BenchView View()
	{
		RecipeRefresh.Flush();
		GameCore.HotUpdate.ReduxUI.State_Web_ToolTable? state = _state;
		// Nothing has been captured yet, so every flag is off and every count is zero.
		if (state == null)
			return new BenchView(false, false, false, 0, NoContents, 0, 0, false, 0, false, false, false, false, false, "",
				Stamina: null, Results: null, Refreshes: 0, ResultsProven: false);
		if (!IsOpen)
			return new BenchView(false, false, false, 0, NoContents,
				// The batch count survives closing the bench.
				state.BatchDone, 0, state.BatchActive, state.BatchSuccess,
				false, false, false, false, false, "",
				// The results are kept per bench and still count after a close.
				Stamina: null,
				Results: Results(state.CurrentFurnitureId),
				Refreshes: 0,
				ResultsProven: _resultsProven);

		// busy covers a single craft or a running batch, while inFlight looks at the hand-made
		// state Executing instead of the batch.
		bool busy = (state.IsCrafting?.Value == true) || state.BatchActive;
		bool inFlight = (state.IsCrafting?.Value == true) || state.HandMadeState == ToolTableHandMadeState.Executing;
		bool resultShown = state.ResultShow?.Value == true;
		int maxCraftCount = state.MaxCraftCount?.Value ?? 0;
		IReadOnlyDictionary<int, int> contents = Contents(state.WorkbenchOwnerId?.Value ?? 0);
		int batchDone = state.BatchDone;
		long currentBenchId = state.CurrentFurnitureId;
		bool batchActive = state.BatchActive;
		int batchSuccess = state.BatchSuccess;
		bool finished = state.HandMadeState is ToolTableHandMadeState.Succeeded or ToolTableHandMadeState.Failed;
		bool preview;
		// The preview counts only when it is shown and not flagged unknown; a missing
		// PreviewUnknown property is taken as known.
		if (state.PreviewShow?.Value == true)
		{
			ReactiveProperty<bool>? previewUnknown = state.PreviewUnknown;
			preview = previewUnknown is null || !previewUnknown.Value;
		}
		else preview = false;
		return new BenchView(
			true,
			busy,
			resultShown,
			maxCraftCount,
			contents,
			batchDone,
			currentBenchId,
			batchActive,
			batchSuccess,
			inFlight,
			finished,
			preview,
			state.MaxByStamina?.Value ?? false,
			state.CraftBtnLocked?.Value ?? false,
			state.CraftBtnLockText?.Value ?? "",
			Stamina: Stamina(),
			Results: Results(state.CurrentFurnitureId),
			Refreshes: _refreshes,
			ResultsProven: _resultsProven);
	}

	/// <summary>How fast the running craft progresses, as the game measures it.</summary>
	/// <remarks>Read while a craft is running; 0 once it is no longer.</remarks>
	public float CraftSpeed()
	{
		var state = _state;
		// A closed bench or an uncaptured state reads as speed 0.
		if (state is null || !IsOpen) return 0f;
		// While the outcome panel is shown the craft counts as idle.
		bool running = state.IsCrafting?.Value == true && state.ResultShow?.Value != true;
		return running ? state.CraftSpeed?.Value ?? 0f : 0f;
	}

	/// <summary>The player's stamina and what a craft costs, or null off screen.</summary>
	public StaminaRead? Stamina()
	{
		if (_state is null || !IsOpen) return null;
		// Between fetches the previous reading is returned, so a null reading stays null until the
		// throttle lets another fetch through.
		if (!_staminaReads.IsDue(Environment.TickCount64)) return _stamina;

		_stamina = ReadStamina();
		// The first reading is logged whether or not it is null, since LogFirstStamina sets the
		// flag itself.
		if (!_hasLoggedStamina) LogFirstStamina(_stamina);
		return _stamina;
	}

	private void LogFirstStamina(StaminaRead? read)
	{
		_hasLoggedStamina = true;
		string reading = read is { } r
			? $"have {r.Current:0.#}, a craft costs {r.PerCraft:0.#}"
			: "the game gave no answer";
		_log($"stamina read: {reading}");
	}

	/// <summary>
	/// The current stamina and the cost of one craft, as the tool table manager
	/// reports them.
	/// </summary>
	private StaminaRead? ReadStamina()
	{
		try
		{
			var manager = GameSingleton.Existing<BattleLogicWorld>()?._ToolTableManager;
			// When GetCraftStamina returns false, the result is null rather than zeros.
			return manager is not null && manager.GetCraftStamina(out float current, out float perCraft)
				? new StaminaRead(current, perCraft) : null;
		}
		catch (Exception exception)
		{
			if (!_hasLoggedStaminaFailure)
				_log($"could not read stamina, it is left off the page: {exception.Message}");
			_hasLoggedStaminaFailure = true;
			return null;
		}
	}

	/// <summary>Logs, once, that a step finished before any finished craft was counted.</summary>
	public void NoteStepDone()
	{
		// Logs only when the results hook is installed but has never fired.
		if (!_countsResults || _resultsProven || _hasLoggedUnproven) return;
		_hasLoggedUnproven = true;
		_log("a step finished before the finished-crafts counter first fired; until it does, steps are credited from the batch count or as sent");
	}

	/// <summary>
	/// With the hook installed, this is the bench's tally, or 0/0 before its first craft; without
	/// the hook it is null, so "unknown" differs from "none".
	/// </summary>
	private static ResultCount? Results(long benchId)
		=> _countsResults
			? ResultsByBench.TryGetValue(benchId, out ResultCount counted) ? counted : new ResultCount(0, 0)
			: null;

	/// <summary>The item's display name, cached per config id.</summary>
	public string ItemName(int configId)
	{
		if (_itemNames.TryGetValue(configId, out string? cached)) return cached;

		ConfigManager? config = GameSingleton.Existing<ConfigManager>();
		Config_Item? item = config?.Get_Config_Item(configId);
		string? localized = item == null || config == null || string.IsNullOrEmpty(item.ItemName)
			? null
			: config.GetLocalTxt(item.ItemName);
		string name;
		// The localized text is used only when it is non-empty and differs from the raw key;
		// otherwise the local name, then the raw key, then "Item <id>" are tried. ColoredName
		// depends on that "Item " prefix.
		if (string.IsNullOrEmpty(localized) || localized == item?.ItemName)
		{
			name = NonEmpty(item?.ItemName_Local)
			       ?? NonEmpty(item?.ItemName)
			       ?? $"Item {configId}";
		}
		else name = localized;
		// Fallback names are cached as well, so a missing name is not looked up again.
		return _itemNames[configId] = name;
	}

	/// <summary>
	/// Runs after the game rebuilds the bench's recipe list, so the captured
	/// state is the one the bench is about to show.
	/// </summary>
	private static void RememberState(GameCore.HotUpdate.ReduxUI.State_Web_ToolTable state)
	{
		// Static, because Harmony calls the postfix with no instance; every Workbench sees the
		// latest state.
		_state = state;
		_refreshes++;
	}

	/// <summary>Counts every finished craft against the bench it was made at.</summary>
	private static void CountResult(long __0, HandMadeState __1)
	{
		try
		{
			// Any result proves the hook fires, even a state that is not counted below.
			ProveResults();
			int result = (int)__1;
			if (result is not (Succeeded or Failed)) return;
			// Each bench has its own tally: a bench at (3 all, 2 successes) moves to (4,3) on
			// Succeeded and to (4,2) on Failed.
			ResultCount counted = ResultsByBench.TryGetValue(__0, out ResultCount held) ? held : new ResultCount(0, 0);
			ResultsByBench[__0] = new ResultCount(counted.All + 1, counted.Successes + (result == Succeeded ? 1 : 0));
		}
		catch
		{
			// A postfix must never throw into the game routine it observes.
		}
	}

	/// <summary>
	/// Stays a no-op unless Apply installs the result hook.
	/// </summary>
	private static Action<string> _hookLog = _ => { };

	/// <summary>First sighting, logged once, so the claim either holds in a trace or is disproved there.</summary>
	private static void ProveResults()
	{
		if (_resultsProven) return;
		_resultsProven = true;
		_hookLog("finished crafts are counted");
	}

	private static GameCore.HotUpdate.ReduxUI.State_Data_Item? ItemState()
		=> GameSingleton.Existing<ReduxUISystem>()?.GetData<GameCore.HotUpdate.ReduxUI.State_Data_Item>(
			_itemStateType ??= Il2CppInterop.Runtime.Il2CppType.Of<GameCore.HotUpdate.ReduxUI.State_Data_Item>());

	/// <summary>How many of each of these items the player currently has.</summary>
	/// <remarks>
	/// Counted over the bench's owner and its linked storages.
	/// </remarks>
	private static Dictionary<int, int> Stock(
		GameCore.HotUpdate.ReduxUI.State_Web_ToolTable state,
		GameCore.HotUpdate.ReduxUI.State_Data_Item items,
		IEnumerable<int> materialIds)
	{
		// The bench owner comes first; when the state has no owner id, owner 0 is queried.
		List<long> owners = [state.WorkbenchOwnerId?.Value ?? 0];
		Il2CppSystem.Collections.Generic.List<long>? linked =
			GameCore.HotUpdate.ReduxUI.Reducer_Web_ToolTable.GetAllLinkedOwnerIds(state);
		for (int index = 0; linked is not null && index < linked.Count; index++)
			owners.Add(linked[index]);

		// Counts are summed over all owners, so stock held in linked storage counts the same as
		// stock on the bench.
		return HeldCount.Tally(materialIds, owners, owner => StacksIn(items, owner));
	}

	private static IEnumerable<HeldStack> StacksIn(GameCore.HotUpdate.ReduxUI.State_Data_Item items, long owner)
	{
		// With no owner cache there is nothing to enumerate, so the owner contributes no stacks.
		if (items.OwnerCache == null) yield break;
		var held = GameCore.HotUpdate.ReduxUI.State_Extensions_Item.GetItemDataList(items, owner);
		for (int i = 0; held is not null && i < held.Count; i++)
		{
			var stack = held[i];
			if (stack != null)
				yield return new HeldStack(stack.OwnerId, stack.ItemConfigId, stack.ItemCount);
		}
	}

	/// <summary>Items sitting on the bench itself, keyed by config id.</summary>
	private static Dictionary<int, int> Contents(long benchOwner)
	{
		Dictionary<int, int> counts = new();
		Il2CppSystem.Collections.Generic.Dictionary<long, Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>>? owners = ItemState()?.OwnerCache;
		Il2CppSystem.Collections.Generic.Dictionary<long, GameCore.HotUpdate.ReduxUI.Data_Item>? bench;
		// Owner 0, a missing cache, or an owner with no entry all yield empty counts.
		if (benchOwner == 0 || owners == null || !owners.TryGetValue(benchOwner, out bench) || bench == null) return counts;

		foreach (GameCore.HotUpdate.ReduxUI.Data_Item item in bench.Values)
		{
			// Only stacks actually owned by the bench count, and stacks of the same config id are
			// summed.
			if (item == null || item.OwnerId != benchOwner) continue;
			counts[item.ItemConfigId] = counts.GetValueOrDefault(item.ItemConfigId) + item.ItemCount;
		}
		return counts;
	}

	private Recipe? ConfigRecipe(string key)
	{
		if (_recipes.TryGetValue(key, out Recipe? cached)) return cached;

		Il2CppSystem.Collections.Generic.Dictionary<string, Config_ProductionList>? config = GameSingleton.Existing<ConfigManager>()?.GetAllProductionListMap();
		Recipe? built = null;
		Config_ProductionList? row;
		if (config is not null && config.TryGetValue(key, out row))
		{
			var products = row?.ProductID;
			// A row with no products or no material list is logged and cached as null, the same as
			// a missing key.
			if (products is not { Count: > 0 } || row!.MaterialList is null)
			{
				_log("recipe " + key + " is not in the production table, it is left out of planning");
			}
			else
			{
				// The output is the first product id, and the run counts its repeats, as
				// ReadVariants does: [7,7] gives yield 2.
				int id = products[0];
				int run = 0;
				for (int index = 0; index < products.Count; index++) run += products[index] == id ? 1 : 0;
				Dictionary<int, int> materials = new();
				for (int index = 0; index < row.MaterialList.Count; index++)
					materials[row.MaterialList[index]] = materials.GetValueOrDefault(row.MaterialList[index]) + 1;
				built = new Recipe(key, ItemName(id), id, run, materials, IsLocked: false);
			}
		}
		else _log("recipe " + key + " is not in the production table, it is left out of planning");

		// Misses are stored as null, so the log line and the table lookup happen once per key
		// until ForgetNames.
		return _recipes[key] = built;
	}

	private void LogYieldOnce(RecipeBook book)
	{
		if (_hasLoggedYield) return;
		_hasLoggedYield = true;
		// At most eight multi-yield recipes are named, so the one-time log line stays short.
		List<string> multiple = book.All.Where(recipe => recipe.Yield > 1).Take(8)
			.Select(recipe => $"{recipe.Name} ×{recipe.Yield}").ToList();
		_log(multiple.Count == 0
			? "every recipe at this bench makes one item per craft"
			: "recipes read as making several per craft (check one in game): " + string.Join(", ", multiple));
	}

	/// <summary>
	/// Every row the bench's own fixed recipe table holds: output name and whether
	/// the recipe is dyeable.
	/// </summary>
	private static Dictionary<string, (string? Name, bool Dyeable)> FixedParts(
		GameCore.HotUpdate.ReduxUI.State_Web_ToolTable state)
	{
		Dictionary<string, (string? Name, bool Dyeable)> parts = new();
		try
		{
			var summaries = state.RecipeStaticList;
			for (int index = 0; summaries is not null && index < summaries.Count; index++)
			{
				var summary = summaries[index];
				string? key = summary?.RecipeKey?.Value;
				if (summary == null || string.IsNullOrEmpty(key)) continue;
				parts[key] = (NonEmpty(summary.Name?.Value), summary.Dyeable?.Value ?? false);
			}

			// The static cache only fills keys missing from the list, or keys whose list entry had
			// no name, so the list wins wherever both name a recipe.
			var fixedTable = state.RecipeStaticCache;
			if (fixedTable is null) return parts;
			foreach (var entry in fixedTable)
			{
				if (string.IsNullOrEmpty(entry.Key) || entry.Value is null) continue;
				if (!parts.TryGetValue(entry.Key, out var existing) || existing.Name is null)
					parts[entry.Key] = (NonEmpty(entry.Value.Name), entry.Value.Dyeable);
			}
		}
		catch (Exception)
		{
			// Optional data; whatever was read so far is returned.
		}
		return parts;
	}

	/// <summary>
	/// Whitespace-only text counts as missing, so a blank name falls through to the next source.
	/// </summary>
	private static string? NonEmpty(string? text)
		=> string.IsNullOrWhiteSpace(text) ? null : text;
}
