// The tests point XDG_DATA_HOME, and with it the data folder, the Db and the registry stand-in, at a folder of their
// own, which is one setting for the whole process: they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
