/*
 * Turns raw page messages into typed command records. Parse checks the prefix, peels off the
 * diagnostic probe, splits the rest on pipes and matches the field array against each command's
 * shape, checking operands with the Try helpers. Any wrong verb, field count or operand gives
 * Unknown holding the whole original message, so callers can switch on the record type without
 * catching exceptions. Keys are unescaped, counts and ids must be positive, and keep floors are
 * capped at 9999.
 */
namespace CraftingHub.Core;

using System;
using System.Globalization;

/// <summary>A command the page sends: a sentence after our prefix whose
/// intention and operands are separated by pipes, keys being URI-escaped text.</summary>
public abstract record PageCommand
{
    /// <summary>The prefix that tells our sentences from every other source.</summary>
    public const string Prefix = "slmod|craftinghub|";

    /// <summary>The verb that tags a delivery as the diagnostic probe.
    /// It is checked before any command is split into fields.</summary>
    private const string DiagnosticVerb = "diag|";

    /// <summary>
    /// A private constructor means only the nested records can derive, so the set of commands is
    /// closed.
    /// </summary>
    private PageCommand()
    {
    }

    /// <summary>Read every delivery: ours, or passed through as Unknown.</summary>
    public static PageCommand Parse(string message)
    {
        // Null and foreign messages become Unknown before any slicing, since IsOurs handles null.
        if (!IsOurs(message))
            return new Unknown(message);

        var body = message[Prefix.Length..];
        // Checked before splitting so the probe text may contain pipes of its own without
        // affecting any field count.
        if (body.StartsWith(DiagnosticVerb, StringComparison.Ordinal))
            return new Diagnostic(body[DiagnosticVerb.Length..]);
        // Split keeps empty fields, so "start|" gives ["start", ""], matches no arm and becomes
        // Unknown.
        var fields = body.Split('|');

        // Each arm needs an exact field count, and a failed guard falls through to the final
        // Unknown. For example "add|Iron%20Bar|3" gives Add("Iron Bar", 3), while "add|Iron|0"
        // fails TryCount. Keep allows floors from 0 to 9999.
        return fields switch
        {
            ["add", { } escaped, { } raw] when TryKey(escaped, out var key) && TryCount(raw, out var crafts)
                => new Add(key, crafts),
            ["chain", { } escaped, { } raw] when TryKey(escaped, out var key) && TryCount(raw, out var crafts)
                => new CraftNow(key, crafts),
            ["start"] => new Start(),
            ["stop"] => new Stop(),
            ["remove", { } raw] when TryId(raw, out var id)
                => new Remove(id),
            ["clear"] => new Clear(),
            ["move", { } raw, { } target] when TryId(raw, out var id) && TryInt(target, out var to)
                => new Move(id, to),
            ["amount", { } raw, { } crafts] when TryId(raw, out var id) && TryCount(crafts, out var count)
                => new Amount(id, count),
            ["keep", { } escaped, { } count] when TryKey(escaped, out var key) && TryInt(count, out var floor) && floor <= KeepTarget.MaxCount
                => new Keep(key, floor),
            ["unkeep", { } raw] when TryCount(raw, out var itemId)
                => new Unkeep(itemId),
            ["ready"] => new Ready(),
            ["noscript"] => new NoScript(),
            _ => new Unknown(message),
        };
    }

    /// <summary>Accept our prefix, and nothing else.</summary>
    public static bool IsOurs(string message) =>
        message is not null && message.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Keys arrive URI-escaped. A malformed escape decodes to nothing,
    /// which is refused like an empty key.</summary>
    private static bool TryKey(string text, out string key)
    {
        // If unescaping throws, key is set empty so the out value is assigned and the check below
        // refuses it.
        try { key = Uri.UnescapeDataString(text); }
        catch (UriFormatException) { key = ""; }
        return key.Length > 0;
    }

    /// <summary>
    /// Zero is refused, so counts start at 1.
    /// </summary>
    private static bool TryCount(string text, out int count) =>
        TryInt(text, out count) && count > 0;

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" fail.
    /// Values above int.MaxValue fail as well, which means the result is never negative.
    /// </summary>
    private static bool TryInt(string text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);

    /// <summary>A valid id is any positive number.
    /// Whether the entry still exists is not checked here.</summary>
    private static bool TryId(string text, out long id) =>
        long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out id) && id > 0;

    public sealed record Add(string Key, int Crafts)
        : PageCommand;

    public sealed record CraftNow(string Key, int Crafts)
        : PageCommand;

    public sealed record Start() : PageCommand;

    public sealed record Stop() : PageCommand;

    public sealed record Remove(long Id) : PageCommand;

    public sealed record Clear() : PageCommand;

    /// <summary>
    /// To is a non-negative position that is not checked against the queue length here.
    /// </summary>
    public sealed record Move(long Id, int To) : PageCommand;

    public sealed record Amount(long Id, int Crafts)
        : PageCommand;

    public sealed record Keep(string Key, int Count)
        : PageCommand;

    /// <summary>
    /// Unlike Keep, this identifies the item by a positive number rather than an escaped key.
    /// </summary>
    public sealed record Unkeep(int ItemId) : PageCommand;

    public sealed record Ready() : PageCommand;

    public sealed record NoScript() : PageCommand;

    /// <summary>The diagnostic probe, carrying the text after its verb.</summary>
    public sealed record Diagnostic(string Text) : PageCommand;

    /// <summary>Any delivery that is not ours or does not parse as a command.</summary>
    public sealed record Unknown(string Text) : PageCommand;
}
