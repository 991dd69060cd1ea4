/*
 * Stand-in for the armband device behind the Bluetooth LE stand-in. It advertises the command
 * service under its name and address, answers battery reads, takes command writes (set modes,
 * vibrate, sleep) and, while notifications and a stream mode are on, streams IMU, EMG and
 * classifier frames every 20 ms in the device's byte layout.
 *
 * Settings (environment variables):
 *   MYO_SIM_ARMBANDS  armbands present, "name=address;name=address" with hex addresses
 *                     (colons allowed); default "Myo=e4a1b2c3d4f5".
 *   MYO_SIM_EMG_FILE  text file of EMG samples, one sample of eight values (-128..127) per line,
 *                     separated by ';', ',' or spaces, streamed in order and repeated; without it
 *                     a generated wave is streamed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Devices.Bluetooth.Simulation
{
    public sealed class SimulatedArmband
    {
        internal const int ConnectDelayMilliseconds = 100;
        private const int FrameMilliseconds = 20;

        private static readonly Dictionary<ulong, SimulatedArmband> known = new Dictionary<ulong, SimulatedArmband>();
        private static string emgFilePath;
        private static sbyte[][] emgFileSamples;

        private static Guid DeviceGuid(int shortId)
        {
            return new Guid("d506" + shortId.ToString("x4") + "-a904-deb9-4748-2c7f4a124842");
        }

        private static readonly Guid BatteryService = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        private static readonly Guid BatteryLevelCharacteristic = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
        private static readonly Guid CommandService = DeviceGuid(0x0001);
        private static readonly Guid CommandCharacteristic = DeviceGuid(0x0401);
        private static readonly Guid ImuService = DeviceGuid(0x0002);
        private static readonly Guid ImuCharacteristic = DeviceGuid(0x0402);
        private static readonly Guid ClassifierService = DeviceGuid(0x0003);
        private static readonly Guid ClassifierCharacteristic = DeviceGuid(0x0103);
        private static readonly Guid EmgService = DeviceGuid(0x0005);
        private static readonly Guid[] EmgCharacteristics = { DeviceGuid(0x0105), DeviceGuid(0x0205), DeviceGuid(0x0305), DeviceGuid(0x0405) };

        private readonly object sync = new object();
        private BluetoothLEDevice connection;
        private int frame;
        private int emgSampleIndex;
        private bool armSyncSent;

        private SimulatedArmband(string name, ulong address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }
        public ulong Address { get; }
        public int BatteryLevel { get; set; } = 90;

        /// <summary>
        /// The modes and codes last written to the command characteristic; the modes return to 0
        /// when the connection ends.
        /// </summary>
        public byte EmgMode { get; private set; }
        public byte ImuMode { get; private set; }
        public byte ClassifierMode { get; private set; }
        public byte LastVibration { get; private set; }
        public byte SleepMode { get; private set; }

        public bool IsConnected { get { return connection != null; } }

        /// <summary>
        /// The armbands that MYO_SIM_ARMBANDS names now; an armband keeps its state for as long as
        /// its address stays named.
        /// </summary>
        public static IList<SimulatedArmband> Present()
        {
            string setting = Environment.GetEnvironmentVariable("MYO_SIM_ARMBANDS");
            if (string.IsNullOrWhiteSpace(setting))
            {
                setting = "Myo=e4a1b2c3d4f5";
            }
            var present = new List<SimulatedArmband>();
            lock (known)
            {
                foreach (string entry in setting.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int separator = entry.LastIndexOf('=');
                    string name = entry.Substring(0, separator).Trim();
                    ulong address = Convert.ToUInt64(entry.Substring(separator + 1).Replace(":", string.Empty).Trim(), 16);
                    SimulatedArmband armband;
                    if (!known.TryGetValue(address, out armband))
                    {
                        armband = new SimulatedArmband(name, address);
                        known.Add(address, armband);
                    }
                    armband.Name = name;
                    present.Add(armband);
                }
            }
            return present;
        }

        public static SimulatedArmband Find(ulong address)
        {
            return Present().FirstOrDefault(a => a.Address == address);
        }

        /// <summary>
        /// Drops the link from the armband's side, as when it goes out of range.
        /// </summary>
        public void DropConnection()
        {
            BluetoothLEDevice dropped = connection;
            if (dropped != null)
            {
                Disconnect(dropped);
                dropped.Drop();
            }
        }

        internal BluetoothLEAdvertisementReceivedEventArgs Advertise()
        {
            return new BluetoothLEAdvertisementReceivedEventArgs
            {
                Advertisement = new BluetoothLEAdvertisement { LocalName = Name, ServiceUuids = new List<Guid> { CommandService } },
                BluetoothAddress = Address
            };
        }

        internal List<GattDeviceService> CreateServices(BluetoothLEDevice device)
        {
            var none = GattClientCharacteristicConfigurationDescriptorValue.None;
            var notify = GattClientCharacteristicConfigurationDescriptorValue.Notify;
            var services = new List<GattDeviceService>();
            GattDeviceService service = new GattDeviceService(BatteryService);
            new GattCharacteristic(device, service, BatteryLevelCharacteristic, notify);
            services.Add(service);
            service = new GattDeviceService(CommandService);
            new GattCharacteristic(device, service, CommandCharacteristic, none);
            services.Add(service);
            service = new GattDeviceService(ImuService);
            new GattCharacteristic(device, service, ImuCharacteristic, notify);
            services.Add(service);
            service = new GattDeviceService(ClassifierService);
            new GattCharacteristic(device, service, ClassifierCharacteristic, GattClientCharacteristicConfigurationDescriptorValue.Indicate);
            services.Add(service);
            service = new GattDeviceService(EmgService);
            foreach (Guid uuid in EmgCharacteristics)
            {
                new GattCharacteristic(device, service, uuid, notify);
            }
            services.Add(service);
            return services;
        }

        internal BluetoothLEDevice Connect()
        {
            var device = new BluetoothLEDevice(this);
            lock (sync)
            {
                bool streaming = connection != null;
                connection = device;
                if (!streaming)
                {
                    new Thread(Stream) { IsBackground = true }.Start();
                }
            }
            return device;
        }

        internal void Disconnect(BluetoothLEDevice device)
        {
            lock (sync)
            {
                if (connection != device)
                {
                    return;
                }
                connection = null;
                EmgMode = ImuMode = ClassifierMode = 0;
                armSyncSent = false;
            }
        }

        internal bool IsConnectedThrough(BluetoothLEDevice device)
        {
            return connection == device;
        }

        internal GattCommunicationStatus Read(GattCharacteristic characteristic, out byte[] value)
        {
            value = null;
            if (!IsConnectedThrough(characteristic.Device))
            {
                return GattCommunicationStatus.Unreachable;
            }
            if (characteristic.Uuid != BatteryLevelCharacteristic)
            {
                return GattCommunicationStatus.ProtocolError;
            }
            value = new[] { (byte)BatteryLevel };
            return GattCommunicationStatus.Success;
        }

        /// <summary>
        /// Takes command frames: opcode, payload length, payload.
        /// </summary>
        internal GattCommunicationStatus Write(GattCharacteristic characteristic, byte[] value)
        {
            lock (sync)
            {
                if (!IsConnectedThrough(characteristic.Device))
                {
                    return GattCommunicationStatus.Unreachable;
                }
                if (characteristic.Uuid != CommandCharacteristic || value.Length < 2 || value[1] != value.Length - 2)
                {
                    return GattCommunicationStatus.ProtocolError;
                }
                // Only set mode (1), vibrate (3) and set sleep mode (9) are accepted. Other
                // commands of the real armband, such as deep sleep (4) or unlock (10), get
                // ProtocolError here.
                switch (value[0])
                {
                    case 1 when value[1] == 3:
                        EmgMode = value[2];
                        ImuMode = value[3];
                        ClassifierMode = value[4];
                        return GattCommunicationStatus.Success;
                    case 3 when value[1] == 1:
                        LastVibration = value[2];
                        return GattCommunicationStatus.Success;
                    case 9 when value[1] == 1:
                        // The sleep mode is stored only, and this simulated armband never goes to
                        // sleep whichever mode is written. The real armband sleeps when idle in
                        // normal mode.
                        SleepMode = value[2];
                        return GattCommunicationStatus.Success;
                    default:
                        return GattCommunicationStatus.ProtocolError;
                }
            }
        }

        internal GattCommunicationStatus Subscribe(GattCharacteristic characteristic, GattClientCharacteristicConfigurationDescriptorValue value)
        {
            lock (sync)
            {
                if (!IsConnectedThrough(characteristic.Device))
                {
                    return GattCommunicationStatus.Unreachable;
                }
                if (value != GattClientCharacteristicConfigurationDescriptorValue.None && value != characteristic.Subscription)
                {
                    return GattCommunicationStatus.ProtocolError;
                }
                characteristic.Configuration = value;
                return GattCommunicationStatus.Success;
            }
        }

        private void Stream()
        {
            while (true)
            {
                var frames = new List<KeyValuePair<GattCharacteristic, byte[]>>();
                lock (sync)
                {
                    if (connection == null)
                    {
                        return;
                    }
                    foreach (GattCharacteristic characteristic in connection.Services.SelectMany(s => s.Characteristics))
                    {
                        byte[] value = characteristic.Configuration == GattClientCharacteristicConfigurationDescriptorValue.None ? null : NextFrame(characteristic.Uuid);
                        if (value != null)
                        {
                            frames.Add(new KeyValuePair<GattCharacteristic, byte[]>(characteristic, value));
                        }
                    }
                    frame++;
                }
                foreach (var pair in frames)
                {
                    pair.Key.Notify(pair.Value);
                }
                Thread.Sleep(FrameMilliseconds);
            }
        }

        private byte[] NextFrame(Guid characteristic)
        {
            if (characteristic == ImuCharacteristic && ImuMode != 0)
            {
                // A slow turn about z: orientation w, x, y, z (1.0 = 16384), gravity on the
                // accelerometer (1 g = 2048) and the turn rate on the gyroscope (1 deg/s = 16).
                double angle = frame * FrameMilliseconds / 1000.0;
                short[] values = { (short)(Math.Cos(angle / 2) * 16384), 0, 0, (short)(Math.Sin(angle / 2) * 16384), 0, 0, 2048, 0, 0, (short)(180 / Math.PI * 16) };
                return values.SelectMany(v => new[] { (byte)(v & 0xFF), (byte)((v >> 8) & 0xFF) }).ToArray();
            }
            if (EmgCharacteristics.Contains(characteristic) && EmgMode != 0)
            {
                // Two consecutive samples of eight signed values per notification.
                return NextEmgSample().Concat(NextEmgSample()).Select(v => (byte)v).ToArray();
            }
            if (characteristic == ClassifierCharacteristic && ClassifierMode != 0)
            {
                if (!armSyncSent)
                {
                    armSyncSent = true;
                    return new byte[] { 1, 1, 1 };
                }
                // One pose a second, from rest through double tap.
                if (frame % 50 == 0)
                {
                    int pose = frame / 50 % 6;
                    return new byte[] { 3, (byte)pose, 0 };
                }
            }
            return null;
        }

        private sbyte[] NextEmgSample()
        {
            int n = emgSampleIndex++;
            sbyte[][] samples = EmgFileSamples();
            if (samples != null)
            {
                return samples[n % samples.Length];
            }
            var sample = new sbyte[8];
            for (int channel = 0; channel < 8; channel++)
            {
                sample[channel] = (sbyte)Math.Round(60 * Math.Sin(2 * Math.PI * (n + 5 * channel) / 40.0));
            }
            return sample;
        }

        private static sbyte[][] EmgFileSamples()
        {
            string path = Environment.GetEnvironmentVariable("MYO_SIM_EMG_FILE");
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            lock (known)
            {
                if (path != emgFilePath)
                {
                    emgFileSamples = File.ReadAllLines(path)
                        .Where(line => line.Trim().Length > 0)
                        .Select(line => line.Split(new[] { ';', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(sbyte.Parse).ToArray())
                        .Select(values => values.Length == 8 ? values : throw new FormatException("An EMG sample needs eight values: " + string.Join(";", values)))
                        .ToArray();
                    emgFilePath = path;
                }
                return emgFileSamples;
            }
        }
    }
}
