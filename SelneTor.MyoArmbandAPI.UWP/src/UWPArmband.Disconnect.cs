using System;

namespace SelneTor.MyoArmbandAPI.UWP
{
    public partial class UWPArmband
    {
        //Release the device, which ends the link, and forget the characteristics so that the next connect establishes them again.
        public void disconnect()
        {
            if (BluetoothDevice != null)
            {
                BluetoothDevice.ConnectionStatusChanged -= ConnectionStatus_ValueChanged;
                BluetoothDevice.Dispose();
                BluetoothDevice = null;
            }

            BatteryCharacteristic = null;
            CommandCharacteristic = null;
            IMUCharacteristic = null;
            ClassifierCharacteristic = null;
            Array.Clear(EMGCharacteristic, 0, EMGCharacteristic.Length);
        }
    }
}
