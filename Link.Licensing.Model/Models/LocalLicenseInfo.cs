/*
 * Immutable pair of a hardware ID and a license number, both set once in the constructor.
 */
namespace Link.Licensing.Model.Models
{
    public sealed class LocalLicenseInfo
    {
        public string HardwareId { get; }
        public string LicenseNumber { get; }

        public LocalLicenseInfo(string hardwareId, string licenseNumber)
        {
            HardwareId = hardwareId;
            LicenseNumber = licenseNumber;
        }
    }
}
