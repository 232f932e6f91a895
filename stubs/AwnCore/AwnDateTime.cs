// Stand-in for the core library's AwnDateTime (CyneRa.AwnCore, not available here):
// a time stamp that knows which clock it comes from.
using System;
using System.Globalization;

namespace CyneRa.AwnCore
{
    public class AwnDateTime
    {
        public AwnDateTime() : this(AwnDateTimeType.Now) { }

        public AwnDateTime(AwnDateTimeType type)
        {
            Type = type;
            Time = type == AwnDateTimeType.Void ? new DateTime(0) : type == AwnDateTimeType.DateNow ? DateTime.Today : DateTime.Now;
        }

        public AwnDateTime(DateTime time)
        {
            Type = AwnDateTimeType.Now;
            Time = time;
        }

        public AwnDateTimeType Type { get; set; }

        public DateTime Time { get; set; }

        public override string ToString()
        {
            return Time.ToString(CultureInfo.CurrentCulture);
        }

        public static implicit operator DateTime(AwnDateTime m)
        {
            return m == null ? new DateTime(0) : m.Time;
        }
    }
}
