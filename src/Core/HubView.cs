/*
 * Serializes the hub panel's whole state into one JSON object string: marks, queue entries joined
 * to their outlook states, run flags, status and heads-up text, material totals, yields, keep
 * targets, stamina and dye swatches. Build writes the sections in a fixed order into one
 * thread-static StringBuilder, which every private writer receives and extends, and most return it
 * so calls chain. Map keys are always sorted ordinally, so the same state always gives the same
 * string, and every text value goes through Str, the single escaper.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CraftingHub.Core;

/// <summary>Builds the hub view-model JSON posted to the page as the `update`
/// message. Hand-built, because the payload is numbers, booleans and short
/// strings -- a serializer would be a dependency spent on a few keys. Every
/// string still crosses the escaper.</summary>
public static class HubView
{
    public static string Build(
        IReadOnlyDictionary<string, string> marks,
        IReadOnlyList<QueueEntry> queue,
        bool isRunning,
        string status,
        KeepView keep,
        bool isPaused = false,
        QueueOutlook? outlook = null,
        IReadOnlyDictionary<string, int>? yields = null,
        long activeOrderId = 0,
        StaminaView? stamina = null,
        bool takesUnitsOffStacks = false,
        IReadOnlyList<DyeOption>? dyes = null,
        float craftSpeed = 0f)
    {
        // A missing outlook becomes QueueOutlook.Empty, so the reads of Orders, HeadsUp and Totals
        // below need no null checks.
        var view = outlook ?? QueueOutlook.Empty;
        // The thread's buffer is created once with Capacity characters of room and cleared on every
        // call; ToString returns a separate copy, so the next Build on this thread can reuse the
        // buffer.
        var json = _json ?? (_json = new(Capacity));
        var first = true;
        json.Clear().Append("{\"marks\":{");
        foreach (var key in SortedKeys(marks))
        {
            Comma(json, ref first);
            Str(json, key).Append(':');
            Str(json, marks[key]);
        }
        json.Append("},\"queue\":[");
        first = true;
        foreach (var entry in queue)
        {
            Comma(json, ref first);
            Entry(json, entry, view.Orders);
        }
        // paused is only true while running, so a pause flag never reaches the page outside a run.
        json.Append("],\"running\":").Append(Bool(isRunning))
            .Append(",\"paused\":").Append(Bool(isRunning && isPaused))
            .Append(",\"activeId\":");
        // Outside a run the active id and the speed are written as 0, whatever the caller passed.
        Num(json, isRunning ? activeOrderId : 0);
        json.Append(",\"craftSpeed\":");
        Speed(json, isRunning ? craftSpeed : 0);
        json.Append(",\"status\":");
        Str(json, status).Append(",\"headsUp\":");
        Str(json, view.HeadsUp).Append(",\"totals\":[");
        first = true;
        foreach (var total in view.Totals)
        {
            Comma(json, ref first);
            Num(json.Append("{\"item\":"), total.ItemId).Append(",\"name\":");
            Str(json, total.Name).Append(",\"need\":");
            Num(json, total.Need).Append(",\"have\":");
            Num(json, total.Have).Append(",\"short\":");
            Num(json, total.Short).Append('}');
        }
        json.Append("],\"yields\":{");
        // Minimum 2 drops single-item yields: a yield of 1 is left out, a yield of 3 is written.
        Counts(json, yields ?? NoYields, minimum: 2);
        json.Append("},\"keep\":");
        Keep(json, keep);
        json.Append(",\"stamina\":");
        Stamina(json, stamina);
        json.Append(",\"takesUnits\":").Append(Bool(takesUnitsOffStacks))
            .Append(",\"dyes\":");
        Dyes(json, dyes ?? NoDyes);
        return json.Append('}').ToString();
    }

    /// <summary>
    /// Shared empty fallbacks let a null yields or dyes argument write an empty object or list
    /// without a new allocation per call.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> NoYields =
        new Dictionary<string, int>();

    private static readonly IReadOnlyList<DyeOption> NoDyes =
        new List<DyeOption>();

    private static void Entry(StringBuilder json, QueueEntry entry,
                              IReadOnlyList<OrderOutlook> orders)
    {
        // Finds the entry's outlook by a linear scan on Id; with no match, state and note stay
        // empty strings, and the first match wins if ids repeat.
        var state = "";
        var note = "";
        for (var slot = 0; slot < orders.Count; slot++)
            if (orders[slot].Id == entry.Id)
            {
                state = State(orders[slot].State);
                note = orders[slot].Note;
                break;
            }
        Num(json.Append("{\"id\":"), entry.Id).Append(",\"key\":");
        Str(json, entry.Key).Append(",\"name\":");
        Str(json, entry.Name).Append(",\"crafts\":");
        Num(json, entry.Crafts).Append(",\"topUp\":").Append(Bool(entry.IsTopUp))
            .Append(",\"state\":");
        Str(json, state).Append(",\"note\":");
        Str(json, note).Append('}');
    }

    /// <summary>
    /// Any OrderState not listed here maps to an empty string, the same value an entry with no
    /// outlook gets.
    /// </summary>
    private static string State(OrderState state) => state switch
    {
        OrderState.Ready => "ready",
        OrderState.MakesFirst => "via",
        OrderState.Short => "short",
        OrderState.Locked => "locked",
        OrderState.NotListed => "unlisted",
        _ => "",
    };

    /// <summary>The keep panel's targets: what the keeps need, what the forge
    /// already has. `have` is null when the forge count is not known for the
    /// item, so the panel shows the need without a guess at the gap.</summary>
    private static void Keep(StringBuilder json, KeepView keep)
    {
        var first = true;
        json.Append("{\"on\":").Append(Bool(keep.IsOn)).Append(",\"targets\":[");
        foreach (var target in keep.Targets)
        {
            Comma(json, ref first);
            Num(json.Append("{\"item\":"), target.ItemId).Append(",\"key\":");
            Str(json, target.RecipeKey).Append(",\"name\":");
            Str(json, target.Name).Append(",\"count\":");
            Num(json, target.Count).Append(",\"have\":");
            // A null Have map or a target missing from it writes have as JSON null, while a known
            // count of 0 is written as 0, so the panel can tell none from unknown.
            if (keep.Have is { } have && have.TryGetValue(target.ItemId, out var held))
                Num(json, held);
            else
                json.Append("null");
            json.Append('}');
        }
        json.Append("],\"byKey\":{");
        // int.MinValue as the minimum keeps every count, including zero and negative ones.
        Counts(json, keep.ByKey, minimum: int.MinValue);
        json.Append("}}");
    }

    /// <summary>Every dye option, grouped by the recipe it stands on -- an
    /// object keyed by base recipe key, each holding its swatches with the
    /// dye's color, hex, need and have.</summary>
    private static void Dyes(StringBuilder json, IReadOnlyList<DyeOption> dyes)
    {
        // Distinct base keys are collected and sorted ordinally; each base then rescans the whole
        // dye list, so swatches within a base keep the caller's order.
        var bases = new HashSet<string>();
        foreach (var dye in dyes)
            bases.Add(dye.BaseKey);
        var sorted = new string[bases.Count];
        bases.CopyTo(sorted);
        System.Array.Sort(sorted, StringComparer.Ordinal);
        var first = true;
        json.Append('{');
        foreach (var baseKey in sorted)
        {
            Comma(json, ref first);
            Str(json, baseKey).Append(":[");
            // A fresh first-flag for each base, so each inner array starts without a leading
            // comma.
            var member = true;
            foreach (var dye in dyes)
                if (baseKey == dye.BaseKey)
                {
                    Comma(json, ref member);
                    Str(json.Append("{\"key\":"), dye.Key).Append(",\"dye\":");
                    Num(json, dye.DyeId).Append(",\"hex\":");
                    Str(json, dye.Hex).Append(",\"color\":");
                    Str(json, dye.Color).Append(",\"need\":");
                    Num(json, dye.Need).Append(",\"have\":");
                    Num(json, dye.Have).Append('}');
                }
            json.Append(']');
        }
        json.Append('}');
    }

    /// <summary>The keeps' demand on the stamina pool, null when there is no
    /// stamina view. `out` tells the panel the pool is spent; `cost` lists the
    /// per-recipe needs of at least one.</summary>
    private static void Stamina(StringBuilder json, StaminaView? stamina)
    {
        if (stamina is not { } view)
        {
            json.Append("null");
            return;
        }
        Num(json.Append("{\"have\":"), view.Have).Append(",\"out\":")
            .Append(Bool(view.IsOut)).Append(",\"cost\":{");
        // Minimum 1 drops recipes whose cost is zero or negative.
        Counts(json, view.Cost, minimum: 1);
        json.Append("}}");
    }

    /// <summary>Sorted names as a JSON object body; `minimum` keeps only counts
    /// at or above it, so the same writer serves the yields map (a craft
    /// yielding one item is the common case, nothing to show) and the keeps map
    /// (every count shown).</summary>
    private static void Counts(StringBuilder json,
                              IReadOnlyDictionary<string, int> counts, int minimum)
    {
        var first = true;
        foreach (var key in SortedKeys(counts))
        {
            var count = counts[key];
            if (count < minimum)
                continue;
            Comma(json, ref first);
            Str(json, key).Append(':');
            Num(json, count);
        }
    }

    /// <summary>
    /// Copies the keys into an array and sorts them ordinally, so output order depends neither on
    /// dictionary enumeration order nor on culture.
    /// </summary>
    private static string[] SortedKeys<T>(IReadOnlyDictionary<string, T> map)
    {
        var keys = new string[map.Count];
        var i = 0;
        foreach (var key in map.Keys)
            keys[i++] = key;
        System.Array.Sort(keys, StringComparer.Ordinal);
        return keys;
    }

    /// <summary>
    /// Writes a separator before every element but the first; each list needs its own flag, set to
    /// true before it starts.
    /// </summary>
    private static void Comma(StringBuilder json, ref bool isFirst)
    {
        if (!isFirst)
            json.Append(',');
        isFirst = false;
    }

    /// <summary>
    /// The invariant culture keeps the digits free of locale-specific formatting.
    /// </summary>
    private static StringBuilder Num(StringBuilder json, long value) =>
        json.Append(value.ToString(CultureInfo.InvariantCulture));

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Non-finite or non-positive speeds print as 0; others are widened to double and rounded to
    /// six decimals, so 1.25f prints 1.25 and NaN prints 0.
    /// </summary>
    private static StringBuilder Speed(StringBuilder json, float speed) =>
        json.Append((float.IsFinite(speed) && speed > 0f
                ? System.Math.Round(speed, 6)
                : 0d)
            .ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Starting capacity of the thread's buffer; the builder grows past it when a payload is
    /// larger.
    /// </summary>
    private const int Capacity = 4096;

    /// <summary>Every string still travels as a JSON value -- the builder must
    /// not become a quoting bypass.</summary>
    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    /// <summary>One buffer per thread, reused for every view built on it; the
    /// only reader is the string it returns.</summary>
    [System.ThreadStatic] private static StringBuilder? _json;

    /// <summary>`text` as a JSON string literal: the one escaper every string
    /// this hub writes goes through, so a name with a quote or a backslash is
    /// written as a value, never as a fragment of the payload.</summary>
    public static string Str(string text) =>
        Str(new StringBuilder((text?.Length ?? 0) + 2), text).ToString();

    private static StringBuilder Str(StringBuilder literal, string? text)
    {
        literal.Append('"');
        // A null text is written as the empty literal "", never as JSON null.
        var safe = text ?? "";
        for (var i = 0; i < safe.Length; i++)
        {
            var ch = safe[i];
            if (ch >= ' ')
                switch (ch)
                {
                    // Quote and backslash get their two-character escapes and continue to the next
                    // character.
                    case '"':
                        literal.Append("\\\"");
                        continue;
                    case '\\':
                        literal.Append("\\\\");
                        continue;
                    case '<':
                        break;
                    case LineSeparator:
                        break;
                    case ParagraphSeparator:
                        break;
                    default:
                        literal.Append(ch);
                        continue;
                }
            // Four lowercase hex digits of the UTF-16 code unit; surrogate halves are at or above
            // space and go through the default case unescaped.
            literal.Append("\\u").Append(((int)ch).ToString(
                "x4", CultureInfo.InvariantCulture));
        }
        return literal.Append('"');
    }
}
