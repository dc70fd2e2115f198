using Xunit;

namespace GTP.Tests;

/// <summary>
/// Tests that touch this machine's real program folders (DirectoryHelper.DataDirectory(), the
/// evaluation licence folders under AppData/LocalAppData) run one after another.
/// </summary>
[CollectionDefinition("MachineFolders", DisableParallelization = true)]
public class MachineFoldersCollection
{
}
