/*
 * Holds one account's device list in static fields for the life of the process, keyed by the
 * trimmed, lowercased account name; a Save for any account replaces the previous entry. TryGet
 * succeeds only for that account while the entry is younger than MaxAge.
 */
using System;
using System.Collections.Generic;

namespace ValvoTix
{
    /// <summary>
    /// Caché en memoria (no en disco) de la lista de dispositivos EZCloud de la sesión,
    /// asociada a una cuenta. Caduca tras un día.
    /// </summary>
    internal static class EzCloudDeviceCache
    {
        internal static readonly TimeSpan MaxAge = TimeSpan.FromDays(1);
        private static string _account;
        private static List<EzCloudDevice> _devices;
        private static DateTime _savedUtc;

        internal static bool TryGet(string account, out List<EzCloudDevice> devices, out DateTime savedUtc)
        {
            devices = null;
            savedUtc = DateTime.MinValue;
            if (_devices == null || _account == null || _account != Normalize(account))
            {
                return false;
            }
            // An entry saved at 10:00 UTC misses at exactly 10:00 the next day, since equality
            // counts as expired.
            if (DateTime.UtcNow - _savedUtc >= MaxAge)
            {
                return false;
            }
            // Copies the list so callers cannot change the stored one; device objects are shared.
            devices = new List<EzCloudDevice>(_devices);
            savedUtc = _savedUtc;
            return true;
        }

        internal static void Save(string account, List<EzCloudDevice> devices)
        {
            _account = Normalize(account);
            _devices = new List<EzCloudDevice>(devices);
            _savedUtc = DateTime.UtcNow;
        }

        private static string Normalize(string account)
        {
            // A null account becomes "", and " User@Mail " becomes "user@mail".
            return (account ?? "").Trim().ToLowerInvariant();
        }
    }
}
