using System;
using System.IO;
using System.Reflection;

namespace Retina
{
	/// <summary>
	/// Describes how the values of a member are checked, converted and stored. A member's data type comes from
	/// its DataTypeAttribute, or else is inferred from the member's type.
	/// </summary>
	public abstract class BaseDataType
	{
		private readonly bool _isNullable;
		private readonly bool _isUnicode;
		private readonly bool _isLongText;

		protected BaseDataType() : this(false)
		{
		}

		protected BaseDataType(bool isNullable) : this(isNullable, false, false)
		{
		}

		protected BaseDataType(bool isNullable, bool isUnicode, bool isLongText)
		{
			_isNullable = isNullable;
			_isUnicode = isUnicode;
			_isLongText = isLongText;
		}

		/// <summary>
		/// The CLR type of the member's values.
		/// </summary>
		public abstract Type BaseType { get; }

		public abstract bool IsValidValue(object dataValue);

		/// <summary>
		/// Converts a value read from the store or typed by a user into the member's type.
		/// </summary>
		public abstract object ConvertValue(object dataValue);

		/// <summary>
		/// Size of the stored value; 0 when the type has none.
		/// </summary>
		public virtual int StorageLength
		{
			get { return 0; }
		}

		/// <summary>
		/// The name the data stores switch on: the name of BaseType, with Nullable&lt;T&gt; unwrapped to T.
		/// </summary>
		public virtual string BaseTypeName
		{
			get { return (Nullable.GetUnderlyingType(BaseType) ?? BaseType).Name; }
		}

		public bool IsNullable
		{
			get { return _isNullable; }
		}

		public bool IsUnicode
		{
			get { return _isUnicode; }
		}

		public bool IsLongText
		{
			get { return _isLongText; }
		}

		public virtual string GetErrorMessage(object fieldValue)
		{
			if (fieldValue == null)
			{
				return "Value must not be null";
			}
			return "Invalid value";
		}

		/// <summary>
		/// The value a command parameter takes for a member value: null becomes DBNull.
		/// </summary>
		public virtual object GetStorageValue(object dataValue)
		{
			if (dataValue == null)
			{
				return DBNull.Value;
			}
			return dataValue;
		}

		/// <summary>
		/// The text a control shows for a value.
		/// </summary>
		public virtual string GetFormattedValue(object dataValue)
		{
			if (dataValue == null)
			{
				return string.Empty;
			}
			return dataValue.ToString();
		}

		/// <summary>
		/// The data type of a field or property: the one its DataTypeAttribute names, built with the attribute's
		/// constructor arguments, or else the one inferred from the member's type.
		/// </summary>
		public static BaseDataType GetDataType(MemberInfo member)
		{
			DataTypeAttribute attribute = (DataTypeAttribute)Attribute.GetCustomAttribute(member, typeof(DataTypeAttribute));
			if (attribute != null)
			{
				return (BaseDataType)Activator.CreateInstance(Type.GetType(attribute.FullName, true), attribute.ConstructorArgs);
			}
			FieldInfo field = member as FieldInfo;
			return InferDataType(field != null ? field.FieldType : ((PropertyInfo)member).PropertyType);
		}

		/// <summary>
		/// The data type Retina uses for values of a CLR type.
		/// </summary>
		public static BaseDataType InferDataType(Type type)
		{
			Type underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
			{
				return GetNullableDataType(InferDataType(underlying));
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.String: return new StringDataType(0, 255, false, false);
				case TypeCode.Boolean: return new BoolDataType(false);
				case TypeCode.Byte: return new ByteDataType();
				case TypeCode.Char: return new CharDataType();
				case TypeCode.Int16: return new Int16DataType(false);
				case TypeCode.Int32: return new Int32DataType(false);
				case TypeCode.Int64: return new Int64DataType(false);
				case TypeCode.Single: return new SingleDataType(false);
				case TypeCode.Double: return new DoubleDataType(false);
				case TypeCode.Decimal: return new DecimalDataType(false);
				case TypeCode.DateTime: return new DateTimeDataType(false);
			}
			if (type == typeof(Guid)) return new GuidDataType();
			if (type == typeof(TimeSpan)) return new TimeDataType(false);
			if (type == typeof(Timestamp)) return new TimestampDataType();
			if (type == typeof(byte[])) return new BinaryDataType(0, int.MaxValue, true);
			if (typeof(Stream).IsAssignableFrom(type)) return new StreamDataType(true);
			return new CustomDataType(true);
		}

		/// <summary>
		/// The nullable twin of a data type, used for optional foreign keys; a nullable type is returned as it is.
		/// </summary>
		public static BaseDataType GetNullableDataType(BaseDataType dataType)
		{
			if (dataType.IsNullable)
			{
				return dataType;
			}
			switch (dataType.BaseTypeName)
			{
				case "String": return new NullableStringDataType(string.Empty, 0, dataType.StorageLength, dataType.IsUnicode, dataType.IsLongText);
				case "Boolean": return new NullableBoolDataType(null);
				case "Byte": return new NullableByteDataType(null);
				case "Int16": return new NullableInt16DataType(null);
				case "Int32": return new NullableInt32DataType(null);
				case "Int64": return new NullableInt64DataType(null);
				case "Single": return new NullableSingleDataType(null);
				case "Double": return new NullableDoubleDataType(null);
				case "Decimal": return new NullableDecimalDataType(null);
				case "DateTime": return new NullableDateTimeDataType(null);
				case "DateTimeOffset": return new NullableDateTimeOffsetDataType(null);
				case "Guid": return new NullableGuidDataType(null);
				case "TimeSpan": return new TimeDataType(true);
			}
			return dataType;
		}
	}

	/// <summary>
	/// Base of the data types whose members may hold null.
	/// </summary>
	public abstract class BaseNullableDataType : BaseDataType
	{
		protected BaseNullableDataType(object nullValue) : base(true)
		{
		}

		protected BaseNullableDataType(object nullValue, bool isUnicode, bool isLongText) : base(true, isUnicode, isLongText)
		{
		}
	}
}
