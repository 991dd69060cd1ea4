using System;

namespace SelneTor.MyoArmbandAPI.Manager
{
    public class DeviceScanResult
    {
        public DeviceScanResult(string deviceName, ulong deviceAddress)
        {
            DeviceName = deviceName;
            DeviceAddress = deviceAddress;
        }

        public string DeviceName { get; set; }
        public ulong DeviceAddress { get; set; }
        /// <summary>
        /// The id is the address in lowercase hex with no padding, so it matches the keys
        /// MyoArmbandManager and MyoArmband build the same way.
        /// </summary>
        public string DeviceId { get { return DeviceAddress.ToString("x").Replace("\0", string.Empty); } }

    }
}
