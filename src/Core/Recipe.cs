/*
 * Recipes arrive as immutable records and are indexed once, at construction, into two maps: one by
 * key, and one from a product id to the unlocked recipe that yields it. Lookups by key or by
 * product return null on a miss. KeyOf sorts material ids before joining them, so {5,2,9} and
 * {9,5,2} both become "2,5,9".
 */
using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core;

/// <summary>
/// A recipe is a fixed shape: item → materials → count. No behaviour and no
/// parsing here.
/// </summary>
public sealed record Recipe(
        string Key,
        string Name,
        int ProductId,
        int Yield,
        IReadOnlyDictionary<int, int> Materials,
        bool IsLocked,
        string? BaseKey = null,
        int DyeId = 0);

/// <summary>
/// One colour variant of a coloured base — which dye, its colour, how many
/// dyes it needs and how many there are.
/// </summary>
public sealed record DyeOption(
        string BaseKey,
        string Key,
        int DyeId,
        string Hex,
        string Color,
        int Need,
        int Have);

/// <summary>
/// The recipes, keyed both by key and by the item they yield. Locked recipes
/// stay listed but are never the producer of an item.
/// </summary>
public sealed class RecipeBook
{
    private readonly Dictionary<string, Recipe> _byKey = new();
    /// <summary>
    /// Holds only unlocked recipes with a positive yield, so a locked or zero-yield recipe can
    /// still be found by key but never comes back from ProducerOf.
    /// </summary>
    private readonly Dictionary<int, Recipe> _producerOf = new();

    public RecipeBook(IEnumerable<Recipe> recipes)
    {
        foreach (var recipe in recipes)
        {
            // A repeated key skips the recipe entirely, so it cannot become a producer either.
            // When several unlocked recipes yield one product, the first one seen stays its
            // producer.
            if (!_byKey.TryAdd(recipe.Key, recipe)) continue;
            if (!recipe.IsLocked && recipe.Yield > 0)
                _producerOf.TryAdd(recipe.ProductId, recipe);
        }
    }

    public IEnumerable<Recipe> All => _byKey.Values;

    /// <summary>Every id a recipe can be built from.</summary>
    public IEnumerable<int> MaterialIds => _byKey.Values.SelectMany(recipe => recipe.Materials.Keys).Distinct();

    /// <summary>Looks a recipe up by key; null when there is no such recipe.</summary>
    public Recipe? Find(string key) => _byKey.TryGetValue(key, out var recipe) ? recipe : null;

    /// <summary>The recipe that yields an item, or null when none does.</summary>
    public Recipe? ProducerOf(int itemId) => _producerOf.TryGetValue(itemId, out var recipe) ? recipe : null;

    /// <summary>
    /// A material set's key — its ids ascending and joined, so the same set
    /// always reads back the same way wherever it is written.
    /// </summary>
    public static string KeyOf(IEnumerable<int> materials) => string.Join(",", materials.OrderBy(id => id));
}
