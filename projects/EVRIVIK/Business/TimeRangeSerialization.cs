/*
 * Writes a TimeRange to JSON and reads one back, passing the object straight to JSON with no
 * intermediate class.
 */
using EVRIVIK.IO;

namespace EVRIVIK.Business
{
    public static class TimeRangeSerialization
    {
        public static string ToJSON(this TimeRange tp)
        {
            return JSON.Serialize(tp);
        }

        public static TimeRange FromJSON(string json)
        {
            TimeRange tp = JSON.Deserialize<TimeRange>(json);
            return tp;
        }
    }
}
