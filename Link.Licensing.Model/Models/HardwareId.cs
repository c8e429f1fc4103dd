/*
 * Builds a machine identifier with the DeviceId library from platform-specific hardware and OS
 * sources. It returns an empty string if the result is null.
 */
using DeviceId;

namespace Link.Licensing.Model.Models
{
    public static class HardwareId
    {
        public static string GenerateHardwareId()
        {
            // Each On* callback applies only when running on that operating system.
            var deviceId = new DeviceIdBuilder()
            .OnWindows(windowsBuilder =>
            {
                windowsBuilder.AddWindowsDeviceId().AddMachineGuid();
            })
            .OnLinux(linuxBuilder =>
            {
                linuxBuilder.AddCpuInfo().AddMotherboardSerialNumber().AddMachineId();
            })
            .OnMac(macBuilder =>
            {
                macBuilder.AddPlatformSerialNumber().AddSystemDriveSerialNumber();
            });

            return deviceId.ToString() ?? "";
        }
    }
}
