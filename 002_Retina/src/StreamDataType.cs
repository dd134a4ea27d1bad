/*
 * Describes a field holding a Stream that is stored as a byte array. GetStorageValue copies the
 * stream's contents into an array, and ConvertValue hands back a Stream, null, or the value
 * unchanged. StorageLength reports int.MaxValue. The attribute passes only the nullable flag,
 * which defaults to false.
 */
using System;
using System.IO;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class StreamDataTypeAttribute : DataTypeAttribute {
        public StreamDataTypeAttribute() :
            base(typeof(StreamDataType).AssemblyQualifiedName, new object[] { false }) {
        }
        public StreamDataTypeAttribute(bool isNullable) :
            base(typeof(StreamDataType).AssemblyQualifiedName, new object[] { isNullable }) {
        }
	}
	public sealed class StreamDataType : BaseDataType {
        public StreamDataType(bool nullable) : base(nullable) { }

        public override Type BaseType {
            get { return typeof(Stream); }
        }
        public override int StorageLength {
            get { return int.MaxValue; }
        }
        /// <summary>
        /// Validity requires a Stream instance, or null when the type is nullable; the cast serves
        /// only as a type test.
        /// </summary>
        public override bool IsValidValue(object dataValue) {
            if (IsNullable && dataValue == null) { 
                return true;
            }
            if (dataValue == null) {
                return false;
            }
            try {
                Stream tmp = (Stream)dataValue;
            } catch {
                return false;
            }
            return true;
        }
        public override string GetErrorMessage(object fieldValue) {
            if (fieldValue == null) {
                return "Value must not be null";
            }
            return "Invalid Value";
        }
        public override object ConvertValue(object dataValue) {
            if (dataValue is Stream) {
                return (Stream)dataValue;
            }
            if (dataValue == null || dataValue == DBNull.Value) {
                return null;
            }
            return dataValue;
        }
        /// <summary>
        /// A MemoryStream yields its whole buffer through ToArray regardless of position. Any other
        /// stream is read from its current position to the end in 4096-byte chunks, which leaves
        /// that stream read to its end. A non-null value that is not a Stream is stored as DBNull.
        /// </summary>
        public override object GetStorageValue(object dataValue) {
            if (dataValue == null) {
                return DBNull.Value;
            }
            MemoryStream ms = dataValue as MemoryStream;
            if (ms != null) { 
                return ms.ToArray();
            }
            Stream stream = dataValue as Stream;
            if (stream != null) {
                MemoryStream mem = new MemoryStream();
                byte[] buf = new byte[4096];
                int c = stream.Read(buf, 0, 4096);
                while (c > 0) { 
                    mem.Write(buf, 0, c);
                    c = stream.Read(buf, 0, 4096);
                }
                return mem.ToArray();
            }
            return DBNull.Value;
        }
	}
}
