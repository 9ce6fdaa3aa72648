using Xunit;

// The host's state (current project, documents, input) is global, as in the real host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
