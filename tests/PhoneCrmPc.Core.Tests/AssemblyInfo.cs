// Several classes keep process-wide state (Subscription, NameSort.CurrentOrder, the settings file), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
