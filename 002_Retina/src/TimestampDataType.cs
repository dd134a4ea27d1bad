/*
 * Wraps storage values in Timestamp objects. ConvertValue puts any non-Timestamp value into a new
 * Timestamp's StorageValue, and GetStorageValue returns a Timestamp whose StorageValue is at least
 * DBNull.
 */
using System;

namespace Retina {
	public class TimestampDataType : BaseDataType {
		
		public override Type BaseType {
			get { return typeof(Timestamp); }
		}
		public override object ConvertValue(object dataValue) {
			if (dataValue is Timestamp) {
				return dataValue;
			}
			return new Timestamp { StorageValue = dataValue };
		}
		public override bool IsValidValue(object dataValue) {
			if (dataValue == null || dataValue is Timestamp) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Null input is replaced by a fresh Timestamp, so the result is never null and a missing
		/// StorageValue becomes DBNull.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			Timestamp timestampValue = new Timestamp();
			if (dataValue == null) {
				dataValue = timestampValue;
			}
			timestampValue = (Timestamp)dataValue;
			if (timestampValue.StorageValue == null) {
				timestampValue.StorageValue = DBNull.Value;
			}
			return timestampValue;
		}
	}
}
