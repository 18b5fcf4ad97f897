/*
 * Gives the game's singleton only when one already exists, and otherwise returns null.
 */
using GameCore.HotUpdate;

namespace CraftingHub.Adapters;

/// <summary>
/// Instance, without the part that creates it: null while the game has not
/// made one yet.
/// </summary>
internal static class GameSingleton
{
    /// <summary>
    /// Instance is read only after IsInstanceCreated confirms one was made.
    /// </summary>
    public static T? Existing<T>() where T : BaseSingleton<T>, new() =>
        BaseSingleton<T>.IsInstanceCreated ? BaseSingleton<T>.Instance : null;
}
