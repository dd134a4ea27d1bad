using System;

namespace Retina
{
	/// <summary>
	/// Metadata for objects persisted using Retina.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class TypeStorageAttribute : Attribute
	{
		/// <summary>
		/// Gets or sets the value for the Table name attribute.
		/// </summary>
		public string TableName;
		/// <summary>
		/// Description for UI purposes.
		/// </summary>
		public string Description = string.Empty;
		/// <summary>
		/// Gets or sets the selector field name to start from to determine the entity type.
		/// </summary>
		public string SelectorFieldName;
		/// <summary>
		/// Gets or sets the selector value for the type.
		/// </summary>
		public object SelectorFieldValue;
		/// <summary>
		/// Gets or sets the inheritance strategy for this type in the inheritance hierarchy
		/// </summary>
		public EntityInheritance Inheritance;
		/// <summary>
		/// Gets or sets the version control behavior for an Entity class.
		/// </summary>
		public EntityVersionControl VersionControl;
		/// <summary>
		/// Gets the collection of version control fields associated with this type.  Fields are separated by a comma character ",".  Ex. VersionControlFields = "LastAccessedDate,CreatedDate".
		/// </summary>
		public string VersionControlFields;
        /// <summary>
        /// Gets or sets the factory for an Entity class.
        /// </summary>
        public Type EntityFactory;
		/// <summary>
		/// Gets or sets the default persistence policy for an Entity class.
		/// </summary>
		public PersistencePolicy DefaultPersistencePolicy;
		/// <summary>
		/// Gets or sets the caching behavior for this type of entity.
		/// </summary>
		public CachingBehavior Cacheable;

		/// <summary>
		/// Creates TypeStorageAttribute
		/// </summary>
		public TypeStorageAttribute(){}
	}
}
