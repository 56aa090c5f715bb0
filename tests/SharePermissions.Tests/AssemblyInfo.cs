// The game instances share process-wide state (Harmony's name caches, the data-folder variable), so
// the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
