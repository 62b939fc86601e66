/*
 * Wraps a raw window handle as an IWin32Window so message boxes can take the installer window as
 * their owner.
 */
using System.Windows.Forms;

namespace ProfileUnity.NetFramework.CustomActions
{
    public class Win32Window : IWin32Window
    {
        public System.IntPtr Handle { get; private set; }
        public Win32Window(System.IntPtr aWindowHandle)
        {
            Handle = aWindowHandle;
        }
    }
}
