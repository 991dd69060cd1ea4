/*
 * Collects armbands found by a scan, keyed by device id, and sends the main form the full list
 * whenever a new one is added.
 */
using System.Collections.Generic;
using SelneTor.MyoArmbandAPI.Armband;
using SelneTor.MyoArmbandAPI.Manager;

namespace MyoArmbandVisualizer
{
    class ArmbandManager
    {
        private Form1 mainForm;
        private readonly Dictionary<string, Armband> devices = new Dictionary<string, Armband>();

        public ArmbandManager(Form1 mainForm)
        {
            this.mainForm = mainForm;
        }

        public void deviceFoundCallback(DeviceScanResult scanResult)
        {
            MyoArmband armband = MyoArmbandManager.createArmband(scanResult);

            // A result whose id is already known returns before anything is added or refreshed.
            if(devices.ContainsKey(armband.DeviceId))
                return;

            devices.Add(armband.DeviceId, new Armband(armband));

            // The form gets a new array of every known armband, not just the newly found one.
            Armband[] devicesArray = new Armband[devices.Count];
            devices.Values.CopyTo(devicesArray, 0);
            mainForm.refreshDeviceList(devicesArray);
        }
    }
}
