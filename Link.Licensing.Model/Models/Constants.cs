/*
 * Shared constants: the default validation endpoint used by ICalriVikProvider, relative file names
 * for the license key and license info, and two API keys.
 */
namespace Link.Licensing.Model.Models
{
    public static class Constants
    {
        public const string LicenseValidationEndpoint = "https://api.license-server.example/api/licenses/validate";

        public const string LicenseKeyPath = "license.key";
        public const string LicenseInfoPath = "license.info";

        public const string ProdApiKey = "YOUR_PROD_API_KEY";
        public const string DevApiKey = "YOUR_DEV_API_KEY";
    }
}
