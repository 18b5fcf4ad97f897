/*
 * Turns a stamina reading into the panel's stamina view for a set of recipe keys, passing along
 * whether a queue exists and whether it stopped for stamina.
 */
namespace CraftingHub.Core;

/// <summary>The stamina pool as the hub panel shows it: how much is on hand,
/// whether it is spent, and what each stocked recipe costs.</summary>
public readonly record struct StaminaView(int Have, bool IsOut,
                                          IReadOnlyDictionary<string, int> Cost)
{
    /// <summary>The view for these recipes, null when there is no stamina
    /// reading worth showing.</summary>
    public static StaminaView? From(StaminaRead? read,
                                    IEnumerable<string> recipeKeys,
                                    bool hasQueue,
                                    bool hasStoppedForStamina = false)
    {
        var gist = StaminaGist.Of(read, hasQueue, hasStoppedForStamina);
        // A gist that cannot be formed yields null, which the hub then writes as a JSON null.
        if (gist is not { } known)
            return null;
        return known.For(recipeKeys);
    }
}
