// The app keeps process-wide state (Application.Current, the dispatcher, Essentials defaults),
// so the tests run one at a time, each with a host of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
