using System;

namespace Retina
{
	/// <summary>
	/// Specifies storage information for child references of Entity subclasses.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class ChildStorageAttribute : Attribute
	{
		/// <summary>
		/// Child entity type.
		/// </summary>
		public Type ChildType;
		/// <summary>
		/// Position of this reference in child, if child does not have FK column.
		/// </summary>
		public string ChildPosition;
		/// <summary>
		/// Denotes whether null values allowed for this reference.
		/// </summary>
		public bool AllowNull;
		/// <summary>
		/// Denotes whether child collection is a reference.
		/// </summary>
		public bool IsReference;
        /// <summary>
		/// The type to dynamically associate to the child upon load.
		/// </summary>
		public Type AssociateType;
		/// <summary>
		/// Denotes whether to turn on or off lazy loading.
		/// </summary>
		public LazyLoadMode LazyLoad;
        /// <summary>
        /// Set the proxy to be loaded if Lazy-loading is enabled.
        /// </summary>
        public Type ProxyType;
        /// <summary>
        /// Denotes whether a proxy is used when Lazy-loading is enabled.
        /// </summary>
        public bool LazyLoadUsingProxy;
		/// <summary>
		/// Denotes whether this child entity will be reloaded or cached.
		/// </summary>
		public LoadBehavior LoadBehavior;
		/// <summary>
		/// Denotes whether this child entity is optional in deserialization.
		/// </summary>
		public bool DeserializationOptional;

		/// <summary>
		/// A parameterless constructor lets ChildType be given as a named argument instead.
		/// </summary>
		public ChildStorageAttribute()
		{
		}
		/// <summary>
		/// Every other setting keeps its default: AllowNull, IsReference, LazyLoadUsingProxy and
		/// DeserializationOptional are false, and LazyLoad and LoadBehavior take the first value of
		/// their enums.
		/// </summary>
		public ChildStorageAttribute(Type childType)
		{
			this.ChildType = childType;
		}
	}
}
