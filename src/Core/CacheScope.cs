/*
 * Remembers the language and save from the last Follow call. Follow returns true only when either
 * one changed after a scope was already set.
 */
namespace CraftingHub.Core;

/// <summary>
/// Tracks the game language and save that the cached page state was read under, so that a
/// cache set from another language or another save is cleared rather than answered from.
/// </summary>
public sealed class CacheScope
{
    private bool _isChinese;
    private string? _save;
    private bool _hasScope;

    /// <summary>
    /// Makes this the current scope and reports whether it differed from an earlier one, which
    /// makes the caller clear its cache. The very first scope is not reported as a change.
    ///
    /// `save` may be null (no save loaded): the language still applies, recorded with the last
    /// scope's save.
    /// </summary>
    public bool Follow(bool isChinese, string? save)
    {
        // A null save keeps the recorded one, so Follow(true, null) after Follow(false, "a")
        // reports a change for the language alone and still records "a".
        var saveToRecord = save ?? _save;
        if (_hasScope && isChinese == _isChinese && saveToRecord == _save)
        {
            return false;
        }
        var wasFirst = _hasScope;
        _hasScope = true;
        _isChinese = isChinese;
        _save = saveToRecord;
        // The first call returns false because _hasScope was still false.
        return wasFirst;
    }
}
