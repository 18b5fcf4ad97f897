/*
 * Drives the hub session from Unity's frame loop: pending recipe refreshes are flushed every
 * frame, and the session ticks at most every TickSeconds of unscaled time. Tick outcomes go to
 * TickFailures, which gets StopSession as its way of halting the queue and may hand back a line to
 * log.
 */
using System;

using CraftingHub.Core;

using Il2CppInterop.Runtime.Attributes;

using UnityEngine;

namespace CraftingHub.Adapters;

/// <summary>
/// the host's frame-rate clock for the session.
///
/// Update gates the cycle to once per TickSeconds; both Update and LateUpdate
/// flush the pending recipe refreshes.
/// </summary>
public sealed class CraftTicker : MonoBehaviour
{
    /// <summary>
    /// With 0.1 s, ticks happen at most ten times a second, whatever the frame rate.
    /// </summary>
    private const float TickSeconds = 0.1f;

    internal static HubSession? Session;

    /// <summary>
    /// set once from Plugin.
    /// </summary>
    internal static Action<string> Log = static _ => { };

    // unscaled time at which the next tick is due
    private float _nextTickAt;

    // a run of these is the cycle itself failing
    private readonly TickFailures _failures = new();

    /// <summary>
    /// Il2CppInterop needs this pointer constructor on injected MonoBehaviour types.
    /// </summary>
    public CraftTicker(IntPtr pointer) : base(pointer) { }

    private void Update()
    {
        // Runs on every frame, before the tick gate.
        RecipeRefresh.Flush();

        var now = Time.unscaledTime;
        if (now < _nextTickAt)
            return;

        // The next due time is set before ticking, so a tick that throws is not retried until 0.1
        // s later.
        _nextTickAt = now + TickSeconds;

        try
        {
            Session?.Tick(now);
            // Also counts as a success when there is no session.
            _failures.Succeeded();
        }
        catch (Exception ex)
        {
            NoteFailure(ex);
        }
    }

    /// <summary>
    /// A flush with nothing pending is a check and nothing more.
    /// </summary>
    private void LateUpdate() => RecipeRefresh.Flush();

    /// <summary>
    /// Kept out of Il2Cpp type registration, so only managed code calls it.
    /// </summary>
    [HideFromIl2Cpp]
    private void NoteFailure(Exception ex)
    {
        // TickCount64 is in milliseconds, and no line is logged when Failed returns null.
        var line = _failures.Failed(Environment.TickCount64, ex.ToString(), StopSession);
        if (line is not null)
            Log(line);
    }

    /// <summary>
    /// whether the session is off: one whose stop itself throws must not take
    /// the tick down with it.
    /// </summary>
    private static bool StopSession()
    {
        // With no session this returns false.
        try  { return Session?.StopForErrors() ?? false; }
        catch (Exception ex)
        {
            Log($"could not stop the craft queue after repeated errors: {ex.Message}");

            // A stop that throws is still reported as off.
            return true;
        }
    }
}
