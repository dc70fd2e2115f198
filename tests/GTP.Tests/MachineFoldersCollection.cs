using Xunit;

namespace GTP.Tests;

/// <summary>
/// Tests that touch the real machine folders (the program's data folder, the evaluation licence
/// files) run one after another and restore what was there.
/// </summary>
[CollectionDefinition("MachineFolders", DisableParallelization = true)]
public class MachineFoldersCollection
{
}
