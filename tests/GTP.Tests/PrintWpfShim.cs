using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace GTP.Tests;

/// <summary>
/// The printers read their colours as WPF Color values (Configuration) and AddCompleteTable names
/// WPF's Application/Window, so the program's printers cannot even be compiled in this process,
/// which has no WPF. When the runtime fails to find PresentationCore or PresentationFramework, it
/// gets the look-alikes from tests/WpfShim (only those types; Application.Current is null).
/// </summary>
internal static class PrintWpfShim
{
    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name is not ("PresentationCore" or "PresentationFramework"))
                return null;
            var path = Path.Combine(AppContext.BaseDirectory, "wpfshim", name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        };
    }
}
