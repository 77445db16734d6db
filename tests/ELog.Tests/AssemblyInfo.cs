// The tests share static state (Globals.Terminating, Log.Logger), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
