// Stand-in for WPF's System.Windows.Application (PresentationFramework), for the test process.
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
}
