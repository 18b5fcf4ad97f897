/*
 * Holds a chat line's English and Chinese format strings; Say picks one and fills its placeholders
 * using invariant culture.
 */
namespace CraftingHub.Core;

/// <summary>
/// One line of chat in both languages.
/// </summary>
public readonly record struct Phrase(string En, string Zh)
{
    public string Pick(bool isChinese) => isChinese ? Zh : En;

    public string Say(bool isChinese, params object[] args) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, Pick(isChinese), args);
}
