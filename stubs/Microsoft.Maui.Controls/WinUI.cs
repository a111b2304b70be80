// Stand-in for the Windows App SDK's WinUI window and its HWND helper. No WinUI window exists
// here; a window passed in has no native handle.
namespace Microsoft.UI.Xaml
{
    public class Window;
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object window) => IntPtr.Zero;
    }
}
