/*
 * Holder for three event delegate types with the standard sender and EventArgs shape, used by the
 * license events of IEventPublisher.
 */
using System;

namespace Link.Licensing.Model.Models
{
    public sealed class Events
    {
        public delegate void LicenseNeedsValidationEventHandler(object sender, EventArgs args);
        public delegate void LicenseValidationDeadlineEventHandler(object sender, EventArgs args);
        public delegate void LicenseExpiredEventHandler(object sender, EventArgs args);

        public Events() { }
    }
}
