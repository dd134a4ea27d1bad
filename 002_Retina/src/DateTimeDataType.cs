/*
 * Converts values to and from nullable DateTime and nullable DateTimeOffset on top of
 * BaseNullableDataType. Both classes follow the same three steps: ConvertValue turns an incoming
 * value into the nullable type, IsValidValue reports whether ConvertValue succeeds, and
 * GetStorageValue produces the value to store, putting DBNull.Value in place of a missing value.
 */
using System;
using System.ComponentModel;
using System.Data.SqlTypes;

namespace Retina
{
	#region NullableDateTimeDataType class

	public sealed class NullableDateTimeDataType: BaseNullableDataType
	{
		#region constructors
		public NullableDateTimeDataType(object nullvalue)
			: base(nullvalue)
		{
		}
		#endregion

		#region IDataType properties

		public override Type BaseType
		{
			get { return typeof(DateTime?); }
		}

		#endregion

		#region IDataType members
		public override bool IsValidValue(object dataValue)
		{
			try
			{
				// Validity means ConvertValue does not throw; any exception, including
				// InvalidDataTypeValueException, becomes false.
				DateTime? val = (DateTime?)ConvertValue(dataValue);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public override object GetStorageValue(object dataValue)
		{
			DateTime? val = null;
			if (dataValue != null)
			{
				// A boxed DateTime? that has a value is a boxed DateTime, so a plain DateTime also
				// takes this branch.
				if (dataValue is DateTime?)
				{
					val = (DateTime?)dataValue;
				}
				else
				{
					// Other types go through NullableConverter, which relies on the DateTime type
					// converter; a type it cannot read raises InvalidDataTypeValueException.
					NullableConverter nullableConverter = new NullableConverter(typeof(DateTime?));
					if (nullableConverter.CanConvertFrom(dataValue.GetType()))
						val = (DateTime?)nullableConverter.ConvertFrom(dataValue);
					else
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
				}
			}
			// A null input reaches here with val still null and is stored as DBNull.Value.
			return val.HasValue ? (object)val : DBNull.Value;
		}

		public override object ConvertValue(object dataValue)
		{
			DateTime? val = null;

			// Checked before the null test, so a DateTime (boxed the same way) is returned
			// unchanged.
			if (dataValue is DateTime?)
				return dataValue;

			// null and DBNull both become a null DateTime?, which boxes to null.
			if (dataValue == null || dataValue is DBNull)
				return val;

			NullableConverter nullableConverter = new NullableConverter(typeof(DateTime?));
			if (nullableConverter.CanConvertFrom(dataValue.GetType()))
				return nullableConverter.ConvertFrom(dataValue);

			throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
		}

		#endregion
	}

	#endregion

	#region NullableDateTimeOffsetDataType class

	public sealed class NullableDateTimeOffsetDataType : BaseNullableDataType
	{
		#region constructors
		public NullableDateTimeOffsetDataType(object nullvalue)
			: base(nullvalue)
		{
		}
		#endregion

		#region IDataType properties

		public override Type BaseType
		{
			get { return typeof(DateTimeOffset?); }
		}

		#endregion

		#region IDataType members
		public override bool IsValidValue(object dataValue)
		{
			try
			{
				DateTimeOffset? val = (DateTimeOffset?)ConvertValue(dataValue);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Same flow as the DateTime version, with DateTimeOffset? as the target type.
		/// </summary>
		public override object GetStorageValue(object dataValue)
		{
			DateTimeOffset? val = null;
			if (dataValue != null)
			{
				if (dataValue is DateTimeOffset?)
				{
					val = (DateTimeOffset?)dataValue;
				}
				else
				{
					NullableConverter nullableConverter = new NullableConverter(typeof(DateTimeOffset?));
					if (nullableConverter.CanConvertFrom(dataValue.GetType()))
					{
						val = (DateTimeOffset?)nullableConverter.ConvertFrom(dataValue);
					}
					else
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
				}
			}
			return val.HasValue ? (object)val : DBNull.Value;
		}

		public override object ConvertValue(object dataValue)
		{
			DateTimeOffset? val = null;

			if (dataValue is DateTimeOffset?)
				return dataValue;

			if (dataValue == null || dataValue is DBNull)
				return val;

			NullableConverter nullableConverter = new NullableConverter(typeof(DateTimeOffset?));
			if (nullableConverter.CanConvertFrom(dataValue.GetType()))
				return nullableConverter.ConvertFrom(dataValue);

			throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
		}

		#endregion
	}

	#endregion
}
