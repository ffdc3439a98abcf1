/*
 * Stands in for the LibUsbDotNet package, which no registry here serves. The notifier watches the
 * bus folder: a device name that appears (created or renamed into place) is a DeviceArrival, one
 * that goes is a DeviceRemoveComplete, with the IDs read from the name. Other names, such as the
 * temporary ones a device binds under before it listens, are passed over.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; init; }
        public int IdProduct { get; init; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        public UsbDeviceNotifyInfo Device { get; init; }
        public EventType EventType { get; init; }
    }

    public interface IDeviceNotifier
    {
        bool Enabled { get; set; }
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier() => new BusDeviceNotifier();
    }

    class BusDeviceNotifier : IDeviceNotifier
    {
        readonly FileSystemWatcher watcher = new FileSystemWatcher(UsbDevice.PastaBarramento());

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public BusDeviceNotifier()
        {
            watcher.Created += (s, e) => Notify(e.Name, EventType.DeviceArrival);
            watcher.Renamed += (s, e) => Notify(e.Name, EventType.DeviceArrival);
            watcher.Deleted += (s, e) => Notify(e.Name, EventType.DeviceRemoveComplete);
            watcher.EnableRaisingEvents = true;
        }

        public bool Enabled
        {
            get => watcher.EnableRaisingEvents;
            set => watcher.EnableRaisingEvents = value;
        }

        void Notify(string name, EventType eventType)
        {
            var ids = Regex.Match(name, "^([0-9a-f]{4})-([0-9a-f]{4})$");
            if (ids.Success)
            {
                var device = new UsbDeviceNotifyInfo { IdVendor = Convert.ToInt32(ids.Groups[1].Value, 16), IdProduct = Convert.ToInt32(ids.Groups[2].Value, 16) };
                OnDeviceNotify?.Invoke(this, new DeviceNotifyEventArgs { Device = device, EventType = eventType });
            }
        }
    }
}
