/*
 * Gates the background top-up on the bench state. Request marks a change, and IsDue, polled with
 * the current time, fires once the bench has stayed open SettleSeconds. Closing forgets the open
 * time, so each reopening restarts the wait.
 */
using System;

namespace CraftingHub.Core;

/// <summary>When the background top-up gets to run: only once the workbench has been open for a moment and a change is due.</summary>
public sealed class TopUpTiming
{
    public const double SettleSeconds = 1.5;

    private bool _wasOpen;
    private double _openedAt;
    private bool _isDue;

    /// <summary>True only when the bench has been open for <see cref="SettleSeconds"/>, a change is due, and nothing is mid-flight. The flag clears on the first settled reading, idle or not.</summary>
    public bool IsDue(bool isOpen, double now, Func<bool> isIdle)
    {
        if (!IsSettledAndDue(isOpen, now))
            return false;

        // Cleared before the idle check, so a busy reading drops the request until the next
        // Request or reopening.
        _isDue = false;
        return isIdle();
    }

    public void Request() => _isDue = true;

    private bool IsSettledAndDue(bool isOpen, double now)
    {
        if (!isOpen)
        {
            _wasOpen = false;
            return false;
        }

        if (!_wasOpen)
        {
            _wasOpen = true;
            _openedAt = now;
            // Opening the bench always counts as a change.
            _isDue = true;
        }
        // Example: opened at 10.0, a due change fires from 11.5 on.
        return _isDue && now - _openedAt >= SettleSeconds;
    }
}
