/*
 * Handles nullable double fields. ConvertValue produces double?, with null and DBNull both
 * becoming null and other source types going through NullableConverter. GetStorageValue turns a
 * double? or convertible value into a double for storage, or into DBNull when empty. Validation is
 * defined as ConvertValue completing without an exception.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableDoubleDataTypeAttribute : NullableDataTypeAttribute {
		public NullableDoubleDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableDoubleDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableDoubleDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableDoubleDataType : BaseNullableDataType {
		public NullableDoubleDataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(double?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				double? result = (double?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// A value whose type NullableConverter cannot convert from raises
		/// InvalidDataTypeValueException instead of being stored as null.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			double? value = null;
			if (dataValue != null) {
				if (dataValue is double?) {
					value = (double?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(double?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (double?)converter.ConvertFrom(dataValue);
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
		/// Example: an int 3 is neither double? nor null, so it reaches NullableConverter and is
		/// accepted only if that converter can convert from int; otherwise
		/// InvalidDataTypeValueException is thrown.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			double? defaultValue = null;
			if (dataValue is double?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is double) {
				return (double?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(double?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
