using Xunit;

// Some tests read the programmer log, which is shared by every test that runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
