/*
 * Builds a small in-memory crafting setup: three recipes, four logs and six fibre held, and a keep
 * target of one crate. It then pushes that setup through mark finding, top-up planning, queue
 * splitting and forecasting, the runner's first tick and the panel's view gate. Each stage takes
 * the output of the stages before it. The result keeps a few counts and the first run step as a
 * one-line summary.
 */

namespace CraftingHub.Core;

/// What the warm-up saw, so the log is one line.
public readonly record struct WarmUpResult(
	int Marks,
	OrderState LastOrder,
	int TopUpOrders,
	bool HasView,
	RunnerCommand FirstRunStep);

/// The crafting chain in-process, before the game opens: marks, an order
/// through the queue and the runner, the panel's view, and a page parse.
/// Doing it once early surfaces a bad reference at hook time.
public static class CraftWarmUp
{
	/// <summary>
	/// The depth limit passed to every planning call in the run.
	/// </summary>
	private const int MaxDepth = 4;
	/// <summary>
	/// Item ids used only inside this setup. Each recipe names its output, and the ingredients it
	/// needs, by these ids.
	/// </summary>
	private const int Log = 1;
	private const int Plank = 2;
	private const int Fibre = 3;
	private const int Rope = 4;
	private const int Crate = 5;

	public static WarmUpResult Run()
	{
		var recipes = new RecipeBook(new[]
		{
			new Recipe("plank", "Plank", Plank, 2,
				new Dictionary<int, int> { [Log] = 1 }, false),
			new Recipe("rope", "Rope", Rope, 1,
				new Dictionary<int, int> { [Fibre] = 3 }, false),
			new Recipe("crate", "Crate", Crate, 1,
				new Dictionary<int, int> { [Plank] = 4, [Rope] = 1 }, false),
		});
		var have = new Dictionary<int, int> { [Log] = 4, [Fibre] = 6 };
		var targets = new KeepTargets(new[]
		{
			new KeepTarget(Crate, "crate", "Crate", 1),
		});
		var held = new Dictionary<int, int> { [Crate] = 0 };
		var queue = new CraftQueue();
		Func<int, string> itemName = id => $"Item {id}";

		// Marks and the top-up plan are computed while the queue is still empty, so neither one
		// sees the orders added below.
		var marks = ChainMarks.Find(recipes, have, new HashSet<string> { "plank", "rope" }, MaxDepth,
			isChinese: false);
		var plan = TopUpPlanner.Plan(targets.All, recipes, have, held, queue.Entries, MaxDepth, false);
		// The results of Describe and LogLine are not kept. They run only so their code is
		// exercised.
		TopUpPlanner.Describe(plan, false);
		TopUpPlanner.LogLine(plan, targets.All, held);

		// The split pieces of a one-crate order are appended first, then a crate top-up. Add gives
		// the top-up its own entry even next to a plain crate order, because IsTopUp differs.
		foreach (var pending in QueueForecast.Split(queue.Entries, recipes, have, targets.All,
			MaxDepth, new NewOrder("crate", "Crate", 1)))
		{
			queue.Add(pending.Key, pending.Name, pending.Crafts);
		}
		queue.Add("crate", "Crate", 1, isTopUp: true);
		var forecast = QueueForecast.Plan(queue.Entries, recipes, have, targets.All,
			MaxDepth, itemName, false);

		var next = QueuePlanner.Next(queue.Head, recipes, have, targets.All,
			MaxDepth, itemName, false);
		// The runner is started before its first Tick, and that Tick receives the head order's
		// plan through the callback.
		var runner = new QueueRunner(true, false, null);
		runner.Start();
		var firstStep = runner.Tick(new BenchView(
			IsOpen: true, IsBusy: false, HasResult: false, MaxCrafts: 9, Contents: have,
			BatchDone: 0), 0, () => next);

		var recipeKeys = new List<string>();
		foreach (var recipe in recipes.All) recipeKeys.Add(recipe.Key);

		// Run only to exercise the page command parser; the parsed result is dropped.
		PageCommand.Parse("slmod|craftinghub|add|crate|2");

		var gate = new ViewGate();
		string? shown = gate.Next(new ViewInputs(
			Marks: marks,
			Queue: queue,
			QueueVersion: queue.Version,
			IsRunning: true,
			IsPaused: false,
			ActiveOrderId: queue.Head?.Id ?? 0,
			Status: "",
			KeepOn: true,
			Targets: targets,
			TargetsVersion: targets.Version,
			KeepByKey: targets.ByRecipe(recipes),
			KeepHave: held,
			Outlook: forecast,
			Yields: new Dictionary<string, int> { ["plank"] = 2 },
			RecipeKeys: recipeKeys,
			Stamina: StaminaGist.Of(new StaminaRead(50, 5), true, false),
			TakesUnits: false,
			Dyes: Array.Empty<DyeOption>(),
			CraftSpeed: 0f));
		return new WarmUpResult(
			Marks: marks.Count,
			LastOrder: forecast.Orders.Count > 0 ? forecast.Orders[^1].State : OrderState.NoFrame,
			TopUpOrders: plan.Orders.Count,
			HasView: shown is not null,
			FirstRunStep: firstStep);
	}
}
