/*
 * Describes a nullable string field with length bounds. Every attribute overload funnels into the
 * five-argument form, which passes null value, minimum, maximum, Unicode flag and long-text flag
 * in that order as the arguments for NullableStringDataType. The data type converts only strings,
 * null or DBNull, and checks a string's length against the bounds. It stores null as DBNull.
 */
using System;

namespace Retina {
    [AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
    public sealed class NullableStringDataTypeAttribute : NullableDataTypeAttribute {
        /// <summary>
        /// Defaults: empty-string null value, lengths 0 to 0xff (255), not Unicode and not long
        /// text.
        /// </summary>
        public NullableStringDataTypeAttribute() : 
			this(string.Empty, 0, 0xff, false, false) {
		}
        public NullableStringDataTypeAttribute(int maxLength) : 
			this(string.Empty, 0, maxLength, false, false) {
		}
        public NullableStringDataTypeAttribute(int minLength, int maxLength) : 
			this(string.Empty, minLength, maxLength, false, false) {
		}
        public NullableStringDataTypeAttribute(bool isLongText) : 
			this(string.Empty, 0, 0xff, false, isLongText) {
		}
        public NullableStringDataTypeAttribute(bool isUnicode, bool isLongText) : 
			this(string.Empty, 0, 0xff, isUnicode, isLongText) {
		}
        public NullableStringDataTypeAttribute(int maxLength, bool isUnicode, bool isLongText) : 
			this(string.Empty, 0, maxLength, isUnicode, isLongText) {
		}
        public NullableStringDataTypeAttribute(int minLength, int maxLength, bool isUnicode, bool isLongText) : 
			this(string.Empty, minLength, maxLength, isUnicode, isLongText) {
		}
        public NullableStringDataTypeAttribute(object nullvalue, int minLength, int maxLength, bool isUnicode, bool isLongText) :
            base(nullvalue, typeof(NullableStringDataType).AssemblyQualifiedName, new object[] { nullvalue, minLength, maxLength, isUnicode, isLongText }) {
        }
    }
	public sealed class NullableStringDataType : BaseNullableDataType {
		private int _minLength;
		private int _maxLength;

		/// <summary>
		/// The Unicode and long-text flags go to the base, while the length bounds are kept here
		/// for validation, messages and StorageLength.
		/// </summary>
		public NullableStringDataType(string nullvalue, int minLength, int maxLength, bool isUnicode, bool isLongText) :
			base(nullvalue, isUnicode, isLongText) {
			this._minLength = minLength;
			this._maxLength = maxLength;
		}

		public override Type BaseType {
			get {
				return typeof(string);
			}
		}
		public override int StorageLength {
			get {
				return this._maxLength;
			}
		}

		public override string BaseTypeName {
			get {
				return this.BaseType.Name;
			}
		}
		/// <summary>
		/// A null after conversion, from null or DBNull input, counts as valid. Example: with
		/// bounds 2 and 5, "abc" passes, "a" fails, and a non-string such as 5 fails because
		/// ConvertValue throws.
		/// </summary>
		public override bool IsValidValue(object dataValue) {
			try {
				string data = (string)ConvertValue(dataValue);
				if (data == null) {
					return true;
				}
				return (this._minLength <= data.Length && data.Length <= this._maxLength);
			} catch {
				return false;
			}
		}
		/// <summary>
		/// Example: bounds 3 and 3 give "Value must contain 3 character(s)", while bounds 1 and 10
		/// give the between form.
		/// </summary>
		public override string GetErrorMessage(object fieldValue) {
			if (fieldValue == null) {
				return "Value must not be null";
			}
			if (this._minLength == this._maxLength) {
				return string.Format("Value must contain {0} character(s)", this._maxLength);
			}
			if (this._minLength < 0) {
				return string.Format("Value must contain no more than {0} character(s)", this._maxLength);
			}
			return string.Format("Value must contain between {0} and {1} character(s)", this._minLength, this._maxLength);
		}
		/// <summary>
		/// Only strings pass through; any other non-null type, DBNull included since it is not a
		/// string, throws InvalidDataTypeValueException.
		/// </summary>
		public override object GetStorageValue(object dataValue) {
			string value = null;
			if (dataValue != null) {
				if (dataValue is string) {
					value = (string)dataValue;
				}
				else {
					throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
				}
			}
			if (value == null) {
				return DBNull.Value;
			}
			return value;
		}
		public override object ConvertValue(object dataValue) {
			string defaultValue = null;
			if (dataValue is string) {
				return dataValue;
			}
			else if (dataValue == null || dataValue is DBNull) {
				return defaultValue;
			}
			throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
		}
	}
}
