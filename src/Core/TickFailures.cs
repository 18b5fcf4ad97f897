/*
 * Counts Tick exceptions. Failed is called for each one and Succeeded for each tick that gets past
 * the accounting. Succeeded resets only the streak and the stop flag, so the total and the log
 * timer last for the object's whole life. Once a streak reaches BeforeStop, stopRun is invoked on
 * each further failure until it returns true. After the next success, a new streak can stop the
 * run again.
 */
using System;

namespace CraftingHub.Core;

/// <summary>
/// How many Tick exceptions this mod shrugs off before it stops asking the game for more crafts.
/// </summary>
/// <remarks>
/// <see cref="Failed"/> reports the first failure, and then at most one a minute, and stops the run once twenty have
/// failed in a row.
/// </remarks>
public sealed class TickFailures
{
    public const long LogEveryMs = 60_000;

    /// <summary>Failures in a row after which the run is stopped.</summary>
    public const int BeforeStop = 20;

    private int _inARow, _total, _atLastLog;
    private long _lastLogAt;
    private bool _hasStoppedRun;

    /// <summary>Any tick that got further than the accounting, crafted or did not.</summary>
    public void Succeeded() { _inARow = 0; _hasStoppedRun = false; }

    /// <param name="stopRun">
    /// Stop the run, and answer whether it was stopped; while it answers <c>false</c> it is asked again on the next failure.
    /// </param>
    /// <returns>The line to write to the log, or <c>null</c> when it did not say anything.</returns>
    public string? Failed(long nowMs, string error, Func<bool> stopRun)
    {
        _total++;
        _inARow++;
        var report = IsReportDue(nowMs) ? Report(nowMs, error) : null;
        if (_inARow < BeforeStop || _hasStoppedRun) return report;
        // Stopped once, not on every tick after the twentieth.
        _hasStoppedRun = stopRun();
        return report;
    }

    /// <summary>The first, and then one a minute, so a stuck Tick does not fill the log.</summary>
    private bool IsReportDue(long nowMs) => _total == 1 || nowMs - _lastLogAt >= LogEveryMs;

    private string Report(long nowMs, string error)
    {
        // Example: failures at 0 ms, 10 s and 70 s log the first as "1 since the last report, 1 in
        // all", skip the second, and report the third as "2 since the last report, 3 in all".
        var message = $"tick failed ({_total - _atLastLog} since the last report, {_total} in all): {error}";
        _lastLogAt = nowMs;
        _atLastLog = _total;
        return message;
    }
}
