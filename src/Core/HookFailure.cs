/*
 * Recognises hook-failure messages by their fixed leading text.
 */
namespace CraftingHub.Core;

/// A failed Harmony patch is worth surfacing: the mod then does the wrong
/// thing, silently, at the right moment. The failure carries no type, so
/// the prefix is the one place it is spelled out.
public static class HookFailure
{
	public const string Prefix = "could not hook";

	/// <summary>
	/// The match is ordinal, so case counts: a message starting "Could not hook" does not match.
	/// </summary>
	public static bool Is(string message) => message.StartsWith(Prefix, StringComparison.Ordinal);
}
