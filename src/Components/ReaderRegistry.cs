using System;
using Microsoft.Win32;

namespace BluetoothReaderManagementTool.Components
{
    /// <summary>
    /// The settings that the driver reads for a reader device, in the device's own key under
    /// HKLM, keyed by its instance id.
    /// </summary>
    public static class ReaderRegistry
    {
        private static string GetKeyPath(string instanceId)
        {
            return @"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\Device Parameters";
        }

        public static void SaveRegistryValues(string vendor, string name, byte[] masterKey, string instanceId)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(GetKeyPath(instanceId)))
            {
                key.SetValue("Vendor", vendor);
                key.SetValue("Name", name);
                key.SetValue("MasterKey", masterKey, RegistryValueKind.Binary);
            }
        }

        /// <summary>True only when a name is stored for the device.</summary>
        public static bool GetRegistryValues(string instanceId, out byte[] masterKey, out string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetKeyPath(instanceId)))
            {
                masterKey = key?.GetValue("MasterKey") as byte[];
                name = key?.GetValue("Name") as string;
                return name != null;
            }
        }

        /// <summary>The driver sets Online to non-zero while the reader is connected.</summary>
        public static bool GetOnline(string instanceId)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GetKeyPath(instanceId)))
            {
                return Convert.ToInt64(key?.GetValue("Online") ?? 0) != 0;
            }
        }
    }
}
