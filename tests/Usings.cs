// The scene's globals (the loop, the loaded vessels, the console) are shared: run the tests one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
