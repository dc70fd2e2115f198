using System.Collections;

namespace System.Windows
{
    public class Application
    {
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
