/*
 * Writes a LocalLicenseInfo that pairs this machine's hardware id with a license number supplied
 * by the caller, encrypted to "hardware.dat", in a blocking and an async form. The provider's
 * Result is returned as is. The supplied number is not compared with "license.key" here.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentResults;
using Link.Licensing.Model.Interfaces;
using Link.Licensing.Model.Models;

namespace Link.Licensing
{
    public sealed class OfflineLicenseValidationDataGenerator
        : IOfflineLicenseValidationDataGenerator
    {
        private readonly IEncryptedJsonFileProvider _encryptedJsonFileProvider;

        public OfflineLicenseValidationDataGenerator(
            IEncryptedJsonFileProvider encryptedJsonFileProvider)
        {
            _encryptedJsonFileProvider = encryptedJsonFileProvider;
        }

        public Result GenerateEncryptedLicenseDataForOfflineValidation(
            string reportedLicenseNumber)
        {
            // The hardware id is computed on each call, so the file always describes the machine
            // the method runs on.
            LocalLicenseInfo localLicenseInfo = new LocalLicenseInfo(
                HardwareId.GenerateHardwareId(), reportedLicenseNumber
            );

            return _encryptedJsonFileProvider.WriteToFile(
                localLicenseInfo, "hardware.dat"
            );
        }

        public async Task<Result> GenerateEncryptedLicenseDataForOfflineValidationAsync(
            string reportedLicenseNumber,
            CancellationToken cancellationToken)
        {
            LocalLicenseInfo localLicenseInfo = new LocalLicenseInfo(
                HardwareId.GenerateHardwareId(), reportedLicenseNumber
            );

            return await _encryptedJsonFileProvider.WriteToFileAsync(
                localLicenseInfo, "hardware.dat", cancellationToken
            );
        }
    }
}
