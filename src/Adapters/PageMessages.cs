/*
 * TakeOurs, a Harmony prefix, produces the commands and TryTake consumes them. This mod's messages
 * are parsed into PageCommands and queued for the workbench code to drain. The queue is a
 * ConcurrentQueue, so the hook and the reader need no lock between them.
 */
using CraftingHub.Core;
using System;
using System.Collections.Concurrent;
using HarmonyLib;
using Vuplex.WebView;
using Vuplex.WebView.Internal;

namespace CraftingHub.Adapters
{
    // Messages the workbench page sends to the game. A prefix on the web view's HandleMessageEmitted takes
    // this mod's own messages off the view and queues them for the workbench code to apply; every other
    // message goes on to the view as before.
    internal static class PageMessages
    {
        // What TryTake hands out when the queue is empty.
        private static readonly PageCommand NoCommand = new PageCommand.Unknown("");
        private static readonly ConcurrentQueue<PageCommand> Queue = new();

        public static void Apply(Harmony harmony, Action<string> log)
        {
            try
            {
                // If the method can't be found or patched, nothing is ever queued and TryTake
                // keeps returning false.
                harmony.Patch(
                    original: AccessTools.Method(typeof(BaseWebView), "HandleMessageEmitted"),
                    prefix: new HarmonyMethod(typeof(PageMessages), nameof(TakeOurs)));
                log("listening for workbench page messages");
            }
            catch (Exception ex) { log($"could not hook workbench page messages, the queue buttons will do nothing: {ex.Message}"); }
        }

        public static bool TryTake(out PageCommand command)
        {
            if (Queue.TryDequeue(out command)) return true;

            // Callers get a non-null command even when nothing was taken.
            command = NoCommand;
            return false;
        }

        // This mod's messages are queued and kept from the view; all others pass through.
        private static bool TakeOurs(string serializedMessage)
        {
            // Returning true lets the view's original handler run. Returning false skips it, so a
            // taken message never reaches the view.
            if (!PageCommand.IsOurs(serializedMessage)) return true;

            Queue.Enqueue(PageCommand.Parse(serializedMessage));
            return false;
        }
    }
}
