/*
 * Turns a configured date setting into the first open posting day, then checks posting dates
 * against it. The nullable result of GetFirstOpenDayAsync is meant to be passed to IsLocked, which
 * locks nothing when it is null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Volo.Abp.Settings;

namespace RenneVel.GeneralLedger.Posting
{
    /// <summary>
    /// First-open-day period lock. Backdating into a closed period is
    /// forbidden. The lock date is stored in application setting
    /// <c>GeneralLedger.PeriodLockBeforeDate</c>; dates on/after it are open.
    /// </summary>
    public static class PostingPeriodLock
    {
        /// <summary>
        /// Gets the first open day, or null when the setting is unset/unparseable
        /// (no lock in effect).
        /// </summary>
        public static async Task<DateTime?> GetFirstOpenDayAsync(ISettingProvider settingProvider)
        {
            var value = await settingProvider.GetOrNullAsync("GeneralLedger.PeriodLockBeforeDate");
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // A value without an offset is read as UTC; one with an offset is converted first, so
            // 23:00 at two hours behind UTC becomes 01:00 next day.
            if (!DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var lockBefore))
            {
                return null;
            }

            // Dropping the time keeps the check whole-day: IsLocked also truncates the posting
            // date, so any time on this day stays open.
            return lockBefore.Date;
        }

        /// <summary>True when the posting date falls in a closed (locked) period.</summary>
        public static bool IsLocked(DateTime date, DateTime? firstOpenDay)
            => firstOpenDay.HasValue && date.Date < firstOpenDay.Value;
    }
}
