namespace Retina.Designer
{
	/// <summary>
	/// How generated entities hold values that may be null: Nullable&lt;T&gt; or the NullableTypes library.
	/// </summary>
	public enum NullableUsage
	{
		Native,
		NullableTypes
	}

	/// <summary>
	/// How the private fields behind generated properties are named.
	/// </summary>
	public enum FieldCase
	{
		CamelcaseUnderscore,
		Camelcase,
		Pascalcase
	}

	/// <summary>
	/// A class's own yes or no, or the model's (Inherit).
	/// </summary>
	public enum InheritableBoolean
	{
		Inherit,
		True,
		False
	}

	/// <summary>
	/// Whether a property is part of its entity's primary key.
	/// </summary>
	public enum KeyType
	{
		None,
		PrimaryKey
	}

	/// <summary>
	/// How Retina reaches a member's value: through the property or through its field.
	/// </summary>
	public enum PropertyAccess
	{
		Property,
		Field
	}

	/// <summary>
	/// The accessibility of a generated property.
	/// </summary>
	public enum Accessor
	{
		Public,
		Protected,
		Internal,
		ProtectedInternal,
		Private
	}

	/// <summary>
	/// Whether a member is generated as a property or as a field.
	/// </summary>
	public enum PropertyType
	{
		Property,
		Field
	}

	/// <summary>
	/// The Retina data type a column is stored as (002's *DataType attributes), or one of the user's own.
	/// </summary>
	public enum RetinaType
	{
		String,
		Char,
		Byte,
		Int16,
		Int32,
		Int64,
		Bool,
		Single,
		Double,
		Decimal,
		DateTime,
		Date,
		Time,
		Timestamp,
		Guid,
		Binary,
		Stream,
		Custom
	}

	// The enums below name the values of Retina's own enums of the same names, which the attributes
	// the designer generates take.

	public enum LazyLoadMode
	{
		Off,
		On
	}

	public enum IdentityGenerationLocation
	{
		Entity,
		Repository,
		Retina
	}

	public enum EntityVersionControl
	{
		None,
		Timestamp,
		AllFields,
		SomeFields
	}

	public enum EntityInheritance
	{
		None,
		OneTablePerType,
		TypeBasedMapping
	}

	public enum PersistencePolicy
	{
		None,
		PublicFields,
		PrivateFields,
		PrivateProtectedFields,
		Fields,
		Public,
		PublicProperties
	}
}
