using System;
using TimeZoneConverter;

namespace ALVORIA.CrmDataProvider.MetaData
{
    /// <summary>
    /// One CRM time zone definition; standardname is the Windows time zone id CRM stores.
    /// </summary>
    public class TimeZoneInfoCacheItem
    {
        public string userinterfacename { get; set; }
        public Guid timezonedefinitionid { get; set; }
        public int timezonecode { get; set; }
        public string standardname { get; set; }
        public int retiredorder { get; set; }
        public string daylightname { get; set; }

        /// <summary>
        /// The UTC time in this item's zone (found through TimeZoneConverter, as Mono knows only IANA ids).
        /// </summary>
        public DateTime ConvertFromUTC(DateTime inUtc)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(inUtc, DateTimeKind.Utc), TZConvert.GetTimeZoneInfo(standardname));
        }
    }
}
