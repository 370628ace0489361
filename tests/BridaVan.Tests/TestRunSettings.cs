using Xunit;

// The tests share process-wide state (environment variables, the adb server, loopback ports):
// they run one class at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
