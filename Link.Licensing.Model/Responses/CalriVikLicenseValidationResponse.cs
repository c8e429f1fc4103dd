/*
 * Validation result carrying relative periods instead of dates. ExpirationPeriodInSeconds,
 * ValidationPeriodInDays and MaxDaysWithoutLicenseValidation match LicenseInfo constructor
 * arguments, which turn them into absolute UTC timestamps. When read through the Json helpers,
 * constructor parameters bind by name to the camelCase JSON properties, so each parameter name
 * must match its property.
 */
using System;
using System.Collections.Generic;

using Link.Licensing.Model.Models;

namespace Link.Licensing.Model.Responses
{
    public sealed class CalriVikLicenseValidationResponse
    {
        public string? LicenseNumber { get; set; }
        /// <summary>
        /// Seconds until expiry, counted from when the LicenseInfo is built. A null value leaves
        /// the expiration timestamp unset.
        /// </summary>
        public ulong? ExpirationPeriodInSeconds { get; set; }
        public uint? ValidationPeriodInDays { get; set; }
        public bool HasAutomaticUpdates { get; set; }
        public LicenseStatus Status { get; set; }
        public IEnumerable<Quota>? Quotas { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Secret { get; set; }
        public uint? MaxDaysWithoutLicenseValidation { get; set; }

        public CalriVikLicenseValidationResponse(string? licenseNumber, ulong? expirationPeriodInSeconds, uint? validationPeriodInDays, bool hasAutomaticUpdates, LicenseStatus status, IEnumerable<Quota>? quotas, Guid applicationId, string? secret, uint? maxDaysWithoutLicenseValidation)
        {
            LicenseNumber = licenseNumber;
            ExpirationPeriodInSeconds = expirationPeriodInSeconds;
            ValidationPeriodInDays = validationPeriodInDays;
            HasAutomaticUpdates = hasAutomaticUpdates;
            Status = status;
            Quotas = quotas;
            ApplicationId = applicationId;
            Secret = secret;
            MaxDaysWithoutLicenseValidation = maxDaysWithoutLicenseValidation;
        }
    }
}
