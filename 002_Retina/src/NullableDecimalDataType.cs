/*
 * Handles nullable decimal fields. ConvertValue returns decimal?, mapping null and DBNull to null
 * and using NullableConverter for other source types. GetStorageValue goes the other way and
 * returns DBNull when there is no value. IsValidValue is true exactly when ConvertValue does not
 * throw, so validation and conversion accept the same inputs.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableDecimalDataTypeAttribute : NullableDataTypeAttribute {
		public NullableDecimalDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableDecimalDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableDecimalDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableDecimalDataType : BaseNullableDataType {
		public NullableDecimalDataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(decimal?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				decimal? result = (decimal?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// DBNull is not special-cased here as it is in ConvertValue; it reaches NullableConverter
		/// and passes only if the converter can convert from DBNull.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			decimal? value = null;
			if (dataValue != null) {
				if (dataValue is decimal?) {
					value = (decimal?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(decimal?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (decimal?)converter.ConvertFrom(dataValue);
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
		/// Example: the string "12.5" is not a decimal, so it reaches NullableConverter, which
		/// converts from string using the current culture and yields 12.5 where a point is the
		/// decimal separator.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			decimal? defaultValue = null;
			if (dataValue is decimal?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is decimal) {
				return (decimal?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(decimal?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
