namespace CraftingHub.Adapters;

using CraftingHub.Core;

using System;

// Parameter object for the keep workflow's environment: the stock read-out,
// the target store, and the active-save key.
internal sealed record KeepPorts(HomeStock Stock, ITargetStore Store, Func<string?> SaveKey);
