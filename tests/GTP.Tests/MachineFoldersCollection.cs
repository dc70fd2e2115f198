using Xunit;

// The test classes run one after another: tests clear the process-wide SQLite connection pools
// and the print tests share AbstractPrinter's static measuring surface, which the program uses from one thread only.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTP.Tests;

/// <summary>
/// Tests that use the machine's real folders (%ProgramData%\GTP, the evaluation licence files in
/// %AppData%/%LocalAppData%, the notification cache) or process-wide settings run here, one at a
/// time and apart from all other tests.
/// </summary>
[CollectionDefinition("MachineFolders", DisableParallelization = true)]
public sealed class MachineFoldersCollection
{
}
