/*
 * Describes a char field whose validation and conversion both use Convert.ToChar with the current
 * culture, so a value is valid exactly when it converts.
 */
using System;
using System.Globalization;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property | 
		AttributeTargets.Field)]
	public sealed class CharDataTypeAttribute : DataTypeAttribute {
		public CharDataTypeAttribute() : 
			base(typeof(CharDataType).AssemblyQualifiedName) {
		}
	}

	public sealed class CharDataType : BaseDataType {
		public override Type BaseType {
			get {
				return typeof(char);
			}
		}
		public override bool IsValidValue(object dataValue) {
			try {
				Convert.ToChar(dataValue, CultureInfo.CurrentCulture);
				return true;
			} catch {
				return false;
			}
		}
		public override object ConvertValue(object dataValue) {
			return Convert.ToChar(dataValue, CultureInfo.CurrentCulture);
		}
		/// <summary>
		/// Storage is as text: a char becomes a one-character string, and null becomes an empty
		/// string rather than a database null.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			if (dataValue != null) {
				return dataValue.ToString();
			}
			return string.Empty;
		}
	}
}
