/*
 * Models runner commands as a closed family of immutable records, so a consumer can switch over
 * the nested cases by type and read each one's data.
 */
using System;

namespace CraftingHub.Core
{
    public abstract record RunnerCommand
    {
        /// <summary>
        /// Private, so only the nested records can derive and the set of cases stays fixed.
        /// </summary>
        private RunnerCommand()
        {
        }

        public sealed record None : RunnerCommand
        {
            public static readonly None Instance = new();
        }

        public sealed record ClickRecipe(string Key) : RunnerCommand;
        public sealed record Craft(int Quantity) : RunnerCommand;
        public sealed record ConfirmResult : RunnerCommand;

        public sealed record Made(long OrderId, int Crafts) : RunnerCommand;

        public sealed record StepDone(
            CraftStep Step,
            int Crafts,
            bool IsTarget,
            long OrderId = 0,
            int Credited = 0)
            : RunnerCommand
        {
            /// <summary>
            /// Clamped at zero: 5 crafts with 2 credited gives 3, with 7 credited gives 0.
            /// </summary>
            public int Uncredited => Math.Max(0, Crafts - Credited);
        }

        public sealed record Stopped(
            string Reason,
            bool IsDone,
            bool IsOutOfStamina = false)
            : RunnerCommand;

        public sealed record Paused(string Reason) : RunnerCommand;
        public sealed record Resumed(string Reason) : RunnerCommand;
        public sealed record Notice(string Text) : RunnerCommand;
    }
}
