// Windows Forms state (clipboard, settings file, forms) is shared by the whole process.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
