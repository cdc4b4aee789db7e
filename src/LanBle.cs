/*
 * Wraps the WinRT Bluetooth LE calls that the form uses. Scan starts an advertisement watcher
 * whose handler turns each advertised address into a device and raises OnScanUpdate. Connect opens
 * a device by its id, takes the service and both characteristics that the caller already found,
 * and enables notifications; after that the bytes of every notification are raised through OnRev.
 * Write and DisConnect work on the characteristics that a successful Connect stored, so Write
 * needs Connect to have returned 0 first, and DisConnect clears them again.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace PrineVan
{
    /// <summary>
    /// The program's wrapper of the Bluetooth LE API: scanning, connecting to the sensor's write and
    /// notify characteristics, writing to it and passing its notifications on.
    /// </summary>
    public class LanBle
    {
        private BluetoothLEAdvertisementWatcher watcher;
        private BluetoothLEDevice device;
        private GattDeviceService service;

        public GattCharacteristic WriteCharacteristic { get; private set; }
        public GattCharacteristic NotifyCharacteristic { get; private set; }

        /// <summary>Each device found while scanning.</summary>
        public event Action<BluetoothLEDevice> OnScanUpdate;

        /// <summary>Each notification received from the connected device.</summary>
        public event EventHandler<byte[]> OnRev;

        public void Scan()
        {
            watcher = new BluetoothLEAdvertisementWatcher();
            // Received fires once per advertisement, so a device that keeps advertising is
            // reported again on every round, and subscribers get whatever the address lookup
            // yields, null included.
            watcher.Received += async (sender, args) =>
            {
                OnScanUpdate?.Invoke(await BluetoothLEDevice.FromBluetoothAddressAsync(args.BluetoothAddress));
            };
            watcher.Start();
        }

        public void Stop()
        {
            watcher?.Stop();
        }

        /// <summary>Returns 0 once the device is open and its notifications come in.</summary>
        public async Task<int> Connect(string deviceId, GattDeviceService service, GattCharacteristic write, GattCharacteristic notify)
        {
            // A device that cannot be opened fails here, before any handler is attached, so
            // nothing needs undoing.
            device = await BluetoothLEDevice.FromIdAsync(deviceId);
            if (device == null)
            {
                return -1;
            }
            this.service = service;
            // The handler is attached before notifications are switched on, so a notification sent
            // right after the descriptor write still reaches OnRev.
            notify.ValueChanged += Notify_ValueChanged;
            var status = await notify.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
            if (status != GattCommunicationStatus.Success)
            {
                // Detaching on failure stops a later Connect with the same characteristic from
                // adding a second handler, which would raise each notification twice.
                notify.ValueChanged -= Notify_ValueChanged;
                return -1;
            }
            // The characteristics are kept only on success, so after a failed Connect they keep
            // their earlier values and Write still has nothing new to use.
            WriteCharacteristic = write;
            NotifyCharacteristic = notify;
            return 0;
        }

        private void Notify_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            OnRev?.Invoke(this, args.CharacteristicValue.ToArray());
        }

        public GattCommunicationStatus Write(byte[] data)
        {
            // Blocks the calling thread until the write completes, then returns its status;
            // WriteCharacteristic must have been set by a successful Connect.
            return WriteCharacteristic.WriteValueAsync(data.AsBuffer()).AsTask().Result;
        }

        public bool DisConnect()
        {
            // Detaching first means a later Connect can subscribe again without doubling OnRev;
            // the method returns true in every case.
            if (NotifyCharacteristic != null)
            {
                NotifyCharacteristic.ValueChanged -= Notify_ValueChanged;
            }
            service?.Dispose();
            device?.Dispose();
            service = null;
            device = null;
            WriteCharacteristic = null;
            NotifyCharacteristic = null;
            return true;
        }
    }
}
