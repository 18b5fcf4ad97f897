/*
 * Builds, once per language, a small script that assigns the page's word table to a window global.
 * Script hands back whichever prebuilt string matches the flag.
 */
using System.Linq;

namespace CraftingHub.Core;

/// <summary>
/// The words for the panel page in the reader's language: one small script defining
/// <c>window.__craftinghubWords</c> (word keys to phrases in the reader's language).
/// Only static phrases: interpolated output stays out of it.
/// </summary>
public static class PageWords
{
	/// <summary>The words for this language: cached, since they never change.</summary>
	public static string Script(bool isChinese) => isChinese ? Chinese : English;

	/// <summary>One language's script, straight off the shared words.</summary>
	private static string Statement(bool isChinese)
	{
		// Each pair's key and its phrase for the chosen language each go through HubView.Str,
		// joined by a colon.
		var pairs = Texts.Page.Select(word => HubView.Str(word.Item1) + ":" + HubView.Str(word.Item2.Pick(isChinese)));
		// The pairs are comma-joined inside braces, so an empty word list yields an empty object.
		return "window.__craftinghubWords={" + string.Join(',', pairs) + "};";
	}

	/// <summary>Both, built once.</summary>
	private static readonly string English = Statement(false), Chinese = Statement(true);
}
