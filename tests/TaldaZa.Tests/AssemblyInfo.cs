// The SDK keeps some state per process (the agent model list, the rendering engine cache),
// so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
