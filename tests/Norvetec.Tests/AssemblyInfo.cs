// Job tests start several host processes each; two test classes at a time keep a 2-core machine responsive.
[assembly: Xunit.CollectionBehavior(MaxParallelThreads = 2)]
