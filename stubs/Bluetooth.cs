// Stand-in for the Windows Runtime Bluetooth LE API (Windows.Foundation, Windows.Storage.Streams,
// Windows.Devices.Bluetooth and its Advertisement and GenericAttributeProfile namespaces), which Mono
// lacks. Its radio is the setting PRINEVAN_BLE_SENSORS, "name=host:port" entries separated by commas:
// each entry is a sensor that advertises its name. A device's GATT link is a TCP link to its address;
// each message on it, either way, is a 4-byte big-endian length followed by that many bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { get; set; }
        T GetResults();
    }

    internal class AsyncOperation<T> : IAsyncOperation<T>
    {
        internal readonly Task<T> Task;
        private AsyncOperationCompletedHandler<T> completed;

        internal AsyncOperation(Func<T> work)
        {
            Task = System.Threading.Tasks.Task.Run(work);
        }

        // As in WinRT, a handler set on an operation that has already finished runs at once.
        public AsyncOperationCompletedHandler<T> Completed
        {
            get => completed;
            set
            {
                completed = value;
                Task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed),
                    TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        public T GetResults() => Task.Result;
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Works only on this stub's own AsyncOperation and throws an InvalidCastException on any
        /// other implementation, whereas the library's AsTask accepts any IAsyncOperation.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation) => ((AsyncOperation<T>)operation).Task;

        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> operation) => operation.AsTask().GetAwaiter();
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal byte[] Bytes;
        public uint Length => (uint)Bytes.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer { Bytes = source };

        /// <summary>
        /// Accepts only buffers made by this stub's AsBuffer, whereas the library copies the bytes
        /// out of any IBuffer.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => ((ByteBuffer)source).Bytes.ToArray();
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public class BluetoothDeviceId
    {
        public string Id { get; internal set; }
    }

    public class BluetoothLEDevice : IDisposable
    {
        private TcpClient link;
        private GattCharacteristic notify;

        private BluetoothLEDevice(string name, string address)
        {
            Name = name;
            DeviceId = address;
            BluetoothDeviceId = new BluetoothDeviceId { Id = address };
        }

        public string Name { get; }
        public string DeviceId { get; }
        public BluetoothDeviceId BluetoothDeviceId { get; }

        // The sensors that the radio reaches: (name, "host:port") for each entry of the setting.
        internal static List<string[]> Sensors() =>
            (Environment.GetEnvironmentVariable("PRINEVAN_BLE_SENSORS") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(entry => entry.Trim().Split('=')).Where(pair => pair.Length == 2).ToList();

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId) =>
            new AsyncOperation<BluetoothLEDevice>(() => Sensors().Where(s => s[1] == deviceId)
                .Select(s => new BluetoothLEDevice(s[0], s[1])).FirstOrDefault());

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
            new AsyncOperation<BluetoothLEDevice>(() => Sensors().Skip((int)bluetoothAddress - 1)
                .Select(s => new BluetoothLEDevice(s[0], s[1])).FirstOrDefault());

        // Discovering the services connects: Generic Access, Device Information and FFF0, which holds
        // the notify characteristic first and the write characteristic second.
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
            new AsyncOperation<GattDeviceServicesResult>(() =>
            {
                var address = DeviceId.Split(':');
                link = new TcpClient();
                // An address that cannot be reached throws here and faults the operation, whereas
                // Windows reports it through the result's Status; the cache mode argument is
                // ignored, whereas Windows uses it to choose between cached and freshly read
                // services.
                link.Connect(address[0], int.Parse(address[1]));
                notify = new GattCharacteristic(this);
                new Thread(Receive) { IsBackground = true }.Start();
                var empty = new List<GattCharacteristic>();
                var data = new List<GattCharacteristic> { notify, new GattCharacteristic(this) };
                return new GattDeviceServicesResult(new List<GattDeviceService>
                {
                    new GattDeviceService(this, empty), new GattDeviceService(this, empty), new GattDeviceService(this, data)
                });
            });

        private void Receive()
        {
            try
            {
                var reader = new BinaryReader(link.GetStream());
                while (true)
                {
                    int length = IPAddress.NetworkToHostOrder(reader.ReadInt32());
                    notify.Notify(reader.ReadBytes(length));
                }
            }
            catch (Exception)
            {
                // The link was closed.
            }
        }

        internal GattCommunicationStatus Send(byte[] message)
        {
            try
            {
                lock (this)
                {
                    var stream = link.GetStream();
                    stream.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(message.Length)), 0, 4);
                    stream.Write(message, 0, message.Length);
                }
                return GattCommunicationStatus.Success;
            }
            catch (Exception)
            {
                return GattCommunicationStatus.Unreachable;
            }
        }

        public void Dispose()
        {
            link?.Close();
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
    }

    public class BluetoothLEAdvertisementWatcher
    {
        private Timer timer;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        // Each sensor of the setting advertises twice a second; its address is its place in the list.
        public void Start()
        {
            timer = new Timer(_ =>
            {
                for (int i = 1; i <= BluetoothLEDevice.Sensors().Count; i++)
                {
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = (ulong)i });
                }
            }, null, 0, 500);
        }

        public void Stop()
        {
            timer?.Dispose();
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify }

    public class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) { Services = services; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) { Characteristics = characteristics; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public class GattDeviceService : IDisposable
    {
        private readonly BluetoothLEDevice device;
        private readonly List<GattCharacteristic> characteristics;

        internal GattDeviceService(BluetoothLEDevice device, List<GattCharacteristic> characteristics)
        {
            this.device = device;
            this.characteristics = characteristics;
        }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync() =>
            new AsyncOperation<GattCharacteristicsResult>(() => new GattCharacteristicsResult(characteristics));

        public void Dispose()
        {
            // Disposing a service closes the whole device link in this stub, whereas in Windows it
            // releases only that service and the device stays open.
            device.Dispose();
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public class GattCharacteristic
    {
        private readonly BluetoothLEDevice device;
        private bool notifying;

        internal GattCharacteristic(BluetoothLEDevice device) { this.device = device; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue) =>
            new AsyncOperation<GattCommunicationStatus>(() =>
            {
                // This stub only records the choice and reports Success without contacting the
                // device, whereas Windows writes the descriptor to the device and can return a
                // failure status.
                notifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
                return GattCommunicationStatus.Success;
            });

        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value) =>
            new AsyncOperation<GattCommunicationStatus>(() => device.Send(((ByteBuffer)value).Bytes));

        internal void Notify(byte[] value)
        {
            if (notifying)
            {
                ValueChanged?.Invoke(this, new GattValueChangedEventArgs { CharacteristicValue = value.AsBuffer() });
            }
        }
    }
}
