using CraftingHub.Core;

namespace CraftingHub.Tests.Rules;

/// <summary>The book the queue and keep rules share: plank and rope from raw logs and fibre, a crate
/// one layer up, a box two; the chest is locked.</summary>
internal static class Recipes
{
    public const int Log = 1, Plank = 2, Fibre = 3, Rope = 4, Crate = 5, Box = 6, Cart = 7;

    public static Recipe R(string key, string name, int product, int yield, params (int Id, int N)[] materials) =>
        new(key, name, product, yield, materials.ToDictionary(m => m.Id, m => m.N), false);

    public static readonly RecipeBook Book = new(new[]
    {
        R("plank", "Plank", Plank, 2, (Log, 1)),
        R("rope", "Rope", Rope, 1, (Fibre, 3)),
        R("crate", "Crate", Crate, 1, (Plank, 4), (Rope, 1)),
        R("box", "Box", Box, 1, (Crate, 1)),
        R("cart", "Cart", Cart, 1, (Plank, 2), (Rope, 1), (Crate, 1)),
        R("chest", "Chest", 8, 1, (Plank, 4)) with { IsLocked = true },
    });
}
