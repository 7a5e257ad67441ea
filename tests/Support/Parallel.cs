// The device stand-ins keep real-time timing (serial probes, discovery windows): test classes run
// one after another so that they do not starve each other on a small machine.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
