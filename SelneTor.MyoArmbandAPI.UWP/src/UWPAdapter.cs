/*
 * Implements the armband API adapter on UWP Bluetooth LE. It scans for advertisements and reports
 * matching devices to the listener. It keeps a map from device id to UWPArmband objects and
 * forwards each per-device command to the matching object. Initialize must run before scanning,
 * creating or disconnecting, because those paths call the listener. Create must run for a device
 * before Connect or any other per-device command can find it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SelneTor.MyoArmbandAPI.ApiAdapter;
using SelneTor.MyoArmbandAPI.Armband;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Storage.Streams;


namespace SelneTor.MyoArmbandAPI.UWP
{
    public class UWPAdapter : IApiAdapter
    {
        /// <summary>
        /// Keyed by each armband's DeviceId and filled only by Create. Every per-device command
        /// looks up its id here and returns false when the id is absent.
        /// </summary>
        private Dictionary<String, UWPArmband> deviceList = new Dictionary<String, UWPArmband>();
        /// <summary>
        /// Stays null until Initialize sets it, so scan callbacks, Create and disconnectDevice
        /// would throw a NullReferenceException before that.
        /// </summary>
        private IApiListener apiListener = null;

        public UWPAdapter()
        {

        }

        public void clearDeviceList()
        {
            deviceList.Clear();
        }
        
        /// <summary>
        /// Returns a new array, so later Create or clearDeviceList calls do not change an array
        /// already handed out, though the armband objects themselves are shared.
        /// </summary>
        public UWPArmband[] getDeviceList()
        {
            UWPArmband[] result = new UWPArmband[deviceList.Count];
            deviceList.Values.CopyTo(result, 0);
            return result;
        }

        void IApiAdapter.Initialize(IApiListener listener)
        {
            apiListener = listener;
        }

        /// <summary>
        /// Duration is in seconds and the method returns true at once, while stopping happens later
        /// on a continuation. For example, duration 5 stops the watcher after 5000 ms and then
        /// calls OnDeviceScanFinished. Each call starts its own watcher.
        /// </summary>
        bool IApiAdapter.ScanForDevices(int duration)
        {
            Console.WriteLine("Scanning for Devices ...");
            var watcher = new BluetoothLEAdvertisementWatcher();
            watcher.Received += BluetoothArmbandFound;
            watcher.Start();
                        
            Task.Delay(duration * 1000).ContinueWith(t =>
            {
                watcher.Stop();
                Console.WriteLine("Stopped scanning.");
                apiListener.OnDeviceScanFinished();
            });
            return true;
        }

        private void BluetoothArmbandFound(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            try
            {
                // An advertisement counts as an armband only when it lists exactly one service
                // UUID and that UUID is the command service GUID. Adverts listing none or several
                // UUIDs are ignored.
                if (args.Advertisement.ServiceUuids != null && args.Advertisement.ServiceUuids.Count == 1)
                {
                    if (args.Advertisement.ServiceUuids[0].Equals(UWPArmband.COMMAND_SERVICE_GUID))
                    {
                        // The address is printed in hexadecimal and then in decimal.
                        Console.WriteLine("Found Armband (Name: '" + args.Advertisement.LocalName + "', Address: '" + args.BluetoothAddress.ToString("x") + "' (" + args.BluetoothAddress.ToString().ToUpper() +"))");
                        apiListener.OnDeviceFound(args.Advertisement.LocalName, args.BluetoothAddress);
                    }
                }
            }
            catch (ObjectDisposedException ode)
            {
                // An ObjectDisposedException is logged here instead of escaping the event handler.
                Console.WriteLine(ode.Message);
            }
        }

        bool IApiAdapter.ShutDown()
        {            
            // Nothing is released and deviceList is kept.
            return true;
        }

        bool IApiAdapter.Create(ulong deviceAddress)
        {
            // A new armband object is built on every call, but only the first one for a given
            // DeviceId is stored. Duplicates are dropped, and the call still returns true.
            UWPArmband armband = new UWPArmband(apiListener, deviceAddress);            
            if (!deviceList.ContainsKey(armband.DeviceId))
            {
                deviceList.Add(armband.DeviceId, armband);
            }
            return true;
        }

        bool IApiAdapter.Connect(string deviceId)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                // True from these forwarding methods means only that the id was found and the
                // armband method was called.
                return false;
            }
            armband.connect();
            return true;
        }

        bool IApiAdapter.Disconnect(string deviceId)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                return false;
            }
            disconnectDevice(armband);
            return true;
        }

        bool IApiAdapter.SetEmgResolution(string deviceId, byte channels)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                return false;
            }
            armband.setEmgResolution(channels);
            return true;
        }

        bool IApiAdapter.SetModes(string deviceId, byte imuCode, byte emgCode, byte classifierCode)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                return false;
            }
            armband.setModes(imuCode, emgCode, classifierCode);
            return true;
        }

        bool IApiAdapter.SetSleepMode(string deviceId, byte sleepCode)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                return false;
            }
            armband.setSleepMode(sleepCode);
            return true;
        }

        bool IApiAdapter.UpdateBatteryLevel(string deviceId)
        {
            // Unlike the other commands, this one also returns false when the update throws
            // ObjectDisposedException.
            try
            {
                UWPArmband armband;
                if (!deviceList.TryGetValue(deviceId, out armband))
                {
                    return false;
                }
                armband.updateBatteryLevel();
                return true;
            }
            catch(ObjectDisposedException ode)
            {
                Console.WriteLine(ode.Message);
            }
            return false;
        }

        bool IApiAdapter.Vibrate(string deviceId, byte vibrationCode)
        {
            UWPArmband armband;
            if (!deviceList.TryGetValue(deviceId, out armband))
            {
                return false;
            }
            armband.vibrate(vibrationCode);
            return true;
        }

        /// <summary>
        /// The armband stays in deviceList after disconnecting, so a later Connect with the same id
        /// still finds it.
        /// </summary>
        public void disconnectDevice(UWPArmband armband)
        {
            try
            {
                armband.disconnect();
                // Disconnected is reported only after disconnect returns without throwing.
                apiListener.OnConnectionStateChanged(armband.DeviceId, (int)EConnectionState.Disconnected);
            }
            catch (ObjectDisposedException ode)
            {
                Console.WriteLine(ode.Message);
            }
        }
    }
}
