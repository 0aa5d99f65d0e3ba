// Stand-in for nopCommerce's date/time helper: conversions between UTC and the user's time zone (the server's here).
using System;
using System.Threading.Tasks;

namespace Nop.Services.Helpers;

public partial interface IDateTimeHelper
{
    Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
    DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
}

public partial class DateTimeHelper : IDateTimeHelper
{
    /// <summary>
    /// This stub always uses the machine's local zone; nopCommerce's helper uses the customer's
    /// chosen zone when customers may set one, and otherwise the store's default zone setting.
    /// </summary>
    public virtual Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Local);

    public virtual async Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind)
    {
        dt = DateTime.SpecifyKind(dt, sourceDateTimeKind);
        var currentTimeZone = await GetCurrentTimeZoneAsync();

        return sourceDateTimeKind == DateTimeKind.Utc
            ? TimeZoneInfo.ConvertTimeFromUtc(dt, currentTimeZone)
            : TimeZoneInfo.ConvertTime(dt, currentTimeZone);
    }

    public virtual DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone)
    {
        if (sourceTimeZone.IsInvalidTime(dt))
            return dt;

        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);
    }
}
