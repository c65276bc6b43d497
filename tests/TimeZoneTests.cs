/*
 * Checks ConvertFromUTC, which turns a UTC time into local time for a numeric time zone code with
 * daylight saving applied; the rows expect code 85 one hour ahead in one season and equal in the
 * other, and code 4 seven or eight hours behind.
 */
using System;
using Xunit;

namespace ALVORIA.Tests
{
    public class TimeZoneTests
    {
        [Theory]
        [InlineData(85, "2026-07-01T12:00:00", "2026-07-01T13:00:00")]
        [InlineData(85, "2026-01-15T12:00:00", "2026-01-15T12:00:00")]
        [InlineData(4, "2026-07-01T12:00:00", "2026-07-01T05:00:00")]
        [InlineData(4, "2026-01-15T12:00:00", "2026-01-15T04:00:00")]
        public void ConvertFromUTC_gives_local_time_with_daylight_saving(int code, string utc, string local)
        {
            Assert.Equal(DateTime.Parse(local), DateTime.Parse(utc).ConvertFromUTC(code));
        }

        [Fact]
        public void A_standard_name_that_is_no_windows_zone_is_not_found()
        {
            // Code 135 maps to a standard name Windows does not know, so TimeZoneNotFoundException
            // is expected.
            Assert.Throws<TimeZoneNotFoundException>(() => DateTime.UtcNow.ConvertFromUTC(135));
        }
    }
}
