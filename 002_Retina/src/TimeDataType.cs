/*
 * Maps a TimeSpan field to a tick count in storage. ConvertValue builds a TimeSpan from ticks held
 * as long, decimal or ulong, or from a date-time value's time of day. Null and DBNull become a
 * zero span. GetStorageValue returns the ticks, using DBNull for zero when the type is nullable.
 */
using System;

namespace Retina {
    public sealed class TimeDataType : BaseDataType {
        public TimeDataType(bool isNullable) : base(isNullable) {}

        public override Type BaseType {
            get { return typeof(TimeSpan); }
        }

        /// <summary>
        /// Other values are valid if Convert.ToDateTime accepts them, matching the last step of
        /// ConvertValue.
        /// </summary>
        public override bool IsValidValue(object dataValue) {
            if (dataValue is TimeSpan) {
                return true;
            }
            if (dataValue == null || dataValue == DBNull.Value) {
                return IsNullable;
            }
            try {
                Convert.ToDateTime(dataValue);
                return true;
            } catch{}
            return false;
        }

        public override object ConvertValue(object dataValue) {
            if (dataValue is TimeSpan) {
                return dataValue;
            }
            if (dataValue is long) {
                return new TimeSpan((long)dataValue);
            }
            if (dataValue is decimal) {
                return new TimeSpan(Convert.ToInt64(dataValue));
            }
            if (dataValue is ulong) {
                return new TimeSpan(Convert.ToInt64(dataValue));
            }
            if (dataValue == null || dataValue == DBNull.Value) {
                return new TimeSpan(0);
            }
            DateTime tmp = Convert.ToDateTime(dataValue);
            return tmp.TimeOfDay;
        }
        public override object GetStorageValue(object dataValue) {
            long ticks = ((TimeSpan)dataValue).Ticks;
            // Null reads back as a zero TimeSpan, so for nullable fields a zero span is stored as
            // DBNull. Example: 90 seconds stores 900000000 ticks.
            if (ticks == 0 && IsNullable) { 
                return DBNull.Value;
            }
            return ticks;
        }
    }
}
