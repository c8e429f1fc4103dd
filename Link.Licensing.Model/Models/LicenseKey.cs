/*
 * Wrapper for a license number, possibly null, that is its only data.
 */
namespace Link.Licensing.Model.Models
{
    public sealed class LicenseKey
    {
        public string? LicenseNumber { get; set; }

        public LicenseKey(string? licenseNumber)
        {
            LicenseNumber = licenseNumber;
        }
    }
}
