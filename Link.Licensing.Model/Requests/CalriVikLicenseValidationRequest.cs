/*
 * Data sent for license validation: application ID, hardware ID, an optional license number, the
 * application version and an optional platform. Private setters mean the constructor fixes every
 * value. The first three correspond to the inputs that LicenseInfo.Validate hashes into its
 * secret.
 */
using System;

using Link.Licensing.Model.Models;

namespace Link.Licensing.Model.Requests
{
    public sealed class CalriVikLicenseValidationRequest
    {
        public Guid ApplicationId { get; private set; }
        public string HardwareId { get; private set; }
        public string? LicenseNumber { get; private set; }
        public string ApplicationVersion { get; private set; }
        public OsPlatform? Platform { get; private set; }

        public CalriVikLicenseValidationRequest(Guid applicationId, string hardwareId, string? licenseNumber, string applicationVersion, OsPlatform? platform)
        {
            ApplicationId = applicationId;
            HardwareId = hardwareId;
            LicenseNumber = licenseNumber;
            ApplicationVersion = applicationVersion;
            Platform = platform;
        }
    }
}
