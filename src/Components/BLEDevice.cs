/*
 * Keeps a shared list of nearby readers, fed from two sources: Bluetooth LE advertisements caught
 * by a passive watcher, and a repeated device-interface query. A single-slot semaphore guards the
 * list, and entries from both sources are matched by device name. CreateWatcher sets up the
 * watcher and starts a background loop. Each second the loop runs EnumerateHIDDevices, restarts
 * the watcher if it is not running, and drops entries not seen for eight seconds. Each addition,
 * change or removal is reported through FoundCallback. RemoveHidDevice unpairs a device by name
 * and clears its instance id, so the next enumeration links it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Vanara.PInvoke;
using Windows.Security.Cryptography;

namespace BluetoothReaderManagementTool.Components {
    public partial class BLEDevice: IDisposable
    {
        // Find services over BLE:
        //      bluetoothctl
        //      devices
        //      connect _DEVICE_ADDRESS_
        //      menu gatt
        //      list-attributes _DEVICE_ADDRESS_


        // "Device Information" => 0x180A
        // https://www.bluetooth.com/specifications/assigned-numbers/service-discovery/
        private readonly Guid serviceDeviceInformationGuid = Guid.Parse("0000180a-0000-1000-8000-00805f9b34fb");

        // "Firmware Revision String" => 0x2A26
        // https://www.bluetooth.com/specifications/assigned-numbers/service-discovery/
        private readonly Guid characteristicFirmwareRevisionGuid = Guid.Parse("00002a26-0000-1000-8000-00805f9b34fb");

        // "HID over GATT Profile" => 0x1812
        // https://www.bluetooth.com/specifications/assigned-numbers/service-discovery/
        private readonly Guid serviceHidGuid = Guid.Parse("00001812-0000-1000-8000-00805f9b34fb");
        
        /// <summary>
        /// Receives a copy of the reader's entry and a flag: true when it is added or changed,
        /// false when it is removed. It runs on a thread-pool task, so separate calls may overlap
        /// or arrive out of order.
        /// </summary>
        public Action<ReaderInfo, bool> FoundCallback;

        /** Names of supported readers. */
        private readonly string[] readerNames = { "ACR1555U-A1" };

        /** Currently known readers. */
        private readonly List<ReaderInfo> readers = new List<ReaderInfo>();

        /** Semaphore to control readers list updates. */
        private readonly SemaphoreSlim readersLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Stops Dispose from doing its work twice.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Null means no watcher exists, and CreateWatcher and RemoveWatcher both branch on that.
        /// The background loop also reads it on every pass.
        /// </summary>
        private BluetoothLEAdvertisementWatcher watcher;

        /// <summary>
        /// StartTimer sets both fields, and the loop itself sets them back to null as it exits.
        /// </summary>
        private CancellationTokenSource timerTokenSource;
        private Task timerTask;

        /** Remove readers from list which has not been seen within some time. */
        public void RemoveOldReaders()
        {
            // The time is sampled once so every entry is measured against the same instant. For
            // example, an entry last seen 8.5 s ago is removed and reported false, while one seen
            // 7.9 s ago stays.
            long currentTicks = DateTime.Now.Ticks;

            // This is a blocking wait, because the method runs on the loop's thread-pool thread
            // rather than in async code.
            readersLock.Wait();
            readers.RemoveAll(r =>
            {
                // Advertisements and enumeration both refresh lastSeen. The loop runs about once a
                // second, so an entry goes a little over eight seconds after its last sighting.
                bool isOld = TimeSpan.FromTicks((currentTicks - r.lastSeen)).TotalSeconds >= 8;
                if (isOld) CallbackHandler(r, false);
                return (isOld);
            });
            readersLock.Release();
        }

        public bool IsOnline(string deviceName)
        {
            readersLock.Wait();
            // FirstOrDefault on a struct list returns a default ReaderInfo whose name is null when
            // nothing matches, so the null check below means not found.
            ReaderInfo ri = readers.FirstOrDefault( r => r.name == deviceName);
            readersLock.Release();
            return (ri.name != null);
        }

        private void StartTimer()
        {
            // Created before the loop starts, so RemoveWatcher always finds the token to cancel.
            timerTokenSource = new CancellationTokenSource();
            timerTask = Task.Run(async () =>
            {
                {
                    // Cancel signals this handle. WaitOne(1000) then returns true and ends the
                    // loop; otherwise it times out after a second and the body runs again. The
                    // body always runs at least once.
                    WaitHandle waitHandle = timerTokenSource.Token.WaitHandle;
                    do
                    {
                        await EnumerateHIDDevices();

                        // Any status other than Started, including a fresh watcher that was never
                        // started, gets a Start attempt here. Any exception is ignored and the
                        // next pass tries again.
                        if (watcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
                        {
                            try
                            {
                                watcher.Start();
                            }
                            catch
                            {
                            }
                        }

                        RemoveOldReaders();
                    } while (!waitHandle.WaitOne(1000));  // timeout 1 second.
                }

                // This cleanup runs inside the task, so the Wait in RemoveWatcher returns only
                // after both fields are null.
                timerTokenSource.Dispose();
                timerTokenSource = null;

                timerTask = null;
            });
        }

        /// <summary>
        /// Ends the one-second loop and waits for it, so that two loops never share
        /// timerTokenSource, then stops the watcher; the next CreateWatcher builds a fresh one.
        /// Known readers stay.
        /// </summary>
        public void RemoveWatcher()
        {
            if (watcher != null)
            {
                // The task is copied before cancelling because the loop sets timerTask to null as
                // it finishes.
                Task loop = timerTask;
                timerTokenSource?.Cancel();
                // This blocks the caller until the current pass, possibly including an
                // enumeration, has finished.
                loop?.Wait();

                watcher.Stop();
                watcher.Received -= Watcher_Received;
                watcher = null;
            }
        }

        public void CreateWatcher()
        {
            // Does nothing when a watcher exists, so repeated calls do not start a second loop.
            if (watcher == null)
            {
                // Create watcher.
                watcher = new BluetoothLEAdvertisementWatcher()
                {
                    ScanningMode = BluetoothLEScanningMode.Passive
                };

                // Only advertisements that pass this local-name filter reach Watcher_Received,
                // which checks the name again against readerNames.
                watcher.AdvertisementFilter.Advertisement.LocalName = "ACR";
                // A device counts as in range at -70 dBm or stronger. It counts as out of range
                // only after staying below -75 dBm for two seconds. The gap between the thresholds
                // keeps a signal near one value from flipping back and forth.
                watcher.SignalStrengthFilter.InRangeThresholdInDBm = -70;
                watcher.SignalStrengthFilter.OutOfRangeThresholdInDBm = -75;
                watcher.SignalStrengthFilter.OutOfRangeTimeout = TimeSpan.FromMilliseconds(2000);

                // The handler is attached before StartTimer, and the watcher is first started by
                // the loop's first pass.
                watcher.Received += Watcher_Received;

                StartTimer();
            }
        }

        /// <summary>
        /// Returns an empty array when the read does not succeed, which the caller decodes to an
        /// empty string.
        /// </summary>
        private async Task<byte[]> GetCharacteristicValue(GattCharacteristic characteristic)
        {
            byte[] value = Array.Empty<byte>();

            // Read the value from the device.
            GattReadResult result = await characteristic.ReadValueAsync();
            if (result.Status == GattCommunicationStatus.Success)
            {
                CryptographicBuffer.CopyToByteArray(result.Value, out value);
            }

            return (value);
        }

        /// <summary>
        /// Returns the result's list as is; the caller's try/catch handles any exception.
        /// </summary>
        private async Task<IReadOnlyList<GattCharacteristic>> GetCharacteristics(GattDeviceService service)
        {
            GattCharacteristicsResult result = await service.GetCharacteristicsAsync();
            return (result.Characteristics);
        }

        private async Task<IReadOnlyList<GattDeviceService>> GetServices(BluetoothLEDevice device)
        {
            GattDeviceServicesResult result = await device.GetGattServicesAsync();
            return (result.Services);
        }

        /// <summary>
        /// A value type, so list entries are read into a local, changed, and written back by index.
        /// </summary>
        public struct ReaderInfo
        {
            /// <summary>
            /// Key used to match advertisement entries, enumerated interfaces and caller lookups,
            /// always compared exactly.
            /// </summary>
            public string name;
            public string fwVersion;
            /// <summary>
            /// Empty until linked to an enumerated device interface, then stored upper-cased.
            /// </summary>
            public string deviceInstanceId;
            public bool isHid;
            /// <summary>
            /// Enumerated entries take this from InterfaceEnabled; entries created from
            /// advertisements start as true.
            /// </summary>
            public bool connected;
            public long lastSeen;
        }

        /// <summary>
        /// Opens the device by address and lists its GATT services. If the HID service is present
        /// it only sets isHid. Otherwise it reads the firmware revision characteristic of the
        /// device-information service and decodes it as UTF-8. Single throws when the service or
        /// characteristic is missing or duplicated. The catch then leaves fwVersion empty and isHid
        /// false, but the name is still returned.
        /// </summary>
        private async Task<ReaderInfo> GetReaderInfo(ulong bluetoothAddress)
        {
            string fwVersion = "";
            bool isHid = false;

            // The using block disposes the device after the return value, including its name, has
            // been built.
            using (BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress))
            {
                if (device != null)
                {
                    try
                    {
                        // Check for HID over GATT service.
                        {
                            IReadOnlyList<GattDeviceService> services = await GetServices(device);

                            if (services.FirstOrDefault(s => s.Uuid == serviceHidGuid) != null)
                            {
                                isHid = true;
                            }
                            else
                            {
                                // Retrieve version in device information.
                                {
                                    GattDeviceService service = services.Single(s => s.Uuid == serviceDeviceInformationGuid);
                                    try
                                    {
                                        IReadOnlyList<GattCharacteristic> characteristics = await GetCharacteristics(service);
                                        GattCharacteristic c = characteristics.Single(ch => ch.Uuid == characteristicFirmwareRevisionGuid);
                                        byte[] value = await GetCharacteristicValue(c);
                                        fwVersion = System.Text.Encoding.UTF8.GetString(value);
                                    }
                                    finally
                                    {
                                        // The information service is disposed whether or not the
                                        // firmware read succeeds.
                                        service?.Dispose();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // deviceInstanceId is empty here. EnumerateHIDDevices treats an empty id as not
                // yet linked to an input device and fills it in. A device that could not be
                // opened gives a null name, which Watcher_Received does not add.
                return new ReaderInfo { name = device?.Name, fwVersion = fwVersion, deviceInstanceId = "", isHid = isHid, connected = true, lastSeen = DateTime.Now.Ticks };
            }
        }

        /// <summary>
        /// This event handler holds the semaphore across GetReaderInfo's GATT awaits, so
        /// enumeration, ageing and other advertisements wait for it. A repeat advertisement from a
        /// reader being added therefore finds it in the list instead of adding it twice.
        /// </summary>
        private async void Watcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            string name = args.Advertisement.LocalName;

            await readersLock.WaitAsync();
            try
            { 
                // The advertised local name is compared exactly with stored names, which for these
                // entries come from the device's own Name.
                int readerIdx = readers.FindIndex(readerInfo => readerInfo.name == name);

                if (readerIdx != -1)
                {
                    // Update time seen.
                    ReaderInfo ri = readers[readerIdx];
                    ri.lastSeen = DateTime.Now.Ticks;
                    // Writes the changed copy back; changing ri alone would leave the list
                    // untouched.
                    readers[readerIdx] = ri;
                }
                else
                {
                    // Check if name of advertised device is a valid reader.
                    bool isValidReader = readerNames.FirstOrDefault(validName => name.Contains(validName)) != null;

                    // Matching is by substring, so any advertised name that contains an entry of
                    // readerNames is accepted.
                    if (isValidReader)
                    {
                        ReaderInfo readerInfo = await GetReaderInfo(args.BluetoothAddress);

                        // A null name means the device could not be opened, so nothing is stored
                        // and a later advertisement tries again.
                        if (readerInfo.name != null)
                        {
                            readers.Add(readerInfo);

                            CallbackHandler(readerInfo, true);
                        }
                    }
                }
            }
            finally
            {
                readersLock.Release();
            }
        }

        public async Task EnumerateHIDDevices()
        {
            // The query runs before the semaphore is taken, so other list users are not blocked
            // while it runs.
            DeviceInformationCollection devices = await DeviceInformation.FindAllAsync("System.Devices.InterfaceClassGuid:=\"{4d1e55b2-f16f-11cf-88cb-001111000030}\"");

            await readersLock.WaitAsync();
            try
            {
                // Iterating backwards keeps RemoveAt from skipping the next element. Only linked
                // HID entries missing from the device list are removed, each reported as dropped.
                for (int i = readers.Count-1; i >= 0; i--)
                {
                    // Only entries linked to an interface are candidates here; advertisement-only
                    // entries age out through RemoveOldReaders.
                    if (readers[i].isHid && readers[i].deviceInstanceId != "")
                    {
                        if (devices.FirstOrDefault(d => d.Name == readers[i].name) == null)
                        {
                            CallbackHandler(readers[i], false);
                            readers.RemoveAt(i);
                        }
                    }
                }

                foreach (DeviceInformation device in devices)
                {
                    int readerIdx = readers.FindIndex(readerInfo => readerInfo.name == device.Name);

                    // A missing instance id becomes an empty string, which counts as not linked.
                    string deviceInstanceId = ((string)device.Properties["System.Devices.DeviceInstanceId"])?.ToUpper() ?? "";
                    // A missing InterfaceEnabled property counts as disconnected.
                    bool connected = ((bool?)device.Properties["System.Devices.InterfaceEnabled"]).GetValueOrDefault();

                    if (readerIdx != -1)
                    {
                        // Update time seen.
                        ReaderInfo ri = readers[readerIdx];
                        // Only an unlinked entry takes the id; once linked, the stored id is kept.
                        bool changed = ri.deviceInstanceId == "";

                        bool stateChanged = (ri.connected != connected);

                        // A matched entry becomes HID even if its advertisement lookup set isHid
                        // to false.
                        ri.isHid = true;
                        ri.connected = connected;
                        ri.lastSeen = DateTime.Now.Ticks;
                        if (changed)
                        {
                            ri.deviceInstanceId = deviceInstanceId;
                        }
                        readers[readerIdx] = ri;

                        // Reports only linking or connection changes. For example, an unlinked
                        // entry found enabled gives one report, and the next second, with nothing
                        // changed, gives none.
                        if (changed || stateChanged)
                        {
                            CallbackHandler(ri, true);
                        }
                    }
                    else
                    {
                        // Check if name of advertised device is a valid reader.
                        bool isValidReader = (readerNames.FirstOrDefault(validName => device.Name.Contains(validName)) != null);

                        if (isValidReader)
                        {
                            // Entries created here have no firmware version, since no GATT read is
                            // made for them.
                            ReaderInfo ri = new ReaderInfo() { name = device.Name, fwVersion = "", deviceInstanceId = deviceInstanceId, isHid = true, connected = connected, lastSeen = DateTime.Now.Ticks };

                            readers.Add(ri);

                            CallbackHandler(ri, true);
                        }
                    }
                }
            }
            finally
            {
                readersLock.Release();
            }
        }

        /// <summary>
        /// Searches paired LE devices for the first name that matches without regard to case, then
        /// asks for unpairing. It returns true only for the Unpaired status. A device not found,
        /// any other status, or an exception gives false, and each outcome is written to the
        /// console.
        /// </summary>
        static async Task<bool> UnpairBleKeyboardAsync(string deviceName)
        {
            bool unpaired = false;
            
            try
            {
                // Find paired Bluetooth devices
                var pairedDevices = await DeviceInformation.FindAllAsync(
                    BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));
                
                DeviceInformation deviceToUnpair = null;
                foreach (var device in pairedDevices)
                {
                    if (device.Name.Equals(deviceName, StringComparison.OrdinalIgnoreCase))
                    {
                        deviceToUnpair = device;
                        break;
                    }
                }
                
                if (deviceToUnpair == null)
                {
                    Console.WriteLine($"Device '{deviceName}' not found among paired devices");
                    return unpaired;
                }
                
                Console.WriteLine($"Attempting to unpair device '{deviceName}'...");
                
                // Use WinRT pairing API
                DeviceUnpairingResult unpairResult = await deviceToUnpair.Pairing.UnpairAsync();
                
                Console.WriteLine($"Unpairing result status: {unpairResult.Status}");
                
                // AlreadyUnpaired and the other non-Unpaired statuses count as failure here.
                if (unpairResult.Status == DeviceUnpairingResultStatus.Unpaired)
                {
                    Console.WriteLine($"Device '{deviceName}' successfully unpaired and removed");
                    unpaired = true;
                }
                else
                {
                    Console.WriteLine($"Failed to unpair device. Status: {unpairResult.Status}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unpairing error: {ex.Message}");
            }
            
            return unpaired;
        }

        /// <summary>
        /// Blocks until unpairing finishes. On success the entry is kept with its instance id
        /// cleared, so the removal pass skips it and the next enumeration links it again if the
        /// interface is still listed. The change is reported as present.
        /// </summary>
        public bool RemoveHidDevice(string readerName)
        {
            bool success = UnpairBleKeyboardAsync(readerName).Result;
            if (success)
            {
                try
                {
                    readersLock.Wait();
                    ReaderInfo ri = readers.FirstOrDefault(r => r.name == readerName);
                    if (ri.name != null)
                    {
                        // IndexOf compares structs field by field, so it finds the entry just read
                        // unless an identical earlier one exists.
                        int i = readers.IndexOf(ri);
                        ri.deviceInstanceId = "";
                        readers[i] = ri;
                        CallbackHandler(ri, true);
                    }
                    readersLock.Release();
                }
                catch
                {
                    Console.WriteLine("Failed to remove device");
                }
            }
            return success;
        }

        /// <summary>
        /// Runs the callback on the thread pool, so it never executes while the caller holds the
        /// semaphore. It receives a copy of the struct.
        /// </summary>
        private void CallbackHandler(ReaderInfo readerInfo, bool present)
        {
            Task.Run(() =>
            { 
                FoundCallback?.Invoke(readerInfo, present);
            });
        }

        /// <summary>
        /// With disposing false the watcher is left alone and the object is only marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (!disposed) {
                if (disposing) {
                    RemoveWatcher();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Calls RemoveWatcher through Dispose(true), stopping the loop and watcher, then skips
        /// finalization for this object.
        /// </summary>
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
