/*
 * Handles nullable short fields. ConvertValue yields short?, treating null and DBNull as null and
 * passing other source types to NullableConverter. GetStorageValue returns the short or DBNull.
 * IsValidValue simply tests whether ConvertValue throws, so it accepts exactly what conversion
 * accepts.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableInt16DataTypeAttribute : NullableDataTypeAttribute {
		public NullableInt16DataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableInt16DataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableInt16DataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	public sealed class NullableInt16DataType : BaseNullableDataType {
		public NullableInt16DataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(short?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				short? result = (short?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		public override object GetStorageValue(object dataValue) {
			short? value = null;
			if (dataValue != null) {
				if (dataValue is short?) {
					value = (short?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(short?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (short?)converter.ConvertFrom(dataValue);
					}
					else {
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
					}
				}
			}
			// The short? is widened to int? only to test HasValue; a null short? stays null after
			// widening, so the check matches value.HasValue.
			if (!((int?)value).HasValue) {
				return DBNull.Value;
			}
			return value;
		}
		/// <summary>
		/// Example: the string "42" reaches NullableConverter and becomes 42 as short?, while a
		/// value beyond the short range such as "70000" makes the converter throw, which
		/// IsValidValue reports as invalid.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			short? defaultValue = null;
			if (dataValue is short?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is short) {
				return (short?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(short?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
