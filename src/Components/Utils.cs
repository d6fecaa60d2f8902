using System;

namespace BluetoothReaderManagementTool.Components
{
    public static class Utils
    {
        /// <summary>"0A1B" gives { 0x0A, 0x1B }; two hex digits a byte.</summary>
        public static byte[] HexToBytes(string hex)
        {
            return Convert.FromHexString(hex);
        }
    }
}
