using Xunit;

namespace GTP.Tests;

/// <summary>
/// Tests that touch the machine's real folders (the program's data folder, the user's Documents and
/// AppData) run one after another.
/// </summary>
[CollectionDefinition("MachineFolders", DisableParallelization = true)]
public class MachineFoldersCollection
{
}
