using Xunit;

// The SDK's facades are static: tests share them and must run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
