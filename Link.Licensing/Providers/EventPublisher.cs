/*
 * Raises three one-shot events at given UTC times: license expired, revalidation due, and
 * validation deadline reached. Each event owns a TimerInfo wrapping a System.Threading.Timer,
 * whose callbacks run on thread-pool threads. A Timer due time cannot exceed Int32.MaxValue
 * milliseconds, about 24.8 days, so a longer delay is split: the timer fires at the cap, the
 * callback sees hasOverflow and restarts toward the stored original timestamp, and only a firing
 * without overflow raises the event and stops the timer.
 */
using System;
using System.Threading;
using Link.Licensing.Model.Interfaces;
using static Link.Licensing.Model.Models.Events;

namespace Link.Licensing.Providers
{
    public class EventPublisher : IEventPublisher
    {
        /// <summary>
        /// A mutable struct stored in fields and always called through the field, so Start and Stop
        /// change the stored value; calling them on a local copy would leave the field's timer
        /// state unchanged.
        /// </summary>
        private struct TimerInfo
        {
            public Timer timer;
            public bool hasOverflow;
            public DateTime originalTimestampUtc;
            public bool isTimerStopped;

            public void Start(
                DateTime firingTimestampUtc,
                TimerCallback callback)
            {
                DateTime nowUtc = DateTime.UtcNow;
                TimeSpan utcDifference = firingTimestampUtc - nowUtc;

                // A timestamp now or in the past gives 1 ms, so the event fires almost at once.
                // Example: 30 days is 2,592,000,000 ms, which exceeds 2,147,483,647. The timer is
                // set to 2,147,483,647 with hasOverflow true, and on that firing the remaining
                // 444,516,353 ms fits, so the next firing raises the event.
                long millisecondsUntil = (long)(
                    utcDifference.TotalMilliseconds <= 0
                        ? 1
                        : utcDifference.TotalMilliseconds);
                int minimumMilliseconds = (int)Math.Min(millisecondsUntil, Int32.MaxValue);

                if (millisecondsUntil > Int32.MaxValue)
                {
                    hasOverflow = true;
                }
                else
                {
                    hasOverflow = false;
                }

                // A new Timer is created, and originalTimestampUtc recorded, only when there is no
                // timer or it was stopped. Otherwise the running timer is rescheduled with Change
                // and originalTimestampUtc keeps its earlier value, which later overflow restarts
                // use.
                if (timer is null || isTimerStopped)
                {
                    originalTimestampUtc = firingTimestampUtc;
                    timer = new Timer(callback, null, minimumMilliseconds, Timeout.Infinite);
                }
                else
                {
                    timer.Change(minimumMilliseconds, Timeout.Infinite);
                }
                
                isTimerStopped = false;
            }

            /// <summary>
            /// Disarms the timer but keeps the instance; isTimerStopped makes the next Start create
            /// a new Timer.
            /// </summary>
            public void Stop()
            {
                timer?.Change(Timeout.Infinite, Timeout.Infinite);
                isTimerStopped = true;
            }
        }

        private TimerInfo _licenseExpirationTimerInfo;
        private TimerInfo _licenseNeedsValidationTimerInfo;
        private TimerInfo _licenseValidationDeadlineTimerInfo;

        public event LicenseExpiredEventHandler LicenseExpiredEvent;
        public event LicenseNeedsValidationEventHandler LicenseNeedsValidationEvent;
        public event LicenseValidationDeadlineEventHandler LicenseValidationDeadlineEvent;

        /// <summary>
        /// Raises nothing when there are no subscribers; virtual so a subclass can change how the
        /// event is raised.
        /// </summary>
        public virtual void OnLicenseExpired(EventArgs args)
        {
            LicenseExpiredEvent?.Invoke(this, args);
        }

        public void StartLicenseExpiredTimer(DateTime expirationTimestampUtc)
        {
            _licenseExpirationTimerInfo.Start(
                expirationTimestampUtc,
                OnExpirationTimerElapsed
            );
        }

        public void StopLicenseExpiredTimer()
        {
            _licenseExpirationTimerInfo.Stop();
        }

        private void OnExpirationTimerElapsed(Object state)
        {
            // An overflow firing only means the cap was reached. Restarting from
            // originalTimestampUtc recomputes the remaining delay against the current time and
            // does not raise the event.
            if (_licenseExpirationTimerInfo.hasOverflow)
            {
                _licenseExpirationTimerInfo.Start(
                    _licenseExpirationTimerInfo.originalTimestampUtc,
                    OnExpirationTimerElapsed
                );
                return;
            }

            FireLicenseExpiredEvent();
        }

        /// <summary>
        /// The event is raised before Stop, so a Start called by a handler during the event is
        /// disarmed by the Stop that follows. The other two fire methods call Stop first.
        /// </summary>
        private void FireLicenseExpiredEvent()
        {
            OnLicenseExpired(EventArgs.Empty);
            _licenseExpirationTimerInfo.Stop();
        }

        public virtual void OnLicenseNeedsValidation(EventArgs args)
        {
            LicenseNeedsValidationEvent?.Invoke(this, args);
        }

        public void StartLicenseNeedsValidationTimer(DateTime revalidationTimestampUtc)
        {
            _licenseNeedsValidationTimerInfo.Start(
                revalidationTimestampUtc,
                OnNeedsValidationTimerElapsed
            );
        }

        public void StopLicenseNeedsValidationTimer()
        {
            _licenseNeedsValidationTimerInfo.Stop();
        }

        private void OnNeedsValidationTimerElapsed(Object state)
        {
            if (_licenseNeedsValidationTimerInfo.hasOverflow)
            {
                _licenseNeedsValidationTimerInfo.Start(
                    _licenseNeedsValidationTimerInfo.originalTimestampUtc,
                    OnNeedsValidationTimerElapsed
                );
                return;
            }

            FireLicenseNeedsValidationTimer();
        }

        private void FireLicenseNeedsValidationTimer()
        {
            // Stopping first means a handler that calls StartLicenseNeedsValidationTimer gets a
            // fresh, armed timer.
            _licenseNeedsValidationTimerInfo.Stop();
            OnLicenseNeedsValidation(EventArgs.Empty);
        }

        public virtual void OnLicenseValidationDeadline(EventArgs args)
        {
            LicenseValidationDeadlineEvent?.Invoke(this, args);
        }

        public void StartLicenseValidationDeadlineTimer(DateTime deadlineTimestampUtc)
        {
            _licenseValidationDeadlineTimerInfo.Start(
                deadlineTimestampUtc,
                OnLicenseValidationDeadlineTimerElapsed
            );
        }

        public void StopLicenseValidationDeadlineTimer()
        {
            _licenseValidationDeadlineTimerInfo.Stop();
        }

        private void OnLicenseValidationDeadlineTimerElapsed(Object state)
        {
            if (_licenseValidationDeadlineTimerInfo.hasOverflow)
            {
                _licenseValidationDeadlineTimerInfo.Start(
                    _licenseValidationDeadlineTimerInfo.originalTimestampUtc,
                    OnLicenseValidationDeadlineTimerElapsed
                );
                return;
            }

            FireLicenseValidationDeadlineTimer();
        }

        private void FireLicenseValidationDeadlineTimer()
        {
            // Stopping before raising the event lets a handler schedule a new deadline timer that
            // stays armed.
            _licenseValidationDeadlineTimerInfo.Stop();
            OnLicenseValidationDeadline(EventArgs.Empty);
        }
    }
}
