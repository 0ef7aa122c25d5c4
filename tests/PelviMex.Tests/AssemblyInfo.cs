using Xunit;

// The tests share process-wide state (environment variables, Mono's registry files, the temp
// folder), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
