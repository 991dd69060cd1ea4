/*
 * Delegates for scan hits and scan end, held by MyoArmbandManager for one scan.
 */
namespace SelneTor.MyoArmbandAPI.Manager
{
    public delegate void DeviceFoundCallback(DeviceScanResult scanResult);
    public delegate void DeviceScanFinishedCallback();
}
