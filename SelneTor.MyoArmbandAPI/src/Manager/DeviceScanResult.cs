/*
 * Carries one scan hit, a name and numeric address, to the found callback; DeviceId renders the
 * address as lowercase hex without leading zeros.
 */
using System;

namespace SelneTor.MyoArmbandAPI.Manager
{
    public class DeviceScanResult
    {
        public DeviceScanResult(string deviceName, ulong deviceAddress)
        {
            this.DeviceName = deviceName;
            this.DeviceAddress = deviceAddress;
        }

        public string DeviceName { get; set; }
        public ulong DeviceAddress { get; set; }
        /// <summary>
        /// The id is the address in lowercase hex with no padding, so it matches the keys
        /// MyoArmbandManager and MyoArmband build the same way.
        /// </summary>
        public string DeviceId { get => this.DeviceAddress.ToString("x").Replace("\0", string.Empty); }
    }
}
