using Xunit;

// The server's start, its plugin loading and its settings keep process-wide state (the plugin manager,
// the application paths and log), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
