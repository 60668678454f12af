// Stands in for the client's SDK (VideoOS.Platform.Util): a span of time, such as the timeline's selected interval.
using System;

namespace VideoOS.Platform.Util
{
    public class TimeInterval
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public TimeSpan Duration => EndTime - StartTime;
    }
}
