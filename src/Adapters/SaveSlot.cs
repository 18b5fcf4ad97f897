/*
 * Returns the loaded save's file name for use as a key, and turns a missing manager, a missing
 * save or any thrown error into null.
 */
namespace CraftingHub.Adapters;

/// <summary>
/// Reads which save file is loaded, to key the per-character view.
/// </summary>
internal static class SaveSlot
{
    /// <summary>
    /// The loaded save's file name, or null when no save is loaded.
    /// </summary>
    public static string? CurrentKey()
    {
        try
        {
            var save = GameSingleton.Existing<GameCore.HotUpdate.GameSaveManager>()?.gameSave?.FileName;
            // An empty file name counts the same as no save being loaded.
            return string.IsNullOrEmpty(save) ? null : save;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
