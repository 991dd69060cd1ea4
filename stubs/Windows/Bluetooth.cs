/*
 * Stand-in for the Windows Bluetooth LE API (Windows.Devices.Bluetooth and its Advertisement and
 * GenericAttributeProfile namespaces): only the members that UWPAdapter and UWPArmband call. Every
 * call is answered by the simulated armbands of SimulatedArmband.cs, asynchronously like the radio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Bluetooth.Simulation;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected,
        Connected
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedArmband Armband;
        internal readonly List<GattDeviceService> Services;

        internal BluetoothLEDevice(SimulatedArmband armband)
        {
            Armband = armband;
            Services = armband.CreateServices(this);
            ConnectionStatus = BluetoothConnectionStatus.Connected;
        }

        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// Gives null when no simulated armband has this address.
        /// </summary>
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            // In this stub, getting the device connects at once and the device starts as
            // Connected. On Windows, getting a BluetoothLEDevice does not by itself open a link;
            // the link is made when its services are used.
            return Task.Run(() =>
            {
                Thread.Sleep(SimulatedArmband.ConnectDelayMilliseconds);
                SimulatedArmband armband = SimulatedArmband.Find(bluetoothAddress);
                return armband == null ? null : armband.Connect();
            });
        }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            // After the link drops, this stub throws ObjectDisposedException. On Windows, a device
            // that has not been disposed stays usable, and asking it for services tries to
            // reconnect.
            if (ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                throw new ObjectDisposedException(nameof(BluetoothLEDevice));
            }
            return Task.Run(() => new GattDeviceServicesResult(GattCommunicationStatus.Success,
                Services.Where(s => s.Uuid == serviceUuid).ToList()));
        }

        /// <summary>
        /// Ends the connection; the armband stops streaming and forgets its subscriptions.
        /// </summary>
        public void Dispose()
        {
            Armband.Disconnect(this);
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
        }

        /// <summary>
        /// The link drops from the armband's side, as when it goes out of range.
        /// </summary>
        internal void Drop()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            ConnectionStatusChanged?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public sealed class BluetoothLEAdvertisement
    {
        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get; internal set; }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
        public ulong BluetoothAddress { get; internal set; }
    }

    /// <summary>
    /// While started, hears each present armband's advertisement about once a second.
    /// </summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        private volatile bool started;

        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            started = true;
            new Thread(() =>
            {
                while (started)
                {
                    foreach (SimulatedArmband armband in SimulatedArmband.Present())
                    {
                        if (started)
                        {
                            Received?.Invoke(this, armband.Advertise());
                        }
                    }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            started = false;
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus
    {
        Success,
        Unreachable,
        ProtocolError,
        AccessDenied
    }

    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None,
        Notify,
        Indicate
    }

    public sealed class GattDeviceServicesResult
    {
        internal GattDeviceServicesResult(GattCommunicationStatus status, IReadOnlyList<GattDeviceService> services)
        {
            Status = status;
            Services = services;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattDeviceService> Services { get; }
    }

    public sealed class GattCharacteristicsResult
    {
        internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
        {
            Status = status;
            Characteristics = characteristics;
        }

        public GattCommunicationStatus Status { get; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; }
    }

    public sealed class GattDescriptorsResult
    {
        internal GattDescriptorsResult(GattCommunicationStatus status)
        {
            Status = status;
        }

        public GattCommunicationStatus Status { get; }
    }

    public sealed class GattReadResult
    {
        internal GattReadResult(GattCommunicationStatus status, IBuffer value)
        {
            Status = status;
            Value = value;
        }

        public GattCommunicationStatus Status { get; }
        public IBuffer Value { get; }
    }

    public sealed class GattValueChangedEventArgs
    {
        internal GattValueChangedEventArgs(IBuffer characteristicValue)
        {
            CharacteristicValue = characteristicValue;
        }

        public IBuffer CharacteristicValue { get; }
    }

    public sealed class GattDeviceService
    {
        internal readonly Guid Uuid;
        internal readonly List<GattCharacteristic> Characteristics = new List<GattCharacteristic>();

        internal GattDeviceService(Guid uuid)
        {
            Uuid = uuid;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        {
            return Task.Run(() => new GattCharacteristicsResult(GattCommunicationStatus.Success,
                Characteristics.Where(c => c.Uuid == characteristicUuid).ToList()));
        }
    }

    /// <summary>
    /// Reads, writes and subscriptions go to the armband of the connection that made it; once that
    /// connection has ended they answer Unreachable.
    /// </summary>
    public sealed class GattCharacteristic
    {
        internal readonly Guid Uuid;
        internal readonly BluetoothLEDevice Device;
        internal readonly GattClientCharacteristicConfigurationDescriptorValue Subscription;
        internal GattClientCharacteristicConfigurationDescriptorValue Configuration;

        internal GattCharacteristic(BluetoothLEDevice device, GattDeviceService service, Guid uuid, GattClientCharacteristicConfigurationDescriptorValue subscription)
        {
            Device = device;
            Service = service;
            Uuid = uuid;
            Subscription = subscription;
            service.Characteristics.Add(this);
        }

        public GattDeviceService Service { get; }

        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        public Task<GattReadResult> ReadValueAsync()
        {
            return Task.Run(() =>
            {
                byte[] value;
                GattCommunicationStatus status = Device.Armband.Read(this, out value);
                return new GattReadResult(status, value == null ? null : new ByteBuffer(value));
            });
        }

        public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        {
            // Writes reach the armband in the order they are made, as the radio queues them.
            GattCommunicationStatus status = Device.Armband.Write(this, ((ByteBuffer)value).Bytes);
            return Task.Run(() => status);
        }

        public Task<GattDescriptorsResult> GetDescriptorsForUuidAsync(Guid descriptorUuid)
        {
            // The descriptorUuid is ignored and the result holds only a status, with no
            // descriptors. Windows returns the descriptors that match the UUID.
            return Task.Run(() => new GattDescriptorsResult(Device.Armband.IsConnectedThrough(Device) ? GattCommunicationStatus.Success : GattCommunicationStatus.Unreachable));
        }

        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            GattCommunicationStatus status = Device.Armband.Subscribe(this, clientCharacteristicConfigurationDescriptorValue);
            return Task.Run(() => status);
        }

        internal void Notify(byte[] value)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
        }
    }
}
