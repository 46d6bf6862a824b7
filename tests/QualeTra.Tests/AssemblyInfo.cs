using Xunit;

// The plug-in and the stand-in game keep their state in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
