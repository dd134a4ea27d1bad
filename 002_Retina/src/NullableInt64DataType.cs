/*
 * Handles nullable long fields. ConvertValue returns long?, with null and DBNull becoming null and
 * other types converted by NullableConverter. GetStorageValue returns the long or DBNull.
 * IsValidValue wraps ConvertValue in a try, so any conversion failure means invalid.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableInt64DataTypeAttribute : NullableDataTypeAttribute {
		public NullableInt64DataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableInt64DataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableInt64DataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableInt64DataType : BaseNullableDataType {
		public NullableInt64DataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(long?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				long? result = (long?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Values already typed long? are stored directly; other types must be convertible by
		/// NullableConverter or InvalidDataTypeValueException is thrown.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			long? value = null;
			if (dataValue != null) {
				if (dataValue is long?) {
					value = (long?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(long?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (long?)converter.ConvertFrom(dataValue);
					}
					else {
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
					}
				}
			}
			if (!value.HasValue) {
				return DBNull.Value;
			}
			return value;
		}
		/// <summary>
		/// Example: the string "9000000000" exceeds int but fits long, so NullableConverter returns
		/// it as a long? value.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			long? defaultValue = null;
			if (dataValue is long?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is long) {
				return (long?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(long?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
