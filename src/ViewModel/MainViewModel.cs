/*
 * Keeps an observable list of readers, merged from two sources: BLE watcher reports arriving in
 * FoundCallback and registered entries read from the driver settings. Every change to the list
 * happens under readersLock, which is also handed to WPF collection synchronization so worker
 * threads can edit the bound list. The add and remove commands run on worker tasks. Adding a
 * non-HID reader registers it with the driver, with an encrypted master key when authentication is
 * on, while a HID reader only opens the Bluetooth settings. Removing unregisters every selected
 * row. Processing disables the commands and shows a wait cursor while a driver call runs.
 */
using BluetoothReaderManagementTool.Components;
using BluetoothReaderManagementTool.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace BluetoothReaderManagementTool.ViewModel
{
    public class MainViewModel : BaseClassPropertyChanged
    {
        public string AppVersion
        {
            get
            {
                string version = "";
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null)
                {
                    version = $"{v.Major}.{v.Minor}.{v.Build}";
                }
                return version;
            }
        }

        public ObservableCollection<BTReader> Readers { get; } = new ObservableCollection<BTReader>();

        /// <summary>
        /// Guards Readers, and binding reads take the same lock through
        /// EnableCollectionSynchronization. Monitor locks are reentrant, so nested methods below
        /// can take it again on the same thread.
        /// </summary>
        private readonly object readersLock = new object();

        /// <summary>
        /// -1 means no row. Each command's can-execute check compares it against Readers.Count, and
        /// the handlers set it back to -1.
        /// </summary>
        private int selectedReaderIndex = -1;

        /// <summary>
        /// Hex text that Utils.HexToBytes converts only when authentication is enabled and a device
        /// is added.
        /// </summary>
        private string aesKey = "41435231353535552D41312041757468";

        private readonly BLEDevice bleDevice = new BLEDevice();
        private readonly DriverUtils driverUtils = new DriverUtils();

        private bool processing;
        private bool isAuthenticationEnabled;

        private RelayCommand<object> addCommand;
        private RelayCommand<object> removeCommand;
        private RelayCommand<object> exitCommand;

        /// <summary>
        /// Full path of the driver INF, computed once and used for loading settings and for adding
        /// devices.
        /// </summary>
        private readonly string szInfFile;

        public MainViewModel()
        {
            szInfFile = GetDriverInfPath("acsble.inf");

            // This must run before the worker task below touches Readers, or cross-thread changes
            // to the bound collection would not be synchronized.
            BindingOperations.EnableCollectionSynchronization(Readers, readersLock);

            // Assigned before Refresh creates the watcher, so its reports reach FoundCallback.
            bleDevice.FoundCallback = FoundCallback;
            // Runs off the UI thread so the constructor returns at once. The watcher starts before
            // the registered entries load, so BLE rows may already exist and are merged by name.
            Task.Run(() =>
            {
                Refresh();
                LoadRegisteredReaders();
            });
        }

        /// <summary>
        /// For each driver entry, a row with the same name gets the entry's instance id and an
        /// Online or Offline state from the driver. With no such row, a new one is added with an
        /// empty firmware version, not HID and not selected. An empty list changes nothing.
        /// </summary>
        private void LoadRegisteredReaders()
        {
            List<DriverUtils.ReaderEntry> registered = driverUtils.LoadReaderSettings(szInfFile);
            if (registered.Count > 0)
            {
                lock (readersLock)
                {
                    foreach (DriverUtils.ReaderEntry e in registered)
                    {
                        // Name.Equals is an ordinal, case-sensitive comparison, and only the first
                        // row with the name is updated.
                        BTReader match = Readers.FirstOrDefault(r => r.Name.Equals(e.name));
                        BTReader.State status = (driverUtils.IsOnline(e.instanceId)) ? BTReader.State.Online : BTReader.State.Offline;
                        if (match != null)
                        {
                            match.InstanceId = e.instanceId;
                            match.Status = status;
                            UpdateReader(match);
                        }
                        else
                        {
                            AddReader(new BTReader(e.name, "", status, e.instanceId, false, false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drops the current watcher before creating a new one, so only one watcher is feeding
        /// FoundCallback.
        /// </summary>
        public void Refresh()
        {
            bleDevice.RemoveWatcher();
            bleDevice.CreateWatcher();
        }

        /// <summary>
        /// An empty instance id gives NotRegistered; otherwise connected gives Online and not
        /// connected gives Offline. For example, id "X" with connected false gives Offline.
        /// </summary>
        private BTReader CreateBTReader(BLEDevice.ReaderInfo readerInfo)
        {
            return new BTReader(
                readerInfo.name,
                readerInfo.fwVersion,
                (readerInfo.deviceInstanceId == "") ? BTReader.State.NotRegistered : (readerInfo.connected ? BTReader.State.Online : BTReader.State.Offline),
                readerInfo.deviceInstanceId,
                readerInfo.isHid,
                false
            );
        }

        /// <summary>
        /// present true means the reader was found or updated, false means it went away. Loss of
        /// an unknown name is ignored.
        /// </summary>
        private void FoundCallback(BLEDevice.ReaderInfo readerInfo, bool present)
        {
            lock (readersLock)
            {
                // Rows are matched by name only; the instance id plays no part in finding them.
                BTReader match = Readers.FirstOrDefault(reader => reader.Name.Equals(readerInfo.name));
                if (match == null)
                {
                    if (present)
                    {
                        AddReader(CreateBTReader(readerInfo));
                    }
                    return;
                }

                if (present)
                {
                    match.IsHid = readerInfo.isHid;
                    if (readerInfo.isHid)
                    {
                        match.Status = (readerInfo.deviceInstanceId == "") ? BTReader.State.NotRegistered : (readerInfo.connected ? BTReader.State.Online : BTReader.State.Offline);
                        match.InstanceId = readerInfo.deviceInstanceId;
                    }
                    else
                    {
                        // A non-HID reader that is reported as found counts as online whatever its
                        // connected flag says.
                        // A BLE find carries no instance id, so the row keeps the driver's.
                        match.Status = BTReader.State.Online;
                    }
                    UpdateReader(match);
                    return;
                }

                // A lost HID reader, or a lost row that was never registered, is dropped. A
                // registered non-HID row stays in the list as Offline.
                if (readerInfo.isHid || (match.Status == BTReader.State.NotRegistered))
                {
                    RemoveReader(match);
                }
                else
                {
                    match.Status = BTReader.State.Offline;
                    UpdateReader(match);
                }
            }
        }

        /// <summary>
        /// BTReader raises no change events, so the row is replaced with a clone to make the
        /// collection signal a change. Equality is by reference, so the argument must be the
        /// instance now in the list. Afterwards the list holds the clone, and the old reference is
        /// no longer found.
        /// </summary>
        private void UpdateReader(BTReader reader)
        {
            int idx = Readers.IndexOf(reader);
            if (idx != -1)
            {
                reader.Selected = Readers[idx].Selected;
                Readers[idx] = (BTReader)reader.Clone();
            }
        }

        private void AddReader(BTReader reader)
        {
            Readers.Add(reader);
        }

        private void RemoveReader(BTReader reader)
        {
            Readers.Remove(reader);
        }

        /// <summary>
        /// Enabled only while idle, with the index inside the list and the selected row
        /// NotRegistered.
        /// </summary>
        private bool AddCommandCanExecute(object param)
        {
            return (!this.Processing && this.SelectedReaderIndex != -1 && this.SelectedReaderIndex < Readers.Count && Readers[this.SelectedReaderIndex].Status == BTReader.State.NotRegistered);
        }

        private void AddCommandHandler(object param)
        {
            if (this.SelectedReaderIndex >= 0)
            {
                Task.Run(() =>
                {
                    lock (readersLock)
                    {
                        // The index is read again under the lock, because the list may have
                        // changed since CanExecute was evaluated; a row that went away is not added.
                        if (SelectedReaderIndex < 0 || SelectedReaderIndex >= Readers.Count) return;
                        BTReader reader = Readers[SelectedReaderIndex];
                        if (reader.Status == BTReader.State.NotRegistered)
                        {
                            // A HID reader is only sent to the system settings, without
                            // Processing, and returns before the selection index is reset.
                            if (reader.IsHid)
                            {
                                AddHidDevice();
                                return;
                            }
                            else
                            {
                                this.Processing = true;
                                if (AddDevice(reader))
                                {
                                    reader.Status = BTReader.State.Online;
                                    UpdateReader(reader);
                                }
                                this.Processing = false;
                            }
                        }
                        this.SelectedReaderIndex = -1;
                    }
                });
            }
        }
        public RelayCommand<object> AddCommand
        {
            // The command is built on first access and cached, so bindings always get the same
            // instance.
            get { return addCommand ?? (addCommand = new RelayCommand<object>(param => AddCommandHandler(param), param => AddCommandCanExecute(param))); }
        }

        /// <summary>
        /// Enabled only while idle, with the index inside the list and the row already registered,
        /// whether Online or Offline.
        /// </summary>
        private bool RemoveCommandCanExecute(object param)
        {
            return (!this.Processing && this.SelectedReaderIndex != -1 && this.SelectedReaderIndex < Readers.Count && Readers[this.SelectedReaderIndex].Status != BTReader.State.NotRegistered);
        }

        /// <summary>
        /// Acts on every row whose Selected flag is set, not only the row at SelectedReaderIndex,
        /// which only has to be valid to start.
        /// </summary>
        private void RemoveCommandHandler(object param)
        {
            if (this.SelectedReaderIndex >= 0)
            {
                Task.Run(() =>
                {
                    this.Processing = true;
                    lock (readersLock)
                    {
                        // The loop walks backwards so that RemoveReader does not shift rows it has
                        // yet to visit.
                        for (int i = Readers.Count - 1; i >= 0; i--)
                        {
                            BTReader reader = Readers[i];
                            if (reader.Selected)
                            {
                                // A row with no instance id skips the driver call through
                                // short-circuiting and is treated as removed.
                                if (reader.InstanceId == "" || RemoveDevice(reader))
                                {
                                    // A reader the BLE watcher still sees stays as NotRegistered
                                    // so it can be added again; an unseen one becomes Offline and
                                    // leaves the list.
                                    reader.Status = bleDevice.IsOnline(reader.Name) ? BTReader.State.NotRegistered : BTReader.State.Offline;
                                    reader.InstanceId = "";
                                    if (reader.Status == BTReader.State.Offline)
                                    {
                                        RemoveReader(reader);
                                    }
                                    else
                                    {
                                        UpdateReader(reader);
                                    }
                                }
                            }
                        }
                    }
                    this.Processing = false;
                    this.SelectedReaderIndex = -1;
                });
            }
        }
        public RelayCommand<object> RemoveCommand
        {
            get { return removeCommand ?? (removeCommand = new RelayCommand<object>(param => RemoveCommandHandler(param), param => RemoveCommandCanExecute(param))); }
        }

        private bool ExitCommandCanExecute(object param)
        {
            return (!this.Processing);
        }

        private void ExitCommandHandler(object param)
        {
            // The BLE device is disposed before the window closes.
            bleDevice.Dispose();
            Application.Current.MainWindow.Close();
        }
        public RelayCommand<object> ExitCommand
        {
            get { return exitCommand ?? (exitCommand = new RelayCommand<object>(param => ExitCommandHandler(param), param => ExitCommandCanExecute(param))); }
        }

        /// <summary>
        /// True while a driver add or remove runs; all three commands' can-execute checks read it.
        /// </summary>
        public bool Processing
        {
            get { return this.processing; }
            set
            {
                this.processing = value;
                this.OnPropertyChanged("Processing");
                // Processing is set from worker tasks, some holding readersLock, but the cursor
                // override must run on the UI thread, so the setter queues it there without
                // waiting: a UI thread waiting for readersLock cannot deadlock with it.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Mouse.OverrideCursor = value ? Cursors.Wait : null;
                });
            }
        }

        /// <summary>
        /// Decides whether AddDevice encrypts AesKey into a master key or sends an empty one.
        /// </summary>
        public bool IsAuthenticationEnabled
        {
            get { return this.isAuthenticationEnabled; }
            set { this.isAuthenticationEnabled = value; this.OnPropertyChanged("IsAuthenticationEnabled"); }
        }

        public int SelectedReaderIndex
        {
            get { return this.selectedReaderIndex; }
            set { this.selectedReaderIndex = value; this.OnPropertyChanged("SelectedReaderIndex"); }
        }

        public string AesKey
        {
            get
            {
                return this.aesKey;
            }
            set
            {
                // Stored in upper case; a null value throws here.
                this.aesKey = value.ToUpper();
                this.OnPropertyChanged("AesKey");
            }
        }

        public void ShowMessageBox(string message)
        {
            // Runs on a worker task so callers, some holding readersLock, do not block.
            // DefaultDesktopOnly shows the box without an owner window.
            Task.Run(() => MessageBox.Show(message, "Information", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly));
        }

        /// <summary>
        /// The path is based on the current directory, not the executable's folder. With D:\tool on
        /// 64-bit Windows it gives D:\tool\x64\ followed by the file name.
        /// </summary>
        private string GetDriverInfPath(string szInfFile)
        {
            string platformDir = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            string currDir = System.IO.Directory.GetCurrentDirectory();
            string szPath = currDir + "\\" + platformDir + "\\" + szInfFile;
            return szPath;
        }

        private void AddHidDevice()
        {
            try
            {
                // Opens the Windows Bluetooth settings page through the shell; a failure is only
                // written to the console.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Failed to open settings: " + ex.Message);
            }
        }

        private bool AddDevice(BTReader reader)
        {
            byte[] masterKey = Array.Empty<byte>();
            // The RSA key for the name is created before the driver call, whether or not the add
            // succeeds.
            RSAUtils.AddKey(reader.Name);
            if (this.IsAuthenticationEnabled)
            {
                masterKey = RSAUtils.EncryptMasterKey(reader.Name, Utils.HexToBytes(AesKey));
            }
            bool reboot;
            bool status = driverUtils.AddDevice(reader.Name, masterKey, szInfFile, out reboot);
            // The reboot notice is independent of success, so both it and a failure message may
            // appear.
            if (reboot)
            {
                ShowMessageBox("Reboot required");
            }
            if (status)
            {
                // Reloads the driver entries so the row gains its instance id. This re-enters
                // readersLock, which AddCommandHandler already holds on this thread.
                LoadRegisteredReaders();
            }
            else
            {
                ShowMessageBox("Add device failed");
            }
            return status;
        }

        private bool RemoveDevice(BTReader reader)
        {
            // The key is deleted first, even when the removal later fails.
            RSAUtils.DeleteKey(reader.Name);
            bool status;
            if (reader.IsHid)
            {
                // HID readers are removed through the BLE device by name; non-HID readers are
                // removed through the driver by instance id.
                status = bleDevice.RemoveHidDevice(reader.Name);
                if (status)
                {
                    ShowMessageBox("Removed HID device successful.  Please use RALNONO Keyboard Configuration Tool to configure the device to reader mode");
                    LaunchKeyboardConfigurationTool();
                }
                else
                {
                    ShowMessageBox("Remove HID device failed");
                }
            }
            else
            {
                status = driverUtils.RemoveDevice(reader.InstanceId, out bool reboot);
                if (reboot)
                {
                    ShowMessageBox("Reboot required");
                }
            }

            // A failed HID removal shows this message after the HID-specific one.
            if (!status)
            {
                ShowMessageBox("Remove device failed");
            }
            return status;
        }


        private void LaunchKeyboardConfigurationTool()
        {
            // A null result from LaunchFirstMatch means no match was launched, and the user is
            // asked to install the SDK.
            if (ProgramFilesLauncher.LaunchFirstMatch("Advanced Card Systems Ltd", "ACR15XXSeriesKeyboardConfigurationTool", null) == null)
            {
                ShowMessageBox("Please install the RALNONO ACR1555 Reader SDK");
            }
        }


        /// <summary>
        /// Writes the flag on the row object directly, without UpdateReader, so no replacement or
        /// redraw happens; RemoveCommandHandler reads it later. The item must be a BTReader or the
        /// cast throws.
        /// </summary>
        public void SetSelected(object item, bool selected)
        {
            BTReader r = (BTReader)item;
            if (selected != r.Selected)
            {
                r.Selected = selected;
            }
        }
    }
}
