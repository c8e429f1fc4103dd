/*
 * Contract for three timers, each started with a UTC timestamp and stoppable. By name they pair
 * with events for license expiry, a due revalidation and a reached validation deadline, whose
 * handlers take a sender and EventArgs.
 */
using System;

using Link.Licensing.Model.Models;

namespace Link.Licensing.Model.Interfaces
{
    public interface IEventPublisher
    {
        event Events.LicenseNeedsValidationEventHandler? LicenseNeedsValidationEvent;
        event Events.LicenseValidationDeadlineEventHandler? LicenseValidationDeadlineEvent;
        event Events.LicenseExpiredEventHandler? LicenseExpiredEvent;

        void StartLicenseExpiredTimer(DateTime expirationTimestampUtc);
        void StopLicenseExpiredTimer();

        void StartLicenseNeedsValidationTimer(DateTime revalidationTimestampUtc);
        void StopLicenseNeedsValidationTimer();

        void StartLicenseValidationDeadlineTimer(DateTime deadlineTimestampUtc);
        void StopLicenseValidationDeadlineTimer();
    }
}
