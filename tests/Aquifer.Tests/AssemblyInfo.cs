using Xunit;

// The stand-in engine keeps global state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
