/*
 * Defines nullable and SqlTypes-based data types for byte, Guid, DateTime, Int32, Int16, money and
 * string values. Each is paired with an attribute that passes the data type's assembly-qualified
 * name to its base attribute, and the nullable attributes also pass the null value as a
 * constructor argument. Every data type offers ConvertValue, IsValidValue and GetStorageValue. The
 * Sql types first check INullable.IsNull and store a null SqlTypes value as DBNull.Value, except
 * SqlMoney, which gives null. Otherwise they unwrap .Value and defer to a base type or convert
 * directly.
 */
using System;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.Data;

namespace Retina
{

	#region NullableByteDataTypeAttribute class
	public sealed class NullableByteDataTypeAttribute: NullableDataTypeAttribute
	{
		#region constructors
		public NullableByteDataTypeAttribute()
			: this(string.Empty)
		{
		}

		/// <summary>
		/// The argument array holds nullvalue, matching the single-argument NullableByteDataType
		/// constructor.
		/// </summary>
		public NullableByteDataTypeAttribute(object nullvalue)
			: base(nullvalue, typeof(NullableByteDataType).AssemblyQualifiedName, new object[] { nullvalue })
		{
		}
		#endregion
	}
	#endregion

	#region NullableByteDataType class

	public sealed class NullableByteDataType: BaseNullableDataType
	{
		#region constructors
		public NullableByteDataType(object nullvalue)
			: base(nullvalue)
		{
		}
		#endregion

		#region IDataType members
		public override bool IsValidValue(object dataValue)
		{
			try
			{
				// Valid exactly when ConvertValue does not throw.
				byte? val = (byte?)ConvertValue(dataValue);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public override Type BaseType
		{
			get { return typeof(byte?); }
		}

		public override object GetStorageValue(object dataValue)
		{
			byte? val = null;
			if (dataValue != null)
			{
				if (dataValue is byte?)
				{
					val = (byte?)dataValue;
				}
				else
				{
					// Other types go through NullableConverter; a type it cannot read raises
					// InvalidDataTypeValueException.
					NullableConverter nullableConverter = new NullableConverter(typeof(byte?));
					if (nullableConverter.CanConvertFrom(dataValue.GetType()))
						val =  (byte?)nullableConverter.ConvertFrom(dataValue);
					else
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
				}
			}
			return val.HasValue ? (object)val : DBNull.Value;
		}

		public override object ConvertValue(object dataValue)
		{
			byte? val = null;

			if (dataValue is byte?)
				return dataValue;

			if (dataValue == null || dataValue is DBNull)
				return val;

			if (dataValue is byte)
				return (byte)dataValue;

			NullableConverter nullableConverter = new NullableConverter(typeof(byte?));
			if (nullableConverter.CanConvertFrom(dataValue.GetType()))
				return nullableConverter.ConvertFrom(dataValue);
			
			throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
		}

		#endregion
	}

	#endregion

	#region NullableGuidDataTypeAttribute class
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field )]
	public sealed class NullableGuidDataTypeAttribute: NullableDataTypeAttribute
	{
		#region constructors
		public NullableGuidDataTypeAttribute()
			: this(string.Empty)
		{
		}

		public NullableGuidDataTypeAttribute(object nullvalue)
			: base(nullvalue, typeof(NullableGuidDataType).AssemblyQualifiedName, new object[] { nullvalue })
		{
		}
		#endregion
	}
	#endregion

	#region NullableGuidDataType class
	public class NullableGuidDataType: BaseNullableDataType
	{
		public NullableGuidDataType(object nullvalue)
			: base(nullvalue)
		{
		}

		# region IDataType members
		public override Type BaseType
		{
			get { return typeof(Guid?);}
		}

		public override object ConvertValue(object dataValue)
		{
			Guid? val = null;

			if (dataValue is Guid?)
				return dataValue;

			if (dataValue == null || dataValue is DBNull)
				return val;

			if (dataValue is Guid)
				return (Guid)dataValue;

			// Strings are parsed by the Guid constructor, so a malformed string throws
			// FormatException rather than InvalidDataTypeValueException.
			if (dataValue is string)
				return new Guid(dataValue.ToString());

			NullableConverter nullableConverter = new NullableConverter(typeof(Guid?));
			if (nullableConverter.CanConvertFrom(dataValue.GetType()))
				return nullableConverter.ConvertFrom(dataValue);
			
			throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
		}

		/// <summary>
		/// Does not call ConvertValue: only Guid, null, DBNull and strings the Guid constructor
		/// accepts are valid, so types NullableConverter could read still return false.
		/// </summary>
		public override bool IsValidValue(object dataValue) 
		{
			if (dataValue is Guid?)
				return true;

			if (dataValue == null || dataValue == DBNull.Value)
				return true;

			if (dataValue is string)
			{
				try
				{
					new Guid((string)dataValue);
					return true;
				}
				catch
				{
				}
			}
			return false;
		}

		public override object GetStorageValue(object dataValue)
		{
			Guid? val = null;
			if (dataValue != null)
			{
				// A boxed Guid also matches Guid?, so plain Guids are stored directly.
				if (dataValue is Guid?)
				{
					val = (Guid?)dataValue;
				}
				else
				{
					NullableConverter nullableConverter = new NullableConverter(typeof(Guid?));
					if (nullableConverter.CanConvertFrom(dataValue.GetType()))
						val = (Guid?)nullableConverter.ConvertFrom(dataValue);
					else
						throw new InvalidDataTypeValueException(dataValue.GetType(), dataValue);
				}
			}
			return val.HasValue ? (object)val : DBNull.Value;
		}

		#endregion
	}

	#endregion

	#region SqlDateTimeDataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlDateTimeDataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlDateTimeDataTypeAttribute()
			: base(typeof(SqlDateTimeDataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlDateTimeDataType class

	public sealed class SqlDateTimeDataType: DateTimeDataType
	{
		#region constructors

		public SqlDateTimeDataType()
			:base(true)
		{
		}
		#endregion

		#region IDataType members
		public override bool IsValidValue(object p_Value)
		{
			// A null SqlTypes value is valid; anything else is cast to SqlDateTime and its
			// DateTime is checked by the base type.
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return true;

			return base.IsValidValue(((SqlDateTime)p_Value).Value);
		}
		public override object ConvertValue(object p_Value)
		{
			// Unboxes a DateTime and wraps it; any other input type throws InvalidCastException.
			return (SqlDateTime)(DateTime)p_Value;
		}
		public override object GetStorageValue(object p_Value)
		{
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return DBNull.Value;

			// Stores the plain DateTime held inside the SqlDateTime.
			return ((SqlDateTime)p_Value).Value;
		}
		#endregion
	}

	#endregion

	#region SqlByteDataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlByteDataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlByteDataTypeAttribute()
			: base(typeof(SqlByteDataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlByteDataType class

	public sealed class SqlByteDataType : BaseNullableDataType
	{
		#region constructors

		public SqlByteDataType(object nullvalue)
			: base(nullvalue)
		{
		}
		#endregion

		#region IDataType members

		public override bool IsValidValue(object p_Value)
		{
			// byte, byte? and SqlByte are accepted at once. Any other input reaches ConvertValue,
			// whose unboxing cast accepts only a boxed byte, so the catch returns false.
			if (p_Value is byte?)
				return true;

			if (p_Value is byte)
				return true;

			if (p_Value is SqlByte)
				return true;

			try
			{
				SqlByte val = (SqlByte)this.ConvertValue(p_Value);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public override Type BaseType
		{
			get { return typeof(SqlByte); }
		}

		public override object ConvertValue(object p_Value)
		{
			// Requires a boxed byte; null or other types throw.
			return (SqlByte)(byte)p_Value;
		}
		public override object GetStorageValue(object p_Value)
		{
			// A null SqlByte is caught here and stored as DBNull.Value.
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return DBNull.Value;

			byte? val = null;

			if (p_Value is byte?)
				return p_Value;

			// Unlike the INullable case, a plain null or DBNull input returns a null byte?, which
			// boxes to null, not DBNull.Value.
			if (p_Value == null || p_Value is DBNull)
				return val;

			if (p_Value is byte)
				return (byte)p_Value;

			if (p_Value is SqlByte)
			{
				SqlByte temp = (SqlByte) p_Value;
				if (temp.IsNull)
					return val;
				return ((SqlByte)p_Value).Value;
			}
			
				NullableConverter nullableConverter = new NullableConverter(typeof(byte?));
				if (nullableConverter.CanConvertFrom(p_Value.GetType()))
					return nullableConverter.ConvertFrom(p_Value);
				
			throw new InvalidDataTypeValueException(p_Value.GetType(), p_Value);
		}

		#endregion
	}

	#endregion

	#region SqlGuidDataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlGuidDataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlGuidDataTypeAttribute()
			: base(typeof(SqlGuidDataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlGuidDataType class

	public sealed class SqlGuidDataType : NullableGuidDataType
	{
		#region constructors

		public SqlGuidDataType()
			: base(System.String.Empty)
		{
		}
		#endregion

		#region IDataType members
		public override object ConvertValue(object p_Value)
		{
			// Requires a boxed Guid, which is then converted to SqlGuid.
			return (SqlGuid)(Guid) p_Value;
		}

		public override bool IsValidValue(object p_Value)
		{
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return true;

			// A non-null value is cast to SqlGuid, and its Guid then passes the base check, which
			// accepts any Guid.
			return base.IsValidValue(((SqlGuid)p_Value).Value);
		}
		public override object GetStorageValue(object p_Value)
		{
			// A plain null is stored as DBNull.Value too; otherwise the explicit SqlGuid-to-Guid
			// conversion gives the stored value.
			if (p_Value == null || (p_Value is INullable) && ((INullable)p_Value).IsNull)
				return DBNull.Value;

			return (Guid) ((SqlGuid)p_Value);
		}
		#endregion
	}

	#endregion

	#region SqlInt32DataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlInt32DataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlInt32DataTypeAttribute()
			: base(typeof(SqlInt32DataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlInt32DataType class

	public sealed class SqlInt32DataType : Int32DataType
	{
		#region constructors

		public SqlInt32DataType()
			:base(true)
		{
		}
		#endregion

		#region IDataType members

		public override bool IsValidValue(object p_Value)
		{
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return true;

			// The value is passed on without unwrapping, so the Int32DataType base decides on a
			// non-null SqlInt32.
			return base.IsValidValue(p_Value);
		}
		public override object ConvertValue(object p_Value)
		{
			// Requires a boxed int.
			return (SqlInt32)(Int32)p_Value;
		}
		public override object GetStorageValue(object p_Value)
		{
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return DBNull.Value;

			return base.GetStorageValue(p_Value);
		}
		#endregion
	}

	#endregion

	#region SqlInt16DataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlInt16DataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlInt16DataTypeAttribute()
			: base(typeof(SqlInt16DataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlInt16DataType class

	public sealed class SqlInt16DataType : Int16DataType 
	{
		#region constructors

		public SqlInt16DataType()
			:base(true)
		{
		}
		#endregion

		#region IDataType members

		public override bool IsValidValue(object p_Value)
		{
			if (p_Value is SqlInt16)
			{			
				SqlInt16 val = (SqlInt16) p_Value;
				if (val.IsNull)
					return true;

				// A non-null SqlInt16 is unwrapped to its short before the base check; other
				// values go to the base unchanged.
				return base.IsValidValue(((SqlInt16) p_Value).Value);
			}
			return base.IsValidValue(p_Value);
		}
		public override object ConvertValue(object p_Value)
		{
			// Convert.ToInt16 accepts any convertible value in range: 300L or "300" gives 300,
			// while 40000 throws OverflowException.
			return (SqlInt16) Convert.ToInt16(p_Value);
		}

		public override object GetStorageValue(object p_Value)
		{
			if (p_Value is SqlInt16)
			{			
				SqlInt16 val = (SqlInt16) p_Value;
				if (val.IsNull)
					return DBNull.Value;

				// Same unwrapping as IsValidValue, so the base type only sees the short.
				return base.GetStorageValue(((SqlInt16) p_Value).Value);
			}
			return base.GetStorageValue(p_Value);
		}
		#endregion
	}

	#endregion

	#region SqlMoneyDataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlMoneyDataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlMoneyDataTypeAttribute()
			: base(typeof(SqlMoneyDataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlMoneyDataType class

	public sealed class SqlMoneyDataType : BaseDataType
	{
		#region constructors

		public SqlMoneyDataType()
			:base(true)
		{
		}
		#endregion

		#region IDataType members
		public override bool IsValidValue(object p_Value)
		{
			bool returnValue;

            // SqlTypes values go through a SqlMoney cast, so another INullable such as SqlInt32
            // fails the cast and yields false. Other values are valid when Convert.ToDecimal
            // accepts them: "abc" is not, and a null reference converts to 0 and is valid.
            if (p_Value is INullable)
			{
				if (((INullable)p_Value).IsNull)
					return true;
          
				try
				{
					Convert.ToDecimal(((SqlMoney) p_Value).Value);      
					returnValue = true;
				}
				catch
				{
					returnValue = false;
				}
			}
			else
			{
				try
				{
					Convert.ToDecimal(p_Value);                   
					returnValue = true;
				}
				catch
				{
					returnValue = false;
				}
			}

		
		return returnValue;
	    }
		public override object ConvertValue(object p_Value)
		{
			// Requires a boxed decimal.
			return (SqlMoney) (decimal)p_Value;
		}

		public override Type BaseType
		{
			get	{	return typeof(decimal);	}
		}

		public override object GetStorageValue(object p_Value)
		{
			if (p_Value is INullable)
			{
				// A null SqlMoney yields null rather than DBNull.Value.
				if  (((INullable)p_Value).IsNull)
					return null;

				return Convert.ToDecimal(((SqlMoney)p_Value).Value);
			}

			// Plain values go through Convert.ToDecimal, which turns a null reference into 0.
			return Convert.ToDecimal(p_Value);
		}
		#endregion
	}

	#endregion
	#region SqlStringDataTypeAttribute class

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class SqlStringDataTypeAttribute : DataTypeAttribute
	{
		#region constructors

		public SqlStringDataTypeAttribute()
			: base(typeof(SqlStringDataType).AssemblyQualifiedName)
		{
		}
		#endregion
	}

	#endregion

	#region SqlStringDataType class

	public sealed class SqlStringDataType : StringDataType
	{
		#region constructors

		public SqlStringDataType()
			: base(0, 255, false, false)
		{
		}
		#endregion

		#region IDataType members
		public override bool IsValidValue(object p_Value)
		{
			// A null SqlTypes value is valid; anything else is checked by the StringDataType base
			// as given.
			if ((p_Value is INullable) && ((INullable)p_Value).IsNull)
				return true;

			return base.IsValidValue(p_Value);
		}
		public override object ConvertValue(object p_Value)
		{
			// Requires a string or null; any other type throws InvalidCastException.
			return (SqlString)(System.String)p_Value;
		}
		public override object GetStorageValue(object p_Value)
		{
			if (p_Value == null || (p_Value is INullable) && ((INullable)p_Value).IsNull)
				return DBNull.Value;

			// Non-null values are stored as their string form, so a SqlString yields its text.
			return Convert.ToString(p_Value);
		}
		#endregion
	}

	#endregion
}
