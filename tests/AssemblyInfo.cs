using Xunit;

// The library keeps state in statics (currency, logger, status event, receipt language), so the
// tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
