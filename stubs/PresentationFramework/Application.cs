// Stand-in for WPF's PresentationFramework assembly, which doesn't run under Mono. It holds only
// what SafeLib names: no WPF application runs in this process, so Application.Current is null.
// Its dll lies beside the tests and the example; SafeLib compiles against the real one.
namespace System.Windows
{
    public class Application
    {
        public static Application Current => null;
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7
    }
}
