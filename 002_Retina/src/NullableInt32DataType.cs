/*
 * Handles nullable int fields. ConvertValue maps null and DBNull to null, returns int values as
 * they are and converts other source types through NullableConverter. GetStorageValue returns the
 * int for storage or DBNull when there is none. IsValidValue is true when ConvertValue completes,
 * keeping the two checks aligned.
 */
using System;
using System.ComponentModel;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableInt32DataTypeAttribute : NullableDataTypeAttribute {
		public NullableInt32DataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableInt32DataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableInt32DataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}

	public sealed class NullableInt32DataType : BaseNullableDataType {
		public NullableInt32DataType(object nullvalue) : base(nullvalue) { }

		public override Type BaseType {
			get {
				return typeof(int?);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				int? result = (int?)ConvertValue(dataValue);
				return true;
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Inputs that are not int? go through NullableConverter; an unsupported source type throws
		/// InvalidDataTypeValueException, and a converted null becomes DBNull.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			int? value = null;
			if (dataValue != null) {
				if (dataValue is int?) {
					value = (int?)dataValue;
				}
				else {
					NullableConverter converter = new NullableConverter(typeof(int?));
					if (converter.CanConvertFrom(dataValue.GetType())) {
						value = (int?)converter.ConvertFrom(dataValue);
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
		/// Example: the string "15" converts to 15, an empty string becomes null through
		/// NullableConverter, and an unsupported type throws.
		/// </summary>
		public override object ConvertValue(object dataValue) {
			int? defaultValue = null;
			if (dataValue is int?) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			else if (dataValue is int) {
				return (int?)dataValue;
			}
			else {
				NullableConverter converter = new NullableConverter(typeof(int?));
				if (converter.CanConvertFrom(dataValue.GetType())) {
					return converter.ConvertFrom(dataValue);
				}
				throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
			}
		}
	}
}
