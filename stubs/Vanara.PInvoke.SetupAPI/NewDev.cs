// Replaces the unserved Vanara.PInvoke.NewDev package: only the members that DriverUtils calls,
// as P/Invokes of newdev.dll.
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    public static class NewDev
    {
        public enum INSTALLFLAG : uint
        {
            INSTALLFLAG_FORCE = 0x00000001,
        }

        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool UpdateDriverForPlugAndPlayDevices(HWND hwndParent, string HardwareId, string FullInfPath, INSTALLFLAG InstallFlags, out bool bRebootRequired);
    }
}
