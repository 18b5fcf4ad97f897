/*
 * Holds at most one pending rebuild request and runs it in Flush, where a running flag keeps one
 * rebuild from starting inside another.
 */
using System;

namespace CraftingHub.Core;

/// <summary>
/// Runs rebuilds one at a time, for a view whose rebuild re-asks the game most
/// of what it lists. A request is held until flushed, and no rebuild starts
/// while another one runs.
/// </summary>
public sealed class RefreshBatch<T> where T : class
{
    private T? _held;
    private bool _isRunning;

    /// <summary>Whether a rebuild is held waiting to be flushed.</summary>
    public bool IsHolding => _held != null;

    /// <summary>
    /// Whether a rebuild is running now. When none is, the request is held
    /// for the next flush.
    /// </summary>
    public bool RunsNow(T request)
    {
        // While a rebuild runs, the request is neither held nor replaces the held one; the method
        // only returns true.
        if (_isRunning) return true;
        _held = request;
        return false;
    }

    /// <summary>
    /// Runs the held rebuild — the most recent request replaces the earlier
    /// ones, which would only rebuild the same view once each. Returns whether
    /// one ran.
    /// </summary>
    public bool Flush(Action<T> rebuild)
    {
        if (_isRunning || _held is not { } request) return false;
        _held = null;
        // The request is cleared and the flag is set before the call, so a request made from
        // inside rebuild is not held. The finally block clears the flag even when rebuild throws,
        // so later flushes still run.
        _isRunning = true;
        try { rebuild(request); }
        finally { _isRunning = false; }
        return true;
    }

    /// <summary>
    /// Discards the held rebuild, for when the view it would build for is no
    /// longer shown.
    /// </summary>
    public void Drop() => _held = null;
}
