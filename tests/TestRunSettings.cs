using Xunit;

// Tests of several areas point the process-wide simulated device list (an environment variable) at
// their own file, so no two tests run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
