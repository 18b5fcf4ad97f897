using System.Collections.Generic;
using System.Linq;

namespace CraftingHub.Core
{
    // Each material type's stacks as reported, nothing merged across stacks. A requirement
    // is filled by whole stacks, largest first; the last may hold more than is still needed.
    public sealed class MaterialPool
    {
        private readonly Dictionary<int, int[]> _stacks;

        private MaterialPool(Dictionary<int, int[]> stacks)
        {
            _stacks = stacks;
        }

        // stacks are grouped by type, each type's counts ordered largest first
        public static MaterialPool From(IEnumerable<(int Type, int Count)> stacks)
        {
            return new MaterialPool(
                stacks.GroupBy(stack => stack.Type)
                    .ToDictionary(
                        group => group.Key,
                        group => group.Select(stack => stack.Count)
                            .OrderByDescending(count => count)
                            .Select(CountedAs)
                            .ToArray()));
        }

        // the pool fills the recipe: each type's stacks satisfy its requirement in order
        public bool Covers(IEnumerable<KeyValuePair<int, int>> needed)
        {
            if (_stacks.Count == 0)
            {
                return false;
            }

            foreach (var requirement in needed)
            {
                if (!_stacks.TryGetValue(requirement.Key, out var stacks) || !Fills(stacks, requirement.Value))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Fills(int[] stacks, int needed)
        {
            var remaining = needed;
            foreach (var stack in stacks)
            {
                if (remaining <= 0)
                {
                    break;
                }

                remaining -= stack;
            }

            return remaining <= 0;
        }

        // a stack counts as at least one item
        private static int CountedAs(int count) => count > 0 ? count : 1;
    }
}
