/*
 * Stores arbitrary objects through binary serialization. GetStorageValue serializes a non-null
 * value into a byte array with BinaryFormatter, and ConvertValue turns such a byte array back into
 * an object. Null is stored as DBNull, and null or DBNull read back converts to null. The
 * attribute passes only the nullable flag, which defaults to false.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization.Formatters.Binary;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class CustomDataTypeAttribute : DataTypeAttribute {
        public CustomDataTypeAttribute() :
            base(typeof(CustomDataType).AssemblyQualifiedName, new object[] { false }) {
        }
        public CustomDataTypeAttribute(bool isNullable) :
			base(typeof(CustomDataType).AssemblyQualifiedName, new object[] { isNullable }) {
		}
	}
	public sealed class CustomDataType : BaseDataType {
        public CustomDataType(bool isNullable) : base(isNullable) { }

        public override System.Type BaseType {
            get { return typeof(object); }
        }
		/// <summary>
		/// Only the null check applies; any non-null value of any type counts as valid.
		/// </summary>
		public override bool IsValidValue(object dataValue) {
			if (!IsNullable && dataValue == null) { 
				return false;
			}
			return true;
		}
		public override string GetErrorMessage(object fieldValue) {
			if (fieldValue == null) {
				return "Value must not be null";
			}
			return "Invalid value";
		}
		public override object ConvertValue(object dataValue) {
            // A byte array is treated as serialized data, so a value that is itself a byte[] comes
            // back deserialized rather than as the array.
            if (dataValue is byte[]) {
                byte[] data = (byte[])dataValue;
                BinaryFormatter b = new BinaryFormatter();
                return b.Deserialize(new MemoryStream(data));
            } else if (dataValue == null || dataValue == System.DBNull.Value) {
                return null;
            }
            return dataValue;
		}
		public override object GetStorageValue(object dataValue) {
            if (dataValue == null) {
                return System.DBNull.Value;
            }
            BinaryFormatter b = new BinaryFormatter();
            MemoryStream m = new MemoryStream();
            b.Serialize(m, dataValue);
			return m.ToArray();
		}
	}
}
