/*
 * Builds a LicenseKey from a license number and stores it through the encrypted JSON file provider
 * under "license.key", with an async and a blocking form. The provider's Result is handed back
 * unchanged, so write and serialization failures reach the caller as failed Results, not
 * exceptions.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Link.Licensing.Model.Interfaces;
using Link.Licensing.Model.Models;

namespace Link.Licensing
{
    public sealed class LicenseKeyGenerator : ILicenseKeyGenerator
    {
        private readonly IEncryptedJsonFileProvider _encryptedJsonFileProvider;

        public LicenseKeyGenerator(IEncryptedJsonFileProvider encryptedJsonFileProvider)
        {
            _encryptedJsonFileProvider = encryptedJsonFileProvider;
        }

        public async Task<Result> GenerateLicenseKeyFileAsync(
            string licenseNumber,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // "license.key" must match the path LicenseValidator reads; if the two differ,
            // validation throws MissingLicenseKeyException because the key file cannot be found.
            LicenseKey licenseKeyFile = new LicenseKey(licenseNumber);

            Result result = await _encryptedJsonFileProvider.WriteToFileAsync(
                licenseKeyFile,
                "license.key",
                cancellationToken
            );

            return result;
        }

        public Result GenerateLicenseKeyFile(string licenseNumber)
        {
            LicenseKey licenseKeyFile = new LicenseKey(licenseNumber);

            Result result = _encryptedJsonFileProvider.WriteToFile(
                licenseKeyFile,
                "license.key"
            );

            return result;
        }
    }
}
