/*
 * Writes hub messages both to the BepInEx log source and to a file, appending each line with a
 * local timestamp. Both file writes and trimming hold one lock and swallow every exception.
 * TrimIfLarge shortens a file over 1 MiB to roughly its last 200 KiB.
 */
using System;
using System.IO;

using BepInEx.Logging;

using CraftingHub.Core;

namespace CraftingHub.Adapters;

/// <summary>
/// The hub log: every line goes to the BepInEx log source and to a file of
/// our own.
/// </summary>
internal sealed class HubLog
{
    // trimmed at startup rather than on a timer: past the cap, only the tail
    // is kept
    private const long TrimAboveBytes = 1024 * 1024;
    /// <summary>
    /// 200 × 1024 = 204,800 bytes kept, against a trim threshold of 1,048,576.
    /// </summary>
    private const int KeepBytes = 200 * 1024;

    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    /// <summary>
    /// Serialises appends and trims made through this instance.
    /// </summary>
    private readonly object _gate = new();

    public HubLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path    = path;
    }

    /// <summary>
    /// Hook failures are logged as errors, everything else as information;
    /// both are also written to the file.
    /// </summary>
    public void Write(string message)
    {
        // The level is chosen by HookFailure.Is, and every message goes to the file either way.
        if (HookFailure.Is(message))
            _bepinex.LogError(message);
        else
            _bepinex.LogInfo(message);

        WriteFileOnly(message);
    }

    public void WriteFileOnly(string message)
    {
        lock (_gate)
        {
            try
            {
                // Millisecond timestamps in local time, so lines from the same second can still be
                // ordered.
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
                // the log is best effort: say nothing rather than throw
            }
        }
    }

    /// <summary>
    /// Cut the file down to its tail rather than delete it, starting at a
    /// line boundary where there is one.
    /// </summary>
    public void TrimIfLarge()
    {
        lock (_gate)
        {
            try
            {
                var info = new FileInfo(_path);
                if (!info.Exists || info.Length <= TrimAboveBytes)
                    return;

                var all   = File.ReadAllBytes(_path);
                // For a 1,572,864-byte file, from = 1,572,864 − 204,800 = 1,368,064.
                var from  = all.Length - KeepBytes;
                // IndexOf gives −1 when no newline follows, which makes start 0.
                var start = Array.IndexOf(all, (byte)'\n', from) + 1;

                // With no newline found, the cut falls exactly at from, possibly mid-line;
                // otherwise it falls just after the first newline at or past from.
                File.WriteAllBytes(_path, all[(start is > 0 ? start : from)..]);
            }
            catch (Exception)
            {
                // the log is best effort, and its trim most of all
            }
        }
    }
}
