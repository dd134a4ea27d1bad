using System;
using System.Reflection;

namespace Retina
{
	/// <summary>
	/// A field or property of an entity class, or a virtual member: a column with no member behind it (a
	/// timestamp or a foreign key), whose value the entity keeps for it.
	/// </summary>
	public sealed class EntityMember
	{
		/// <summary>
		/// The kind of member wrapped.
		/// </summary>
		public enum MemberTypeEnum
		{
			Field,
			Property,
			Virtual
		}

		private readonly string _name;
		private readonly Type _declaringType;
		private readonly Type _memberType;
		private readonly FieldInfo _field;
		private readonly PropertyInfo _property;
		private BaseDataType _dataType;

		public EntityMember(MemberInfo member)
		{
			_name = member.Name;
			_declaringType = member.DeclaringType;
			_field = member as FieldInfo;
			_property = member as PropertyInfo;
			_memberType = _field != null ? _field.FieldType : _property.PropertyType;
		}

		public EntityMember(string name, Type declaringType, BaseDataType dataType)
		{
			_name = name;
			_declaringType = declaringType;
			_dataType = dataType;
			_memberType = dataType.BaseType;
		}

		public string Name
		{
			get { return _name; }
		}

		public Type DeclaringType
		{
			get { return _declaringType; }
		}

		public Type MemberType
		{
			get { return _memberType; }
		}

		public MemberTypeEnum ReflectionType
		{
			get { return _field != null ? MemberTypeEnum.Field : (_property != null ? MemberTypeEnum.Property : MemberTypeEnum.Virtual); }
		}

		/// <summary>
		/// A readonly field, or a property with no setter.
		/// </summary>
		public bool IsReadOnly
		{
			get { return _field != null ? _field.IsInitOnly : (_property != null && !_property.CanWrite); }
		}

		public BaseDataType GetDataType()
		{
			if (_dataType == null)
			{
				_dataType = BaseDataType.GetDataType((MemberInfo)_field ?? _property);
			}
			return _dataType;
		}

		public object GetValue(Entity entity)
		{
			if (_field != null)
			{
				return _field.GetValue(entity);
			}
			if (_property != null)
			{
				return _property.GetValue(entity, null);
			}
			return entity.GetVirtualValue(_name);
		}

		/// <summary>
		/// Sets the member; null on a member of a value type that is not Nullable&lt;T&gt; throws.
		/// </summary>
		public void SetValue(Entity entity, object value)
		{
			if (value == null && _memberType.IsValueType && Nullable.GetUnderlyingType(_memberType) == null)
			{
				throw new InvalidDataTypeValueException(_memberType, "null");
			}
			if (_field != null)
			{
				_field.SetValue(entity, value);
			}
			else if (_property != null)
			{
				_property.SetValue(entity, value, null);
			}
			else
			{
				entity.SetVirtualValue(_name, value);
			}
		}
	}
}
