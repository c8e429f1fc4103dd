/*
 * Locally held license state and its offline validation. The parameterized constructor turns
 * relative periods into absolute UTC timestamps measured from construction time. Validate later
 * compares those timestamps, the status and a recomputed secret with the current clock. Validate
 * also records each check time, so a later call on the same object detects the clock moving
 * backwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using FluentResults;

using Link.Licensing.Model.Errors;
using Link.Licensing.Model.Shared;

namespace Link.Licensing.Model.Models
{
    public sealed class LicenseInfo
    {
        public string? LicenseNumber { get; set; }
        public bool HasAutomaticUpdates { get; set; }
        public LicenseStatus Status { get; set; }
        public IEnumerable<Quota>? Quotas { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Secret { get; set; }
        public DateTime? ExpirationTimestamp { get; set; }
        public DateTime? NextValidationTimestamp { get; set; }
        public DateTime? LastValidationTimestamp { get; set; }
        public DateTime? MaxOnlineValidationTimestamp { get; set; }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Lists every public instance property by reflection, printing quotas one per indented
            // line as key and value.
            PropertyInfo[] properties = typeof(LicenseInfo).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                var value = property.GetValue(this);
                // A null Quotas fails this pattern and prints as an empty value on the else
                // branch.
                if (value is IEnumerable<Quota> quotas)
                {
                    stringBuilder.AppendLine(property.Name + ":");
                    foreach (var quota in quotas)
                    {
                        stringBuilder.AppendLine($"\t{quota.Key}: {quota.Value}");
                    }
                }
                else
                {
                    stringBuilder.AppendLine($"{property.Name}: {value}");
                }
            }

            return stringBuilder.ToString();
        }

        public LicenseInfo()
        {
        }

        public LicenseInfo(
            string? licenseNumber, 
            bool hasAutomaticUpdates,
            LicenseStatus status,
            IEnumerable<Quota>? quotas, 
            Guid applicationId, 
            string? secret, 
            ulong? expirationPeriodInSeconds = null,
            uint? validationPeriodInDays = null,
            uint? maxDaysWithoutLicenseValidation = null)
        {
            // One timestamp anchors both day-based periods. For example, 30 and 45 days set the
            // next validation 30 days out and the deadline 45 days out. A null period leaves its
            // timestamp null.
            var now = DateTime.UtcNow;

            LicenseNumber = licenseNumber;
            HasAutomaticUpdates = hasAutomaticUpdates;
            Status = status;
            Quotas = quotas;
            ApplicationId = applicationId;
            Secret = secret;
            // Starts unset, so the first Validate cannot report a tampered clock.
            LastValidationTimestamp = default;
            // The expiration period is in seconds; for example, 86400 gives one day from now.
            ExpirationTimestamp = expirationPeriodInSeconds.HasValue
                ? DateTime.UtcNow.AddSeconds(expirationPeriodInSeconds.Value)
                : default;
            NextValidationTimestamp = validationPeriodInDays.HasValue
                ? now.AddDays(validationPeriodInDays.Value)
                : default;
            MaxOnlineValidationTimestamp = maxDaysWithoutLicenseValidation.HasValue
                ? now.AddDays(maxDaysWithoutLicenseValidation.Value)
                : default;
        }

        public Result Validate(string? reportedLicenseNumber, string reportedHardwareId, Guid reportedApplicationId)
        {
            var now = DateTime.UtcNow;

            // A recorded check time later than now means the clock moved backwards since the last
            // Validate. This check runs before all others.
            if (LastValidationTimestamp is not null && LastValidationTimestamp > now)
            {
                return Result.Fail(new DateTamperedWithError());
            }

            // The check time is saved before the remaining checks, so it is updated even when one
            // of them fails.
            LastValidationTimestamp = now;

            // Only a time strictly later than the deadline fails; a time equal to it passes.
            if (MaxOnlineValidationTimestamp is not null && LastValidationTimestamp > MaxOnlineValidationTimestamp)
            {
                return Result.Fail(new OnlineValidationDeadlineReachedError());
            }

            // The secret ties license number, application and hardware together. Any differing
            // reported value, or a null stored Secret, fails.
            string reportedSearchKey = Secrets.CalculateSecret(reportedLicenseNumber, reportedApplicationId, reportedHardwareId);
            if (reportedSearchKey != Secret)
            {
                return Result.Fail(new InvalidSecretError());
            }

            if (ExpirationTimestamp is not null && now > ExpirationTimestamp)
            {
                return Result.Fail(new ExpiredLicenseError());
            }

            // Any status other than Enabled fails, including Disabled (0).
            if (Status != LicenseStatus.Enabled)
            {
                return Result.Fail(new LicenseNotEnabledError());
            }

            // Checked last, so an overdue revalidation is reported only when the license is
            // otherwise valid.
            if (NextValidationTimestamp is not null && now > NextValidationTimestamp)
            {
                return Result.Fail(new ValidationRequiredError());
            }

            return Result.Ok();
        }
    }
}
