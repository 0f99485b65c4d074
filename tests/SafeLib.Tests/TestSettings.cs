using Xunit;

// SafeManager.Instance is one per process: the tests take their turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
