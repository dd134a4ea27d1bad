/*
 * Maps a nullable bool field to and from storage. ConvertValue turns incoming values, including
 * null and DBNull, into bool?, and GetStorageValue turns a bool? or convertible value back into a
 * bool or DBNull. IsValidValue reports whether ConvertValue succeeds, so validation and conversion
 * accept the same inputs. The attribute passes its null value both to its base and as the
 * constructor argument, defaulting to an empty string.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableBoolDataTypeAttribute : NullableDataTypeAttribute {
		public NullableBoolDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableBoolDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableBoolDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableBoolDataType : BaseNullableDataType {
		public NullableBoolDataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(bool?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				bool? result = (bool?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Values that are neither bool nor null go through NullableConverter; a string such as
		/// "true" converts if the converter accepts strings, and an unsupported source type raises
		/// InvalidDataTypeValueException.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			bool? defaultValue = null;
			if (dataValue is bool?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is bool) {
				return (bool?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(bool?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
		public override object GetStorageValue(object dataValue) {
			bool? value = null;
			if (dataValue != null) {
				if (dataValue is bool?) {
					value = (bool?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(bool?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (bool?)converter.ConvertFrom(dataValue);
					}
					else {
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
					}
				}
			}
			// A null result, whether from a null input or from conversion, is stored as DBNull.
			if (!value.HasValue) {
				return DBNull.Value;
			}
			return value;
		}
	}
}
