/*
 * Handles nullable float fields. ConvertValue produces float?, treating null and DBNull as null
 * and using NullableConverter for other types. GetStorageValue returns the float or DBNull when
 * empty. IsValidValue reports whether ConvertValue runs without throwing, so both accept the same
 * inputs.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableSingleDataTypeAttribute : NullableDataTypeAttribute {
		public NullableSingleDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableSingleDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableSingleDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableSingleDataType : BaseNullableDataType {
		public NullableSingleDataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(float?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				float? result = (float?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Conversion failures throw rather than becoming null, so a caller storing unchecked input
		/// should expect InvalidDataTypeValueException or a converter exception.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			float? value = null;
			if (dataValue != null) {
				if (dataValue is float?) {
					value = (float?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(float?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (float?)converter.ConvertFrom(dataValue);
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
		/// Example: the string "1.5" reaches NullableConverter and yields 1.5 as float? where the
		/// current culture uses a point as the decimal separator.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			float? defaultValue = null;
			if (dataValue is float?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is float) {
				return (float?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(float?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
