/*
 * Reports whether the game is set to Chinese, and defaults to false when there is no setting
 * manager or reading it throws.
 */
using System;

using GameCore.HotUpdate;

namespace CraftingHub.Adapters;

/// <summary>
/// the game's language, read from its own setting.
///
/// Only an existing setting manager is asked; when there is none, or the read
/// throws, the answer is not Chinese.
/// </summary>
internal static class GameLanguage
{
    public static bool IsChinese()
    {
        try
        {
            // The comparison with true turns the null from a missing manager into false.
            return GameSingleton.Existing<SettingManager>()?.IsChinese() == true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
