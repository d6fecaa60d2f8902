// Replaces the unserved Vanara.PInvoke.SetupAPI package: only the members, types and values that
// DriverUtils calls, as P/Invokes of setupapi.dll with the Win32 signatures and layouts.
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Vanara.PInvoke
{
    public static class SetupAPI
    {
        private const string Lib = "setupapi.dll";

        /// <summary>
        /// These enums hold only some Win32 values: DIGCF lacks DIGCF_DEFAULT and
        /// DIGCF_DEVICEINTERFACE, DICS lacks DICS_PROPCHANGE, DICS_START and DICS_STOP, and SPDRP
        /// has only the hardware id, while the Win32 headers define all of them, so code using any
        /// other value will not compile against this stub.
        /// </summary>
        [Flags]
        public enum DIGCF : uint
        {
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
        }

        public enum SPDRP : uint
        {
            SPDRP_HARDWAREID = 0x00000001,
        }

        public enum DI_FUNCTION : uint
        {
            DIF_REMOVE = 0x00000005,
            DIF_PROPERTYCHANGE = 0x00000012,
            DIF_REGISTERDEVICE = 0x00000019,
        }

        public enum DICS : uint
        {
            DICS_ENABLE = 0x00000001,
            DICS_DISABLE = 0x00000002,
        }

        public enum DICS_FLAG : uint
        {
            DICS_FLAG_GLOBAL = 0x00000001,
            DICS_FLAG_CONFIGSPECIFIC = 0x00000002,
        }

        [Flags]
        public enum DI_FLAGS : uint
        {
            DI_NEEDRESTART = 0x00000080,
            DI_NEEDREBOOT = 0x00000100,
        }

        [Flags]
        public enum DICD : uint
        {
            DICD_GENERATE_ID = 0x00000001,
        }

        /// <summary>
        /// A device information set. Disposing it destroys the list, unless
        /// SetupDiDestroyDeviceInfoList already has.
        /// </summary>
        public class HDEVINFO : SafeHandleZeroOrMinusOneIsInvalid
        {
            public HDEVINFO() : base(true) { }

            protected override bool ReleaseHandle() => DestroyDeviceInfoList(handle);

            public static bool operator ==(HDEVINFO h, IntPtr value) => h.handle == value;

            public static bool operator !=(HDEVINFO h, IntPtr value) => h.handle != value;

            public override bool Equals(object obj) => base.Equals(obj);

            public override int GetHashCode() => base.GetHashCode();
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public UIntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public DI_FUNCTION InstallFunction;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public DICS StateChange;
            public DICS_FLAG Scope;
            public uint HwProfile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SP_DEVINSTALL_PARAMS
        {
            public uint cbSize;
            public DI_FLAGS Flags;
            public uint FlagsEx;
            public HWND hwndParent;
            public IntPtr InstallMsgHandler;
            public IntPtr InstallMsgHandlerContext;
            public IntPtr FileQueue;
            public UIntPtr ClassInstallReserved;
            public uint Reserved;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string DriverPath;
        }

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetINFClass(string InfName, out Guid ClassGuid, StringBuilder ClassName, uint ClassNameSize, out uint RequiredSize);

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern HDEVINFO SetupDiGetClassDevs(ref Guid ClassGuid, string Enumerator, HWND hwndParent, DIGCF Flags);

        /// <summary>With no class: ClassGuid is a null pointer, for DIGCF_ALLCLASSES.</summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern HDEVINFO SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, HWND hwndParent, DIGCF Flags);

        [DllImport(Lib, SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(HDEVINFO DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInstanceId(HDEVINFO DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, uint DeviceInstanceIdSize, out uint RequiredSize);

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetDeviceRegistryProperty(HDEVINFO DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, SPDRP Property, out REG_VALUE_TYPE PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, out uint RequiredSize);

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiSetDeviceRegistryProperty(HDEVINFO DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, SPDRP Property, SafeHandle PropertyBuffer, uint PropertyBufferSize);

        [DllImport(Lib, SetLastError = true)]
        public static extern HDEVINFO SetupDiCreateDeviceInfoList(ref Guid ClassGuid, HWND hwndParent);

        /// <summary>DeviceInfoData points to an SP_DEVINFO_DATA whose cbSize is set.</summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiCreateDeviceInfo(HDEVINFO DeviceInfoSet, string DeviceName, ref Guid ClassGuid, string DeviceDescription, HWND hwndParent, DICD CreationFlags, SafeHandle DeviceInfoData);

        /// <summary>ClassInstallParams points to a structure that begins with SP_CLASSINSTALL_HEADER.</summary>
        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiSetClassInstallParams(HDEVINFO DeviceInfoSet, SafeHandle DeviceInfoData, SafeHandle ClassInstallParams, uint ClassInstallParamsSize);

        [DllImport(Lib, SetLastError = true)]
        public static extern bool SetupDiChangeState(HDEVINFO DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport(Lib, CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetupDiGetDeviceInstallParams(HDEVINFO DeviceInfoSet, SafeHandle DeviceInfoData, ref SP_DEVINSTALL_PARAMS DeviceInstallParams);

        [DllImport(Lib, SetLastError = true)]
        public static extern bool SetupDiCallClassInstaller(DI_FUNCTION InstallFunction, HDEVINFO DeviceInfoSet, SafeHandle DeviceInfoData);

        /// <summary>
        /// Destroys the list now and marks the handle closed, so that disposing it later does not
        /// destroy it a second time.
        /// </summary>
        public static bool SetupDiDestroyDeviceInfoList(HDEVINFO DeviceInfoSet)
        {
            bool destroyed = !DeviceInfoSet.IsClosed && DestroyDeviceInfoList(DeviceInfoSet.DangerousGetHandle());
            DeviceInfoSet.SetHandleAsInvalid();
            return destroyed;
        }

        [DllImport(Lib, EntryPoint = "SetupDiDestroyDeviceInfoList", SetLastError = true)]
        private static extern bool DestroyDeviceInfoList(IntPtr DeviceInfoSet);
    }
}
