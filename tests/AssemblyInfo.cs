using Xunit;

// The tests share one host: its main loop, its Bluetooth adapter and the app's files.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
