// Stand-in for WPF's Application and Window (PresentationFramework), for the test process.
using System.Collections;

namespace System.Windows
{
    public class Application
    {
        /// <summary>No WPF application runs in the test process.</summary>
        public static Application Current => null;

        public WindowCollection Windows { get; } = new WindowCollection();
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
