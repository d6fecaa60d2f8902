/*
 * Installs, lists, restarts and removes software-only reader devices through the Windows SetupAPI
 * and NewDev calls, matching them by the hardware IDs in hardwareIds. AddDevice creates a
 * root-enumerated device node from an INF file, installs its driver, stores the reader's name and
 * key through ReaderRegistry, then disables and re-enables the new device. RemoveDevice finds a
 * present device by instance ID and uninstalls it. LoadReaderSettings lists installed devices
 * whose hardware ID matches and pairs each instance ID with the name kept in ReaderRegistry. Those
 * three operations share the className and classGUID fields, which InitClassGUID overwrites, so
 * they run under one lock.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using static Vanara.PInvoke.NewDev;
using static Vanara.PInvoke.SetupAPI;
using Vanara;
using Vanara.PInvoke;
using Vanara.InteropServices;
using System.Collections.Generic;

namespace BluetoothReaderManagementTool.Components
{
    public class DriverUtils
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Serializes LoadReaderSettings, AddDevice and RemoveDevice so that the classGUID and
        /// className fields written by InitClassGUID are not replaced in the middle of another
        /// operation; IsOnline does not take it.
        /// </summary>
        private readonly object guard = new object();

        /// <summary>
        /// Buffer sizes in characters for SetupDiGetINFClass and SetupDiGetDeviceInstanceId; a
        /// longer value makes those calls fail.
        /// </summary>
        private static readonly uint MAX_CLASS_NAME_LEN = 32;
        private static readonly uint MAX_DEVICE_ID_LEN = 200;

        private static readonly string VENDOR = "RALNONO";
        /// <summary>
        /// Root-enumerated hardware IDs take the form ROOT\vendor\model, so ACR1555U_HW_ID becomes
        /// ROOT\RALNONO\ACR1555U.
        /// </summary>
        private static readonly string HW_ID_PREFIX = @"ROOT\" + VENDOR + @"\";

        private static readonly string ACR1555U = "ACR1555U";
        private static readonly string ACR1555U_HW_ID = HW_ID_PREFIX + ACR1555U;

        /// <summary>
        /// LoadReaderSettings compares device hardware IDs against these entries exactly, while
        /// AddDevice picks an entry by whether its last path segment appears in the reader name.
        /// </summary>
        private static readonly List<string> hardwareIds = new List<string>(1)
        {
            ACR1555U_HW_ID
        };

        /// <summary>
        /// Written by InitClassGUID and read right after it by LoadReaderSettings and
        /// InstallRootEnumeratedDriver.
        /// </summary>
        private StringBuilder className;
        private Guid classGUID;

        /// <summary>
        /// Reads the setup class name and class GUID declared in the INF into the shared fields;
        /// returns false when the INF cannot be read or has no class.
        /// </summary>
        private bool InitClassGUID(string szInfFile)
        {
            bool result;

            className = new StringBuilder((int)MAX_CLASS_NAME_LEN);
            result = SetupDiGetINFClass(szInfFile, out classGUID, className, MAX_CLASS_NAME_LEN, out _);

            return result;
        }

        /// <summary>
        /// Returns an empty string when the call fails, for example when the ID exceeds
        /// MAX_DEVICE_ID_LEN, and callers treat that as no match.
        /// </summary>
        private string GetDeviceInstanceId(HDEVINFO hDevInfo, ref SP_DEVINFO_DATA devInfoData)
        {
            string szInstanceId = "";
            StringBuilder szId = new StringBuilder((int)MAX_DEVICE_ID_LEN);
            if (SetupDiGetDeviceInstanceId(hDevInfo, ref devInfoData, szId, MAX_DEVICE_ID_LEN, out _))
            {
                szInstanceId = szId.ToString();
            }
            return szInstanceId;
        }

        private string GetHardwareId(HDEVINFO hDevInfo, ref SP_DEVINFO_DATA devInfoData)
        {
            string szHardwareId = "";
            // This first call passes no buffer only to learn the required size in bytes, so its
            // failure is expected and ignored.
            SetupDiGetDeviceRegistryProperty(hDevInfo,
                ref devInfoData,
                SPDRP.SPDRP_HARDWAREID,
                out REG_VALUE_TYPE type,
                IntPtr.Zero,
                0,
                out uint dwRequired);
            if (dwRequired > 0)
            {
                using var buffer = new SafeCoTaskMemHandle(dwRequired);
                if (SetupDiGetDeviceRegistryProperty(hDevInfo,
                    ref devInfoData,
                    SPDRP.SPDRP_HARDWAREID,
                    out type,
                    buffer,
                    dwRequired,
                    out _))
                {
                    // PtrToStringUni stops at the first null, so only the first ID of the
                    // multi-string hardware ID list is returned and compared.
                    szHardwareId = Marshal.PtrToStringUni(buffer);
                }
            }
            return szHardwareId;
        }


        public struct ReaderEntry
        {
            public string name;
            public string instanceId;
        }

        public List<ReaderEntry> LoadReaderSettings(string szInfFile)
        {
            lock (guard)
            {
                List<ReaderEntry> list = new List<ReaderEntry>();
                // With a readable INF only devices of that setup class are enumerated, otherwise
                // all classes; neither form uses DIGCF_PRESENT, so installed devices that are not
                // currently present are listed too.
                using (var hDevInfo = InitClassGUID(szInfFile) ? SetupDiGetClassDevs(ref classGUID, default(string), default(HWND), DIGCF.DIGCF_PROFILE) : SetupDiGetClassDevs(0, null, default(HWND), DIGCF.DIGCF_ALLCLASSES | DIGCF.DIGCF_PROFILE))
                {
                    if (hDevInfo == INVALID_HANDLE_VALUE)
                    {
                        return list;
                    }
                    SP_DEVINFO_DATA devInfoData = StructHelper.InitWithSize<SP_DEVINFO_DATA>();
                    for (uint i = 0; SetupDiEnumDeviceInfo(hDevInfo, i, ref devInfoData); i++)
                    {
                        string szHardwareId = GetHardwareId(hDevInfo, ref devInfoData);
                        // Exact, case-sensitive comparison against the known hardware IDs.
                        if (hardwareIds.Any(v => v == szHardwareId))
                        {
                            string szInstanceId = GetDeviceInstanceId(hDevInfo, ref devInfoData);
                            if (szInstanceId.Length > 0)
                            {
                                if (ReaderRegistry.GetRegistryValues(szInstanceId, out _, out string name))
                                {
                                    // Only the first word is kept: a stored name "ACR1555U 1234"
                                    // yields an entry named "ACR1555U".
                                    string[] words = name.Split(' ');
                                    if (words.Length > 0)
                                    {
                                        ReaderEntry entry = new ReaderEntry
                                        {
                                            name = words[0],
                                            instanceId = szInstanceId
                                        };
                                        list.Add(entry);
                                    }
                                }
                            }
                        }
                    }

                    SetupDiDestroyDeviceInfoList(hDevInfo);
                    return list;
                }
            }
        }

        public bool IsOnline(string instanceId)
        {
            return ReaderRegistry.GetOnline(instanceId);
        }

        /// <summary>
        /// Run by EnumerateDevices on the one matching device; returns success and reports whether
        /// a restart is needed.
        /// </summary>
        private delegate bool EnumCallback(HDEVINFO hDevInfo, SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData, out bool rebootRequired);

        /// <summary>
        /// Fills an SP_PROPCHANGE_PARAMS for DIF_PROPERTYCHANGE and applies it with
        /// SetupDiChangeState, with HwProfile 0 meaning the current profile. Enabling first applies
        /// a global-scope change, whose outcome is not checked, then a config-specific one;
        /// disabling applies only the config-specific change. The result is true only when the last
        /// set and change both succeed.
        /// </summary>
        private bool EnableDevice(DICS stateChangeAction, HDEVINFO hDevInfo, SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData, out bool rebootRequired)
        {
            BOOL result = false;
            rebootRequired = false;

            using (SafeCoTaskMemStruct<SP_PROPCHANGE_PARAMS> pPropchangeParams = new SafeCoTaskMemStruct<SP_PROPCHANGE_PARAMS>(default(SizeT)))
            {
                ref SP_PROPCHANGE_PARAMS propchangeParams = ref pPropchangeParams.AsRef();
                if (stateChangeAction == DICS.DICS_ENABLE)
                {
                    propchangeParams.ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER));
                    propchangeParams.ClassInstallHeader.InstallFunction = DI_FUNCTION.DIF_PROPERTYCHANGE;
                    propchangeParams.StateChange = stateChangeAction;
                    propchangeParams.Scope = DICS_FLAG.DICS_FLAG_GLOBAL;
                    propchangeParams.HwProfile = 0;
                    if (SetupDiSetClassInstallParams(hDevInfo, pDevInfoData, pPropchangeParams, pPropchangeParams.Size))
                    {
                        SetupDiChangeState(hDevInfo, ref pDevInfoData.AsRef());
                    }
                    propchangeParams.ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER));
                    propchangeParams.ClassInstallHeader.InstallFunction = DI_FUNCTION.DIF_PROPERTYCHANGE;
                    propchangeParams.StateChange = stateChangeAction;
                    propchangeParams.Scope = DICS_FLAG.DICS_FLAG_CONFIGSPECIFIC;
                    propchangeParams.HwProfile = 0;
                }
                else
                {
                    propchangeParams.ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(typeof(SP_CLASSINSTALL_HEADER));
                    propchangeParams.ClassInstallHeader.InstallFunction = DI_FUNCTION.DIF_PROPERTYCHANGE;
                    propchangeParams.StateChange = stateChangeAction;
                    propchangeParams.Scope = DICS_FLAG.DICS_FLAG_CONFIGSPECIFIC;
                    propchangeParams.HwProfile = 0;
                }
                if (SetupDiSetClassInstallParams(hDevInfo, pDevInfoData, pPropchangeParams, pPropchangeParams.Size) && SetupDiChangeState(hDevInfo, ref pDevInfoData.AsRef()))
                {
                    SP_DEVINSTALL_PARAMS devInstallParams = StructHelper.InitWithSize<SP_DEVINSTALL_PARAMS>();
                    // A restart is reported when the device's install parameters after the change
                    // carry DI_NEEDRESTART or DI_NEEDREBOOT; if they cannot be read the flag stays
                    // false.
                    if (SetupDiGetDeviceInstallParams(hDevInfo, pDevInfoData, ref devInstallParams) && (devInstallParams.Flags & (DI_FLAGS.DI_NEEDRESTART | DI_FLAGS.DI_NEEDREBOOT)) != 0)
                    {
                        rebootRequired = true;
                    }
                    result = true;
                }
                return result;
            }
        }

        /// <summary>
        /// Opens the list of present devices of all classes and walks it until the first whose
        /// instance ID equals instanceId exactly, then runs the callback once. Returns false for an
        /// empty ID, an invalid list or no match, and the restart flag comes only from the
        /// callback.
        /// </summary>
        private bool EnumerateDevices(string instanceId, EnumCallback callback, out bool rebootRequired)
        {
            bool result = false;
            rebootRequired = false;
            if (instanceId.Length == 0)
            {
                return false;
            }
            using (var hDevInfo = SetupDiGetClassDevs(0, null, default(HWND), DIGCF.DIGCF_PRESENT | DIGCF.DIGCF_ALLCLASSES))
            {
                if (hDevInfo == INVALID_HANDLE_VALUE)
                {
                    return false;
                }

                SP_DEVINFO_DATA devInfoData = StructHelper.InitWithSize<SP_DEVINFO_DATA>();
                using SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData = new SafeCoTaskMemStruct<SP_DEVINFO_DATA>(ref devInfoData, default);
                // One unmanaged SP_DEVINFO_DATA buffer is refilled on each step, so the callback
                // receives the same pointer that holds the matching device.
                for (uint i = 0; SetupDiEnumDeviceInfo(hDevInfo, i, ref pDevInfoData.AsRef()); i++)
                {
                    string szInstanceId = GetDeviceInstanceId(hDevInfo, ref pDevInfoData.AsRef());
                    if (szInstanceId == instanceId)
                    {
                        result = callback(hDevInfo, pDevInfoData, out rebootRequired);
                        break;
                    }
                }

                SetupDiDestroyDeviceInfoList(hDevInfo);
                return result;
            }
        }

        /// <summary>
        /// Restarts a newly installed device by disabling it, pausing three seconds and enabling
        /// it; if either step fails the device is uninstalled with DIF_REMOVE. The restart
        /// requirement of both steps is combined.
        /// </summary>
        private bool AddDeviceCallback(HDEVINFO hDevInfo, SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData, out bool rebootRequired)
        {
            bool success;
            bool rebootRequiredPart2 = false;

            success = EnableDevice(DICS.DICS_DISABLE, hDevInfo, pDevInfoData, out bool rebootRequiredPart1);
            Thread.Sleep(3000);
            if (success)
            {
                success = EnableDevice(DICS.DICS_ENABLE, hDevInfo, pDevInfoData, out rebootRequiredPart2);
            }
            if (!success)
            {
                SetupDiCallClassInstaller(DI_FUNCTION.DIF_REMOVE, hDevInfo, pDevInfoData);
            }

            rebootRequired = rebootRequiredPart1 || rebootRequiredPart2;
            return success;
        }

        /// <summary>
        /// Order of steps: install the driver, pause, save the name and key under the new instance
        /// ID, then run the disable and enable cycle. Returns true only when both the install and
        /// the cycle succeed, and rebootRequired combines both stages.
        /// </summary>
        public bool AddDevice(string name, byte[] masterKey, string szInfFile, out bool rebootRequired)
        {
            var result = false;
            var rebootRequiredPart1 = false;
            var rebootRequiredPart2 = false;

            lock (guard)
            {
                // The reader model is picked by the last segment of a hardware ID appearing in the
                // name, so a name containing "ACR1555U" maps to ROOT\RALNONO\ACR1555U; a name
                // with no known model installs nothing and returns false.
                var hardwareId = hardwareIds.FirstOrDefault(x => name.Contains(x.Split('\\').Last()));
                if (hardwareId != null
                    && InstallRootEnumeratedDriver(szInfFile, hardwareId, out string szInstanceId, out rebootRequiredPart1))
                {
                    Thread.Sleep(3000);
                    ReaderRegistry.SaveRegistryValues(VENDOR, name, masterKey, szInstanceId);
                    result = EnumerateDevices(szInstanceId, AddDeviceCallback, out rebootRequiredPart2);
                }
            }
            rebootRequired = rebootRequiredPart1 || rebootRequiredPart2;
            return result;
        }

        /// <summary>
        /// Uninstalls the matched device with DIF_REMOVE and never reports a restart.
        /// </summary>
        private bool RemoveDeviceCallback(HDEVINFO hDevInfo, SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData, out bool rebootRequired)
        {
            bool success = SetupDiCallClassInstaller(DI_FUNCTION.DIF_REMOVE, hDevInfo, pDevInfoData);
            rebootRequired = false;
            return success;
        }

        public bool RemoveDevice(string instanceId, out bool rebootRequired)
        {
            bool result = false;
            rebootRequired = false;
            lock (guard)
            {
                result = EnumerateDevices(instanceId, RemoveDeviceCallback, out rebootRequired);
            }
            return result;
        }

        /// <summary>
        /// Creates a device information element of the INF's class, gives it the hardware ID,
        /// registers it as a root-enumerated device node and then installs the INF driver for that
        /// hardware ID. On success szInstanceId holds the new device's instance ID; on failure it
        /// stays empty and the registered node is removed.
        /// </summary>
        private bool InstallRootEnumeratedDriver(string szInfFile, string szHardwareId, out string szInstanceId, out bool rebootRequired)
        {
            bool result = true;
            rebootRequired = false;

            SP_DEVINFO_DATA devInfoData = StructHelper.InitWithSize<SP_DEVINFO_DATA>();
            using SafeCoTaskMemStruct<SP_DEVINFO_DATA> pDevInfoData = new SafeCoTaskMemStruct<SP_DEVINFO_DATA>(ref devInfoData, default);
            szInstanceId = "";

            if (!InitClassGUID(szInfFile))
            {
                return false;
            }

            using (var hDevInfo = SetupDiCreateDeviceInfoList(ref classGUID, default(HWND)))
            {
                if (hDevInfo == INVALID_HANDLE_VALUE)
                {
                    return false;
                }

                // DICD_GENERATE_ID lets SetupAPI build a unique instance ID from the class name
                // instead of using it as a full ID.
                if (!SetupDiCreateDeviceInfo(hDevInfo, className.ToString(), ref classGUID, null, default, DICD.DICD_GENERATE_ID, pDevInfoData))
                {
                    result = false;
                }
                else
                {
                    // The hardware ID is set before DIF_REGISTERDEVICE turns the in-memory element
                    // into a registered device node, so the driver install below can find the
                    // device by that ID.
                    using (SafeCoTaskMemString szHardwareIdStr = new SafeCoTaskMemString(szHardwareId, CharSet.Unicode))
                    {
                        // The hardware ID property is a multi-string list, which ends with an
                        // extra null character, so the buffer grows by one character to hold it.
                        szHardwareIdStr.Capacity = szHardwareIdStr.Capacity + 1;
                        if (!SetupDiSetDeviceRegistryProperty(hDevInfo,
                            ref pDevInfoData.AsRef(),
                            SPDRP.SPDRP_HARDWAREID,
                            szHardwareIdStr,
                            szHardwareIdStr.Size))
                        {
                            result = false;
                        }
                        else if (!SetupDiCallClassInstaller(DI_FUNCTION.DIF_REGISTERDEVICE, hDevInfo, pDevInfoData))
                        {
                            result = false;
                        }
                    }
                }

                if (result)
                {
                    // Installs the INF's driver on present devices whose hardware ID matches, and
                    // INSTALLFLAG_FORCE installs it even when a driver already in place ranks as a
                    // better match.
                    if (UpdateDriverForPlugAndPlayDevices(default,
                        szHardwareId,
                        szInfFile,
                        INSTALLFLAG.INSTALLFLAG_FORCE,
                        out rebootRequired))
                    {
                        szInstanceId = GetDeviceInstanceId(hDevInfo, ref pDevInfoData.AsRef());
                    }
                    else
                    {
                        result = false;
                        // The install's error code is saved before the cleanup call and restored
                        // after it, so the caller reads the install failure rather than the
                        // outcome of DIF_REMOVE.
                        var lastError = Kernel32.GetLastError();
                        SetupDiCallClassInstaller(DI_FUNCTION.DIF_REMOVE, hDevInfo, pDevInfoData);
                        Kernel32.SetLastError((uint)lastError);
                    }
                }
                // Destroying the list can change the last error, so it is saved and restored
                // around that call as well.
                var lastErr = Kernel32.GetLastError();
                SetupDiDestroyDeviceInfoList(hDevInfo);
                Kernel32.SetLastError((uint)lastErr);
                return result;
            }
        }
    }
}
