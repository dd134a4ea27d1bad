/*
 * Declares the attributes for nullable DateTime and DateTimeOffset fields. Each attribute forwards
 * its null value to the base attribute and also passes it as the single constructor argument for
 * the data type it names. The parameterless forms use an empty string as the null value.
 */
using System;

namespace Retina {
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableDateTimeDataTypeAttribute : NullableDataTypeAttribute {
		public NullableDateTimeDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableDateTimeDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableDateTimeDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
	[AttributeUsage(
		AttributeTargets.Property |
		AttributeTargets.Field)]
	public sealed class NullableDateTimeOffsetDataTypeAttribute : NullableDataTypeAttribute {
		public NullableDateTimeOffsetDataTypeAttribute() : 
			this(string.Empty) { 
		}
		public NullableDateTimeOffsetDataTypeAttribute(object nullvalue) : 
			base(nullvalue, typeof(NullableDateTimeOffsetDataType).AssemblyQualifiedName, new object[] { nullvalue }) {
		}
	}
}
