// Stand-in for WPF's Application and Window (PresentationFramework), for the test process.
using System.Collections;

namespace System.Windows
{
    /// <summary>
    /// No WPF application runs in the test process, so Current is null; the program's services
    /// that look up "Application.Current as App" then take their fallbacks. The two virtual
    /// methods are the ones App overrides.
    /// </summary>
    public class Application
    {
        public static Application? Current => null;

        public WindowCollection Windows { get; } = new WindowCollection();

        protected virtual void OnStartup(StartupEventArgs e)
        {
        }

        protected virtual void OnExit(ExitEventArgs e)
        {
        }
    }

    public class StartupEventArgs : EventArgs
    {
    }

    public class ExitEventArgs : EventArgs
    {
    }

    public class Window
    {
        public bool IsActive { get; }
    }

    public sealed class WindowCollection : IEnumerable
    {
        public IEnumerator GetEnumerator() => Array.Empty<Window>().GetEnumerator();
    }
}
