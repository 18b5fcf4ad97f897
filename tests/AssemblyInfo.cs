using Xunit;

// The page tests drive a game process and a browser each, on real time: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
