// The game keeps its state in statics (GameState, the clock, the services), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
