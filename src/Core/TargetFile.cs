/*
 * Stores keep-stocked targets as tab-separated lines in one text shared by every save: save, item
 * id, count, recipe key and name, with the text fields percent-escaped. Read keeps only
 * well-formed lines of one save. Write emits the header, then every line that is not one of that
 * save's targets, then the save's current targets. Writing and then reading a save therefore
 * round-trips it without disturbing the other saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CraftingHub.Core;

/// <summary>
/// The target list as file text, grouped by save: one line per target of a
/// save, and the lines of the other saves passed through untouched.
/// </summary>
public static class TargetFile
{
    /// <summary>Opens the file, so it says what it holds.</summary>
    public const string Header =
            "# Crafting Hub keep-stocked targets. One line per target: save, item id, count, recipe key, name.";

    private const char Separator = '\t';

    /// <summary>Reads the targets one save keeps stocked.</summary>
    public static KeepTargets Read(string text, string save)
    {
        var targets = new KeepTargets();
        foreach (var line in Lines(text))
            if (Parse(line) is var (owner, target) && owner == save)
                targets.Set(target);
        return targets;
    }

    /// <summary>The file text with one save's targets replaced and the rest untouched.</summary>
    public static string Write(string text, string save, KeepTargets targets)
    {
        // The header is also filtered out of the input lines, so repeated writes never stack
        // copies of it.
        var builder = new StringBuilder().Append(Header).Append('\n');
        // Comments and malformed lines survive, because IsSave only matches non-comment lines with
        // five fields.
        foreach (var line in Lines(text).Where(line => !IsSave(line, save))) builder.Append(line).Append('\n');
        foreach (var target in targets.All) builder.Append(Format(save, target)).Append('\n');
        return builder.ToString();
    }

    private static IEnumerable<string> Lines(string text) =>
            (text ?? "").Split('\n').Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0 && line != Header);

    /// <summary>Whether a line is a target of the given save; comments never are.</summary>
    private static bool IsSave(string line, string save)
    {
        var parts = line.Split(Separator);
        return !line.StartsWith('#') && parts.Length == 5 && Unescape(parts[0]) == save;
    }

    /// <summary>
    /// Escaping stops a tab or newline inside a save, key or name from splitting the row; a name
    /// holding a tab is written as %09 and reads back intact.
    /// </summary>
    private static string Format(string save, KeepTarget target) =>
            string.Join(Separator,
                    Uri.EscapeDataString(save), target.ItemId.ToString(CultureInfo.InvariantCulture),
                    target.Count.ToString(CultureInfo.InvariantCulture),
                    Uri.EscapeDataString(target.RecipeKey), Uri.EscapeDataString(target.Name));

    /// <summary>Null on a comment or a line in another format, so such rows skip cleanly.</summary>
    private static (string Owner, KeepTarget Target)? Parse(string line)
    {
        var parts = line.Split(Separator);
        if (line.StartsWith('#') || parts.Length != 5) return null;
        // NumberStyles.None rejects signs, spaces and group separators, so "-3" or " 4" fails to
        // parse. A count of zero is dropped as well.
        if (!TryInt(parts[1], out var itemId) || !TryInt(parts[2], out var count) || count <= 0) return null;
        var save = Unescape(parts[0]);
        var key = Unescape(parts[3]);
        var name = Unescape(parts[4]);
        // A malformed escape makes Unescape return null, and an empty recipe key also voids the
        // line.
        if (save is null || key is not { Length: > 0 } || name is null) return null;
        return (save, new KeepTarget(itemId, key, name, count));
    }

    private static string? Unescape(string text)
    {
        try { return Uri.UnescapeDataString(text); } catch (UriFormatException) { return null; }
    }

    private static bool TryInt(string text, out int value) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
}
