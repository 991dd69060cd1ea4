/*
 * Connects to one armband over Bluetooth LE by its 64-bit address, looks up its GATT
 * characteristics and forwards everything it learns to an IApiListener. connect() resolves the
 * device, then sets up the command, battery, IMU, classifier and first EMG characteristics in that
 * order, reporting Failed or Connected through the listener. The characteristic properties and the
 * EMGCharacteristic slots are the shared state: each command or read method does nothing while its
 * characteristic is null, and the establish methods fill a characteristic only when it is still
 * null. Notification handlers decode the raw little-endian payloads into integers and pass them to
 * the listener tagged with DeviceId.
 */
using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace SelneTor.MyoArmbandAPI.UWP
{
    public partial class UWPArmband
    {
        /* Service identifier */
        public static Guid BATTERY_SERVICE_GUID = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Each establish method passes one of these to GetGattServicesForUuidAsync and keeps the
        /// first service returned.
        /// </summary>
        public static Guid COMMAND_SERVICE_GUID = new Guid("d5060001-a904-deb9-4748-2c7f4a124842");
        public static Guid IMUDATA_SERVICE_GUID = new Guid("d5060002-a904-deb9-4748-2c7f4a124842");
        public static Guid CLASSIF_SERVICE_GUID = new Guid("d5060003-a904-deb9-4748-2c7f4a124842");
        public static Guid EMGDATA_SERVICE_GUID = new Guid("d5060005-a904-deb9-4748-2c7f4a124842");

        /* Characteristic identifiers */
        public static Guid BATTERY_CHARACTERISTIC_GUID = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Each is paired with a service UUID above: the characteristic is searched only inside the
        /// service found for it, and the first match is kept.
        /// </summary>
        public static Guid COMMAND_CHARACTERISTIC_GUID = new Guid("d5060401-a904-deb9-4748-2c7f4a124842");
        public static Guid IMUDATA_CHARACTERISTIC_GUID = new Guid("d5060402-a904-deb9-4748-2c7f4a124842");
        public static Guid CLASSIF_CHARACTERISTIC_GUID = new Guid("d5060103-a904-deb9-4748-2c7f4a124842");
        /// <summary>
        /// Four EMG characteristics indexed by channel 0 to 3; establishEMGService and
        /// closeEMGChannel use the same index for this array, for the EMGCharacteristic slots and
        /// for the handler chosen in their switch.
        /// </summary>
        public static Guid[] EMGDATA_CHARACTERISTICS_GUID = {
            new Guid("d5060105-a904-deb9-4748-2c7f4a124842"),
            new Guid("d5060205-a904-deb9-4748-2c7f4a124842"),
            new Guid("d5060305-a904-deb9-4748-2c7f4a124842"),
            new Guid("d5060405-a904-deb9-4748-2c7f4a124842")
        };

        /* Descriptor identifiers */
        public static Guid CLIENT_CHARACTERISTIC_CONFIGURATION = new Guid("00002902-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Receives every result of this class (connection state changes, battery level, IMU,
        /// classifier and EMG data); no public method returns data to its caller directly.
        /// </summary>
        private readonly IApiListener apiListener;

        /// <summary>
        /// Fixed at construction and used both to find the device and, through DeviceId, to tag
        /// every listener call.
        /// </summary>
        private readonly UInt64 bluetoothAddress;
        public string DeviceId
        {
            // Lowercase hex with no padding, so leading zero digits vanish: address
            // 0x00A1B2C3D4E5F6 gives "a1b2c3d4e5f6" and address 255 gives "ff".
            get { return bluetoothAddress.ToString("x"); }
        }

        /// <summary>
        /// Set by connect() only after the device lookup succeeds; every establish and close method
        /// returns false while it is null.
        /// </summary>
        public BluetoothLEDevice BluetoothDevice { get; private set; } = null;

        /// <summary>
        /// This and the command characteristic are only looked up, with no notifications enabled,
        /// and are used for reads and writes on demand.
        /// </summary>
        public GattCharacteristic BatteryCharacteristic { get; private set; } = null;

        public GattCharacteristic CommandCharacteristic { get; private set; } = null;

        /// <summary>
        /// This and the classifier characteristic push data: once set up, their ValueChanged events
        /// feed IMU_DataReceived and Classifier_DataReceived.
        /// </summary>
        public GattCharacteristic IMUCharacteristic { get; private set; } = null;

        public GattCharacteristic ClassifierCharacteristic { get; private set; } = null;

        /// <summary>
        /// One slot per EMG channel; a non-null slot means notifications were enabled and the
        /// channel's handler is attached, null means the channel is closed or was never opened.
        /// </summary>
        public readonly GattCharacteristic[] EMGCharacteristic = new GattCharacteristic[4];


        //Constructor method, uses the listener, to call the methods and the corresponding connection.
        public UWPArmband(IApiListener apiListener, ulong bluetoothAddress)
        {
            // No Bluetooth work happens here; connect() must run before any other method has a
            // characteristic to use.
            this.apiListener = apiListener;
            this.bluetoothAddress = bluetoothAddress;
        }

        public ulong getBluetoothAddress()
        {
            return bluetoothAddress;
        }

        /// <summary>
        /// async void, so callers cannot await it; the outcome reaches them only as Failed or
        /// Connected through OnConnectionStateChanged.
        /// </summary>
        public async void connect()
        {
            try
            {
                //Connect the Myo Device.
                BluetoothLEDevice device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);

                //If the device isn't connected, then we've disconnected.
                if (device == null)
                {
                    // Nothing has been stored or subscribed yet on this path, so Failed is
                    // reported without calling disconnect().
                    Console.WriteLine("Device address not found!");
                    // Failed is passed to the listener for every failed connect, Connected for
                    // success, and Disconnected when the link drops later.
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }

                BluetoothDevice = device;
                // Subscribed before any service setup so that a link drop during the awaits below
                // is still reported as Disconnected.
                device.ConnectionStatusChanged += ConnectionStatus_ValueChanged;
                
                //We call the Async methods, to determine if they've connected completly, and if not.
                //Then we display an message, and disconnect everything and say that we've disconnected.
                if (!await establishCommandService())
                {
                    // A failure at any step stops the chain before later characteristics are
                    // looked up; each failure path calls disconnect() before reporting Failed.
                    Console.WriteLine("Could not establish command service");
                    disconnect();
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }
                if (!await establishBatteryService())
                {
                    Console.WriteLine("Could not establish battery service");
                    disconnect();
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }
                if (!await establishIMUService())
                {
                    Console.WriteLine("Could not establish IMU service");
                    disconnect();
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }
                if (!await establishClassifierService())
                {
                    Console.WriteLine("Could not establish classifier service");
                    disconnect();
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }
                // Only channel 0 is opened here; channels 1 to 3 are opened later through
                // setEmgResolution.
                if (!await establishEMGService(0))
                {
                    Console.WriteLine("Could not establish EMG service");
                    disconnect();
                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
                    return;
                }

                //We've connected successfully.
                apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Connected);
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                // Ends in the same disconnect-then-Failed sequence as the general catch below;
                // only the logged message differs.
                Console.WriteLine("Error: Object disposed");
                disconnect();
                apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Something went wrong: " + exception.Message);
                disconnect();
                apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Failed);
            }
        }

        //Determine if we're disconnected, if so then disconnect.
        internal void ConnectionStatus_ValueChanged(BluetoothLEDevice sender, object args)
        {
            // Any status other than Disconnected is ignored here; the Connected report comes only
            // from connect().
            try
            {
                //Determine if we're disconnected...
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    disconnect();

                    apiListener.OnConnectionStateChanged(DeviceId, (int)EConnectionState.Disconnected);
                    return;
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                // Only ObjectDisposedException is caught; its message is logged and nothing is
                // reported to the listener.
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        //Read and set the new values for the battery level.
        public async void updateBatteryLevel()
        {
            try
            {
                // Does nothing, and calls no listener, before connect() has set up the battery
                // characteristic.
                if (BatteryCharacteristic != null)
                {
                    // Each call performs one GATT read; the level is delivered through
                    // OnBatteryLevelUpdated rather than returned.
                    GattReadResult result = await BatteryCharacteristic.ReadValueAsync();

                    if (result.Status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error when updating battery level!");
                        return;
                    }

                    DataReader reader = DataReader.FromBuffer(result.Value);
                    // The whole payload is copied, but only its first byte is passed on; for
                    // example a payload of {0x55} reports 85.
                    byte[] dataBuffer = new byte[reader.UnconsumedBufferLength];
                    reader.ReadBytes(dataBuffer);

                    apiListener.OnBatteryLevelUpdated(DeviceId, dataBuffer[0]);
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        //Set the IMU, EMG, and Classifier modes depending on the input.
        public async void setModes(byte imuCode, byte emgCode, byte classifierCode)
        {
            try
            {
                // Skipped without any log when the command characteristic is not set.
                if (CommandCharacteristic != null)
                {
                    // The last three bytes follow the order emg, imu, classifier, unlike the
                    // parameter order imu, emg, classifier; for example setModes(1, 2, 3) writes
                    // {1, 3, 2, 1, 3}.
                    byte[] dataBuffer = { 1, 3, emgCode, imuCode, classifierCode };
                    GattCommunicationStatus status = await CommandCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(dataBuffer));

                    // A failed write is only logged; the caller gets no signal.
                    if (status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error when setting modes!");
                    }
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        //Disable or enable the EMG channels based upon the resolution we desire.
        public async void setEmgResolution(byte channels)
        {
            try
            {
                // Opens channels 1 up to channels-1 and closes those from channels up to 3, so the
                // argument is the number of channels left on; channel 0 is never opened here, only
                // by connect(). Example: channels = 2 opens slot 1 if empty and closes slots 2 and
                // 3 if set; channels = 0 closes all four slots, including 0.
                for (int i = 1; i < channels; i++)
                {
                    // Already-open slots are skipped, so repeating the same resolution causes no
                    // Bluetooth traffic.
                    if (EMGCharacteristic[i] == null)
                    {
                        // Channels are set up one after another, each awaited before the next
                        // starts; a failure is logged and the loop moves on.
                        if (await establishEMGService(i))
                        {
                            Console.WriteLine("Established EMG Channel " + i);
                        }
                        else
                        {
                            Console.WriteLine("Could not establish EMG Channel " + i);
                        }
                    }
                }

                for (int i = channels; i < EMGCharacteristic.Length; i++)
                {
                    if (EMGCharacteristic[i] != null)
                    {
                        // A channel whose close fails keeps its slot and its handler attached.
                        if (await closeEMGChannel(i))
                        {
                            Console.WriteLine("Disposed EMG Channel " + i);
                        }
                        else
                        {
                            Console.WriteLine("Could not dispose EMG Channel " + i);
                        }
                    }
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }

        }

        /// <summary>
        /// Writes a three-byte command holding vibrationCode; like the other command writers it
        /// does nothing when the command characteristic is not set and only logs a failed write.
        /// </summary>
        public async void vibrate(byte vibrationCode)
        {
            try
            {
                if (CommandCharacteristic != null)
                {
                    byte[] dataBuffer = { 3, 1, vibrationCode };
                    GattCommunicationStatus status = await CommandCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(dataBuffer));

                    if (status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error when setting vibrate!");
                    }
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        //Set the sleep mode.
        public async void setSleepMode(byte sleepCode)
        {
            try
            {
                if (CommandCharacteristic != null)
                {
                    // Same three-byte layout as in vibrate, with a different leading byte and the
                    // sleep code last.
                    byte[] dataBuffer = { 9, 1, sleepCode };
                    GattCommunicationStatus status = await CommandCharacteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(dataBuffer));

                    if (status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error when setting sleep mode!");
                    }
                }
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        /// <summary>
        /// Looks up the battery characteristic only while it is null; when it is already set,
        /// returns true without touching the device. Returns false when the device is missing, a
        /// lookup fails, or the device object was disposed.
        /// </summary>
        private async Task<Boolean> establishBatteryService()
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (BatteryCharacteristic == null)
                {
                    // Only the first service and the first characteristic matching each UUID are
                    // used.
                    GattDeviceServicesResult serviceResult = await BluetoothDevice.GetGattServicesForUuidAsync(BATTERY_SERVICE_GUID);

                    if (serviceResult.Status != GattCommunicationStatus.Success) return false;

                    GattCharacteristicsResult characteristicResult = await serviceResult.Services[0].GetCharacteristicsForUuidAsync(BATTERY_CHARACTERISTIC_GUID);

                    if (characteristicResult.Status != GattCommunicationStatus.Success) return false;

                    BatteryCharacteristic = characteristicResult.Characteristics[0];
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Same lookup-while-null pattern as establishBatteryService, for the characteristic that
        /// setModes, vibrate and setSleepMode write to.
        /// </summary>
        private async Task<Boolean> establishCommandService()
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (CommandCharacteristic == null)
                {
                    GattDeviceServicesResult serviceResult = await BluetoothDevice.GetGattServicesForUuidAsync(COMMAND_SERVICE_GUID);

                    if (serviceResult.Status != GattCommunicationStatus.Success) return false;

                    GattCharacteristicsResult characteristicResult = await serviceResult.Services[0].GetCharacteristicsForUuidAsync(COMMAND_CHARACTERISTIC_GUID);

                    if (characteristicResult.Status != GattCommunicationStatus.Success) return false;

                    CommandCharacteristic = characteristicResult.Characteristics[0];
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Besides the lookup, enables notifications through the configuration descriptor and
        /// attaches IMU_DataReceived; the handler is attached last, only after the descriptor write
        /// succeeded.
        /// </summary>
        private async Task<Boolean> establishIMUService()
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (IMUCharacteristic == null)
                {
                    GattDeviceServicesResult serviceResult = await BluetoothDevice.GetGattServicesForUuidAsync(IMUDATA_SERVICE_GUID);

                    if (serviceResult.Status != GattCommunicationStatus.Success) return false;

                    GattCharacteristicsResult characteristicResult = await serviceResult.Services[0].GetCharacteristicsForUuidAsync(IMUDATA_CHARACTERISTIC_GUID);

                    if (characteristicResult.Status != GattCommunicationStatus.Success) return false;

                    // The characteristic is stored before notifications are enabled and cleared
                    // again if a later step fails, so a retry sets it up anew.
                    IMUCharacteristic = characteristicResult.Characteristics[0];

                    // The descriptor result is only checked for success; the configuration write
                    // below goes through the characteristic itself.
                    GattDescriptorsResult descriptorResult = await IMUCharacteristic.GetDescriptorsForUuidAsync(CLIENT_CHARACTERISTIC_CONFIGURATION);

                    if (descriptorResult.Status != GattCommunicationStatus.Success) { IMUCharacteristic = null; return false; }

                    GattCommunicationStatus writeResult = await IMUCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                    if (writeResult != GattCommunicationStatus.Success) { IMUCharacteristic = null; return false; }

                    // Runs only inside the null check and after both descriptor steps succeeded,
                    // so the handler is not attached a second time while the field stays set.
                    IMUCharacteristic.ValueChanged += IMU_DataReceived;
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Same steps as establishIMUService, but asks the device for indications instead of
        /// notifications and attaches Classifier_DataReceived.
        /// </summary>
        private async Task<Boolean> establishClassifierService()
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (ClassifierCharacteristic == null)
                {
                    GattDeviceServicesResult serviceResult = await BluetoothDevice.GetGattServicesForUuidAsync(CLASSIF_SERVICE_GUID);

                    if (serviceResult.Status != GattCommunicationStatus.Success) return false;

                    GattCharacteristicsResult characteristicResult = await serviceResult.Services[0].GetCharacteristicsForUuidAsync(CLASSIF_CHARACTERISTIC_GUID);

                    if (characteristicResult.Status != GattCommunicationStatus.Success) return false;

                    ClassifierCharacteristic = characteristicResult.Characteristics[0];

                    GattDescriptorsResult descriptorResult = await ClassifierCharacteristic.GetDescriptorsForUuidAsync(CLIENT_CHARACTERISTIC_CONFIGURATION);

                    if (descriptorResult.Status != GattCommunicationStatus.Success) { ClassifierCharacteristic = null; return false; }

                    // Indicate, unlike the Notify used for IMU and EMG, has each value
                    // acknowledged by the client under the Bluetooth LE protocol.
                    GattCommunicationStatus writeResult = await ClassifierCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Indicate);

                    if (writeResult != GattCommunicationStatus.Success) { ClassifierCharacteristic = null; return false; }

                    ClassifierCharacteristic.ValueChanged += Classifier_DataReceived;
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens one EMG channel: index 0 to 3 picks the characteristic UUID, the slot and the
        /// handler. Returns true at once when the slot is already set.
        /// </summary>
        private async Task<Boolean> establishEMGService(int index)
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (EMGCharacteristic[index] == null)
                {
                    GattDeviceService service;

                    // Channels after 0 reuse the service object of channel 0 when that slot is
                    // set, skipping a service lookup; otherwise, including for index 0 itself, the
                    // service is looked up by UUID. Example: index 2 with slot 0 set uses
                    // EMGCharacteristic[0].Service.
                    if (index <= 0 || EMGCharacteristic[0] == null)
                    {
                        GattDeviceServicesResult serviceResult = await BluetoothDevice.GetGattServicesForUuidAsync(EMGDATA_SERVICE_GUID);

                        if (serviceResult.Status != GattCommunicationStatus.Success)
                        {
                            Console.WriteLine("Error on getting EMG Data Service: " + serviceResult.Status);
                            return false;
                        }

                        service = serviceResult.Services[0];
                    }
                    else
                    {
                        service = EMGCharacteristic[0].Service;
                    }

                    GattCharacteristicsResult characteristicResult = await service.GetCharacteristicsForUuidAsync(EMGDATA_CHARACTERISTICS_GUID[index]);

                    if (characteristicResult.Status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error on getting EMG Characteristics " + index + ": " + characteristicResult.Status);
                        return false;
                    }

                    // The slot is filled before the descriptor steps and cleared again if one of
                    // them fails, so a later call sets the channel up anew.
                    EMGCharacteristic[index] = characteristicResult.Characteristics[0];

                    GattDescriptorsResult descriptorResult = await EMGCharacteristic[index].GetDescriptorsForUuidAsync(CLIENT_CHARACTERISTIC_CONFIGURATION);

                    if (descriptorResult.Status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error on getting EMG Descriptor " + index + ": " + descriptorResult.Status);
                        EMGCharacteristic[index] = null;
                        return false;
                    }

                    GattCommunicationStatus writeResult = await EMGCharacteristic[index].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);

                    if (writeResult != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Error on writing EMG Descriptor " + index + ": " + writeResult);
                        EMGCharacteristic[index] = null;
                        return false;
                    }

                    // Each channel gets its own handler because the event carries no channel
                    // number; each handler passes its fixed index to handleReceivedEMGData.
                    switch (index)
                    {
                        case 0:
                            EMGCharacteristic[index].ValueChanged += EMG0_DataReceived;
                            break;
                        case 1:
                            EMGCharacteristic[index].ValueChanged += EMG1_DataReceived;
                            break;
                        case 2:
                            EMGCharacteristic[index].ValueChanged += EMG2_DataReceived;
                            break;
                        case 3:
                            EMGCharacteristic[index].ValueChanged += EMG3_DataReceived;
                            break;
                    }
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Turns a channel off by writing None to its configuration descriptor, detaching its
        /// handler and clearing the slot; an empty slot counts as success.
        /// </summary>
        private async Task<Boolean> closeEMGChannel(int index)
        {
            try
            {
                if (BluetoothDevice == null)
                {
                    return false;
                }

                if (EMGCharacteristic[index] != null)
                {
                    GattDescriptorsResult descriptorResult = await EMGCharacteristic[index].GetDescriptorsForUuidAsync(CLIENT_CHARACTERISTIC_CONFIGURATION);

                    if (descriptorResult.Status != GattCommunicationStatus.Success) return false;

                    GattCommunicationStatus writeResult = await EMGCharacteristic[index].WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);

                    // On a failed descriptor lookup or write the slot and handler stay in place,
                    // so the channel still counts as open.
                    if (writeResult != GattCommunicationStatus.Success) return false;

                    // The handler removed must be the one attached in establishEMGService for the
                    // same index; removing a handler that is not attached has no effect in C#.
                    switch (index)
                    {
                        case 0:
                            EMGCharacteristic[index].ValueChanged -= EMG0_DataReceived;
                            break;
                        case 1:
                            EMGCharacteristic[index].ValueChanged -= EMG1_DataReceived;
                            break;
                        case 2:
                            EMGCharacteristic[index].ValueChanged -= EMG2_DataReceived;
                            break;
                        case 3:
                            EMGCharacteristic[index].ValueChanged -= EMG3_DataReceived;
                            break;
                    }

                    // Cleared last, so setEmgResolution can open this channel again later.
                    EMGCharacteristic[index] = null;
                }

                return true;
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
                return false;
            }
        }

        /// <summary>
        /// Decodes a 20-byte IMU payload into ten signed 16-bit values and passes them to the
        /// listener in arrival order.
        /// </summary>
        internal void IMU_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                Int32[] data = new Int32[10];

                for (int i = 0; i < data.Length; i++)
                {
                    byte lo = dataReader.ReadByte();
                    byte hi = dataReader.ReadByte();
                    // Little-endian pair; the Int16 cast restores the sign before widening to
                    // Int32. Example: lo = 0x34 and hi = 0xFF give 0xFF34, which becomes -204.
                    data[i] = (Int16)((hi & 0xFF) << 8 | (lo & 0xFF));
                }

                apiListener.OnIMUDataReceived(DeviceId, data[0], data[1],
                    data[2], data[3], data[4],
                    data[5], data[6], data[7],
                    data[8], data[9]);
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        /// <summary>
        /// Reads a type byte and, only for type 3, a following unsigned little-endian 16-bit value;
        /// every other type is reported with value 0.
        /// </summary>
        internal void Classifier_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                int type = dataReader.ReadByte();
                UInt16 value = 0;

                if (type == 3)
                {
                    byte lo = dataReader.ReadByte();
                    byte hi = dataReader.ReadByte();
                    // Example: lo = 0x02 and hi = 0x01 give 0x0102, which is 258.
                    value = (UInt16)((hi & 0xFF) << 8 | (lo & 0xFF));
                }

                apiListener.OnClassifierEventReceived(DeviceId, type, value);
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }

        /// <summary>
        /// Fixed-index handlers for channels 0 to 3; they differ only in the channel number passed
        /// on.
        /// </summary>
        internal void EMG0_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            handleReceivedEMGData(0, args);
        }

        internal void EMG1_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            handleReceivedEMGData(1, args);
        }

        internal void EMG2_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            handleReceivedEMGData(2, args);
        }

        internal void EMG3_DataReceived(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            handleReceivedEMGData(3, args);
        }

        /// <summary>
        /// Reads exactly 16 bytes, each as a signed byte, so 0xF0 becomes -16; a fresh array is
        /// allocated for each payload.
        /// </summary>
        private void handleReceivedEMGData(int channel, GattValueChangedEventArgs args)
        {
            try
            {
                DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue);
                sbyte[] data = new sbyte[16];

                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (sbyte)dataReader.ReadByte();
                }

                // channel tells the listener which of the four EMG characteristics the samples
                // came from.
                apiListener.OnEMGDataReceived(DeviceId, channel, data);
            }
            catch (ObjectDisposedException objectDisposedException)
            {
                Console.WriteLine(objectDisposedException.Message);
            }
        }
    }
}
