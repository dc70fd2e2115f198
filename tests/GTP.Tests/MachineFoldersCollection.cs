using Xunit;

namespace GTP.Tests;

/// <summary>
/// Tests that use the machine's real data folders (DirectoryHelper.DataDirectory, the licence
/// folders) run one at a time and put back what was there.
/// </summary>
[CollectionDefinition("MachineFolders", DisableParallelization = true)]
public class MachineFoldersCollection
{
}
