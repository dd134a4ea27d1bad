/*
 * Describes a single-byte field whose attribute names ByteDataType by its assembly-qualified name.
 * Validation tries the same current-culture conversion that ConvertValue performs, so any value
 * ConvertValue would reject is reported invalid.
 */
using System;
using System.Globalization;

namespace Retina {
	public sealed class ByteDataTypeAttribute : DataTypeAttribute {
		public ByteDataTypeAttribute() : 
			base(typeof(ByteDataType).AssemblyQualifiedName) {
		}
	}

	public class ByteDataType : BaseDataType {
		public override Type BaseType {
			get {
				return typeof(byte);
			}
		}

		public override bool IsValidValue(object dataValue) {
			try {
				Convert.ToByte(dataValue, CultureInfo.CurrentCulture);
				return true;
			} catch {
				return false;
			}
		}
		public override object ConvertValue(object dataValue) {
			return Convert.ToByte(dataValue, CultureInfo.CurrentCulture);
		}
	}
}
