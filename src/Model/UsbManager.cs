/*
 * Maintains an observable collection of Device objects for USB storage devices with vendor ID
 * 0x0483 and product ID 0xA1A1. RefreshDevices rebuilds the list from a full WMI walk from USB hub
 * to controller, storage entity, disk, partition and drive letter, while a WMI event watcher adds
 * or removes single devices as disk drives appear or vanish. Each thread doing this work registers
 * itself in a shared list, and IsBusy and IsBusyChanged report whether that list is non-empty. One
 * lock guards the device collection and the thread list, and Startup must be called before events
 * arrive or the timer handed to each Device ticks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Cyviria.MostraLog.Model
{
    internal sealed class UsbManager : IDisposable
    {
        /// <summary>
        /// Milliseconds between ticks of the timer each Device receives in Initialize.
        /// </summary>
        static readonly int StateRefreshInterval = 1000;
        /// <summary>
        /// Formats each ID as four uppercase hex digits, the form used inside Windows device
        /// instance IDs.
        /// </summary>
        static readonly string UsbDeviceId = string.Format("VID_{0}&PID_{1}", UsbVid.ToString("X4"), UsbPid.ToString("X4"));

        private const int UsbVid = 0x0483;
        private const int UsbPid = 0xa1a1;
        /// <summary>
        /// Volumes whose label contains this text, in any case, get AutoPlay cancelled while this
        /// manager's AutoPlay object is registered.
        /// </summary>
        private const string PreventAutoPlayVolumeName = "MOSTRA";

        private readonly object syncObject = new object();
        /// <summary>
        /// Threads currently in a refresh or event handler; a thread may appear more than once
        /// while nested, and IsBusy is true whenever the list is non-empty.
        /// </summary>
        private readonly List<Thread> eventThreads;

        private Timer pollingTimer;
        private ManagementEventWatcher eventWatcher;
        private AutoPlay autoplay;

        public event EventHandler IsBusyChanged;

        public UsbManager()
        {
            eventThreads = new List<Thread>();
            pollingTimer = new Timer { Interval = StateRefreshInterval };
            Devices = new ObservableCollection<Device>();
            Devices.CollectionChanged += Devices_CollectionChanged;

            // Polls WMI every 2 seconds for creation, deletion and modification of disk drives;
            // only creation and deletion are acted on.
            eventWatcher = new ManagementEventWatcher("SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_DiskDrive'");
            eventWatcher.EventArrived += EventWatcher_EventArrived;

            autoplay = new AutoPlay();
            autoplay.AddPreventAutoPlayLabel(PreventAutoPlayVolumeName);
        }

        public ObservableCollection<Device> Devices { get; private set; }

        public bool IsBusy
        {
            get
            {
                lock (syncObject)
                {
                    return eventThreads.Count > 0;
                }
            }
        }

        public void Dispose()
        {
            if (pollingTimer != null)
            {
                pollingTimer.Dispose();
                pollingTimer = null;
            }

            for (var i = Devices.Count - 1; i >= 0; i--)
            {
                Devices[i].Dispose();
                Devices.RemoveAt(i);
            }
            Devices.CollectionChanged -= Devices_CollectionChanged;

            lock (syncObject)
            {
                foreach (var thread in eventThreads)
                {
                    thread.Abort();
                }
                eventThreads.Clear();
            }

            if (eventWatcher != null)
            {
                eventWatcher.Stop();
                eventWatcher.EventArrived -= EventWatcher_EventArrived;
                eventWatcher.Dispose();
                eventWatcher = null;
            }
        }

        /// <summary>
        /// Until this runs after construction, no WMI events arrive and the timer given to devices
        /// does not tick.
        /// </summary>
        public void Startup()
        {
            eventWatcher.Start();
            pollingTimer.Start();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread, which counts as busy for the whole call, with
        /// IsBusyChanged raised before and after. Current devices are disposed and removed under
        /// the lock, then each connection found by the WMI walk goes through AddNewDevice, which
        /// skips a device an event may have added meanwhile.
        /// </summary>
        public void RefreshDevices()
        {
            RegisterCurrentThread();
            OnIsBusyChanged();
            try
            {
                lock (syncObject)
                {
                    for (var i = Devices.Count - 1; i >= 0; i--)
                    {
                        Devices[i].Dispose();
                        Devices.RemoveAt(i);
                    }
                }

                foreach (Tuple<string, string, string> connection in GetMostraLogConnections())
                {
                    AddNewDevice(connection.Item1, connection.Item2, connection.Item3);
                }
            }
            finally
            {
                UnregisterCurrentThread();
                OnIsBusyChanged();
            }
        }

        /// <summary>
        /// Lazy iterator: the WMI queries run as the caller enumerates, and each using block
        /// disposes its collection when enumeration leaves it. For each matching hub, the hub's
        /// serial number is taken from its device ID and only USBSTOR entities under its
        /// controllers whose serial starts with it are kept.
        /// </summary>
        private static IEnumerable<Tuple<string, string, string>> GetMostraLogConnections()
        {
            using (var usbSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_USBHub WHERE DeviceID LIKE '%" + UsbDeviceId + "%'")) // device instance id like 'USB\\VID_0483&PID_A1A1%'
            using(var usbDevices = usbSearcher.Get())
            foreach (ManagementObject usbHub in usbDevices)
            {
                var usbDeviceId = (string) usbHub.Properties["DeviceID"].Value;
                var deviceSn = GetSerialNumberFromDeviceId(usbDeviceId);

                using (var controllerCollection = usbHub.GetRelated("Win32_USBController"))
                foreach (ManagementObject usbController in controllerCollection)
                {
                    var pnpDeviceId = (string) usbController.Properties["PNPDeviceID"].Value;

                    using (var storageCollection = usbController.GetRelated("Win32_PnPEntity"))
                    foreach (ManagementObject storageObject in storageCollection)
                    {
                        var storageDeviceId = (string) storageObject.Properties["DeviceID"].Value;

                        if (!storageDeviceId.StartsWith("USBSTOR")) // a bit hackish...
                            continue;

                        var testDeviceSn = GetSerialNumberFromDeviceId(storageDeviceId);

                        // Example: hub ID USB\VID_0483&PID_A1A1\ABC123 gives ABC123, and storage
                        // ID USBSTOR\DISK&VEN_X\ABC123&0 gives ABC123&0, which starts with it and
                        // is kept.
                        if (!testDeviceSn.StartsWith(deviceSn))
                            continue;

                        var info = GetDevicePathAndDriveLetterForUsbDeviceId(storageDeviceId);
                        if (info != null)
                        {
                            yield return new Tuple<string, string, string>(storageDeviceId, info.Item1, info.Item2);
                        }                        
                    }
                }
            }
        }

        /// <summary>
        /// Takes the third backslash-separated part; an ID without exactly three parts, or with an
        /// empty third part, gives an empty string.
        /// </summary>
        private static string GetSerialNumberFromDeviceId(string deviceId)
        {
            var splitted = deviceId.Split('\\');
            if (splitted.Length != 3 || splitted[2].Length == 0)
                return string.Empty;
            return splitted[2];
        }

        private static Tuple<string, string> GetDevicePathAndDriveLetterForUsbDeviceId(string usbDeviceId)
        {
            // Escapes backslashes and single quotes for the WQL string literal, so USBSTOR\DISK
            // becomes USBSTOR\\DISK in the query.
            usbDeviceId = usbDeviceId.Replace("\\", "\\\\").Replace("'", "\\'");

            using (var diskSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE PNPDeviceID = '" + usbDeviceId + "'"))
            using(var diskCollection = diskSearcher.Get())
            {
                try
                {
                    // First throws when no disk matches, and the catch below turns that into null;
                    // the same holds for a partition with no logical disk.
                    var diskObject = diskCollection.OfType<ManagementObject>().First();

                    var path = diskObject.Path.ToString();
                    // The object path doubles each backslash of DeviceID, so a path ending in
                    // Win32_DiskDrive.DeviceID="\\\\.\\PHYSICALDRIVE1" captures PHYSICALDRIVE1 and
                    // yields the device path \\.\PHYSICALDRIVE1.
                    var matches = Regex.Match(path, @"Win32_DiskDrive.DeviceID=""\\\\\\\\\.\\\\(.+)""$");
                    if (!matches.Success)
                        return null;

                    var devicePath = @"\\.\" + matches.Groups[1].Value;

                    using (var partitionCollection = diskObject.GetRelated("Win32_DiskPartition"))
                    {
                        // Only the first partition and its first logical disk are used; a disk
                        // with no partition gives null.
                        var partitionObject = partitionCollection.OfType<ManagementObject>().FirstOrDefault();
                        if (partitionObject == null)
                            return null;

                        using (var volumeCollection = partitionObject.GetRelated("Win32_LogicalDisk"))
                        {
                            var volumeObject = volumeCollection.OfType<ManagementObject>().First();
                            var driveLetter = (string)volumeObject.Properties["Name"].Value;
                            return new Tuple<string, string>(devicePath, driveLetter);
                        }
                    }
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the PNPDeviceID of the event's TargetInstance only when its InterfaceType is
        /// USB; other interfaces, a missing instance or any exception give null.
        /// </summary>
        private static string GetUsbDeviceId(ManagementBaseObject eventInstance)
        {
            try
            {
                var baseObject = eventInstance.Properties["TargetInstance"].Value as ManagementBaseObject;

                if (baseObject != null)
                {
                    if ((string)baseObject.Properties["InterfaceType"].Value == "USB")
                    {
                        return (string) baseObject.Properties["PNPDeviceID"].Value;
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Disposes devices removed or replaced in the collection, so RemoveAt alone releases a
        /// device; other actions dispose nothing.
        /// </summary>
        private void Devices_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Replace)
            {
                foreach (Device item in e.OldItems)
                {
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Initialize runs outside the lock with the shared polling timer, and a device whose
        /// Initialize returns false is disposed as well. IsBusyChanged is not raised here; the
        /// callers raise it.
        /// </summary>
        private void AddNewDevice(string pnpDeviceId, string devicePath, string driveLetter)
        {
            var device = new Device(pnpDeviceId, devicePath, driveLetter);

            RegisterCurrentThread();
            try
            {
                // The lock covers only the duplicate check and the add, so a device reported by
                // both refresh and an event is added once. The losing instance is disposed.
                if (device.Initialize(pollingTimer))
                {
                    lock (syncObject)
                    {
                        if (!Devices.Any(d => d.PnPDeviceId == pnpDeviceId))
                        {
                            Devices.Add(device);
                            return;
                        }
                    }
                }
                device.Dispose();
            }
            finally
            {
                UnregisterCurrentThread();
            }
        }
                    
        /// <summary>
        /// List.Remove takes out only one occurrence, so each nested register and unregister pair
        /// balances.
        /// </summary>
        private void UnregisterCurrentThread()
        {
            lock (syncObject)
            {
                eventThreads.Remove(Thread.CurrentThread);
            }
        }

        private void RegisterCurrentThread()
        {
            lock (syncObject)
            {
                // A thread registers once per caller, so AddNewDevice inside a refresh or an event
                // leaves it registered until the outer caller unregisters.
                eventThreads.Add(Thread.CurrentThread);
            }
        }

        /// <summary>
        /// Removes every device with this PnP ID, walking backwards so indexes stay valid.
        /// </summary>
        private void RemoveDevice(string deviceId)
        {
            lock (syncObject)
            {
                for (int i = Devices.Count - 1; i >= 0; i--)
                {
                    if (Devices[i].PnPDeviceId == deviceId)
                    {
                        // This will cause a collection changed, causing the device to be disposed.
                        Devices.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a WMI thread. Creation events look up device path and drive letter and add the
        /// device, deletion events remove it by PnP ID, and modification events and non-USB drives
        /// are ignored. Exceptions are swallowed, and the busy registration is cleared in finally
        /// on every path.
        /// </summary>
        private void EventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            RegisterCurrentThread();
            OnIsBusyChanged();
            try
            {
                var pnpDeviceId = GetUsbDeviceId(e.NewEvent);
                if (!string.IsNullOrEmpty(pnpDeviceId))
                {
                    if (e.NewEvent.ClassPath.ClassName == "__InstanceCreationEvent")
                    {
                        var deviceInfo = GetDevicePathAndDriveLetterForUsbDeviceId(pnpDeviceId);

                        if (deviceInfo != null)
                        {
                            AddNewDevice(pnpDeviceId, deviceInfo.Item1, deviceInfo.Item2);
                        }
                    }
                    else if (e.NewEvent.ClassPath.ClassName == "__InstanceDeletionEvent")
                    {
                        RemoveDevice(pnpDeviceId);
                    }
                }
            }
            catch
            {
                // Do nothing.
            }
            finally
            {
                UnregisterCurrentThread();
                OnIsBusyChanged();
            }
        }

        private void OnIsBusyChanged()
        {
            // Copying the delegate first keeps a concurrent unsubscribe from nulling it between
            // the check and the call; handlers run on whichever thread changed the busy state.
            var handler = IsBusyChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
