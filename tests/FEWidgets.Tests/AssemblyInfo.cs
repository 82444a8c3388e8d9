using Xunit;

// The program keeps its state in statics (settings path, command queue, thread pool), as on the
// device, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
