using Xunit;

// The program's singletons (task managers, the host's static events) are shared by the tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
