/*
 * Describes a byte-array field with length bounds. The attribute packs minimum length, maximum
 * length and nullable flag, in the order the BinaryDataType constructor takes them, together with
 * the assembly-qualified name of BinaryDataType. BinaryDataType checks that a value is a byte
 * array whose length lies within the bounds. It reports the maximum as its storage length and
 * builds a message naming the bounds when a value fails.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class BinaryDataTypeAttribute : DataTypeAttribute {
		/// <summary>
		/// With no arguments the range is 0 to 0x7fffffff, the largest int, so any byte array
		/// passes the length check.
		/// </summary>
		public BinaryDataTypeAttribute() :
			base(typeof(BinaryDataType).AssemblyQualifiedName, new object[] { 0, 0x7fffffff, false }) {
		}
		public BinaryDataTypeAttribute(int maxLength) :
			base(typeof(BinaryDataType).AssemblyQualifiedName, new object[] { 0, maxLength, false }) {
		}
		public BinaryDataTypeAttribute(int minLength, int maxLength) :
			base(typeof(BinaryDataType).AssemblyQualifiedName, new object[] { minLength, maxLength, false }) {
		}
		public BinaryDataTypeAttribute(int maxLength, bool isNullable) :
			base(typeof(BinaryDataType).AssemblyQualifiedName, new object[] { 0, maxLength, isNullable }) {
		}
		public BinaryDataTypeAttribute(int minLength, int maxLength, bool isNullable) :
			base(typeof(BinaryDataType).AssemblyQualifiedName, new object[] { minLength, maxLength, isNullable }) {
		}
	}
	public sealed class BinaryDataType : BaseDataType {
		private int minLength;
		private int maxLength;

		public BinaryDataType(int minlength, int maxlength, bool nullable) : base(nullable) {
			minLength = minlength;
			maxLength = maxlength;
		}
		
		public override Type BaseType {
			get { return typeof(byte[]); }
		}
		public int MinLength { 
			get { return minLength; }
		}
		public override int StorageLength {
			get { return maxLength; }
		}
		/// <summary>
		/// Null passes only when the type is nullable; otherwise a failed cast or a null array is
		/// rejected. Example: with bounds 2 and 4, a 3-byte array passes and a 5-byte array fails.
		/// </summary>
		public override bool IsValidValue(object dataValue) {
			if (IsNullable && dataValue == null) { 
				return true;
			}
			byte[] data;
			try { 
				data = (byte[])dataValue;
			} catch {
				return false;
			}
			if (data == null) {
				return false;
			}
			return minLength <= data.Length && data.Length <= maxLength;
		}
		public override string GetErrorMessage(object fieldValue) {
			if (fieldValue == null) {
				return "Value must not be null";
			}
			// Equal bounds mean a fixed size, so the message names a single count.
			if (minLength == maxLength) {
				return string.Format(CultureInfo.CurrentCulture, "Value must contain {0} byte(s)", maxLength);
			}
			if (minLength < 0) {
				return string.Format(CultureInfo.CurrentCulture, "Value must contain no more than {0} byte(s)", maxLength);
			}
			return string.Format(CultureInfo.CurrentCulture, "Value must contain between {0} and {1} byte(s)", minLength, maxLength);
		}
		public override object ConvertValue(object dataValue) {
            return (byte[])dataValue;
        }
	}
}
