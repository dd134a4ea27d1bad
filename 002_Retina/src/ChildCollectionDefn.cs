/*
 * Holds the fixed description of one collection-valued member of an entity: the child type and
 * table, the key fields joining parent to child, an optional associate type and table with its own
 * key fields, a position field, and lazy-load, proxy and load settings. Every field except
 * DeserializationOptional is set once by the internal constructor. The constructor also fills
 * Cacheable by looking up the child type's storage definition in EntityDefnCache, so that lookup
 * has to succeed whenever one of these is built.
 */
using System;
using System.Xml.Serialization;

namespace Retina
{
	public sealed class ChildCollectionDefn
	{
		public readonly EntityMember ParentMember;
		public readonly Type ChildType;
		public readonly string ChildTableName;

		public readonly Type AssociateType;
		public readonly string AssociateTableName;
		public readonly FieldDefn[] ChildKeyFieldDefns;
		public readonly FieldDefn[] ParentKeyFieldDefns;
		public readonly FieldDefn ChildPositionFieldDefn;
		public readonly FieldDefn[] AssociateKeyChildFieldDefns;
		public readonly FieldDefn[] AssociateKeyParentFieldDefns;
		public readonly bool IsReference;
		public readonly bool IsManyToMany;
		public readonly LazyLoadMode LazyLoad;
		public readonly Type ProxyType;
		public readonly bool LazyLoadUsingProxy;
		public readonly LoadBehavior LoadBehavior;
		public readonly CachingBehavior Cacheable;

		public bool DeserializationOptional;
		internal ChildCollectionDefn(EntityMember parentMember, 
			Type childType, string childTableName, 
			Type associateType, string associateTableName, 
			FieldDefn[] childKeyFieldDefns, FieldDefn[] parentKeyFieldDefns,
			FieldDefn childPositionFieldDefn,
			FieldDefn[] associateKeyChildFieldDefns, FieldDefn[] associateKeyParentFieldDefns,
			bool isReference, bool isManyToMany, LazyLoadMode lazyLoad, Type proxy, bool useProxy,
			LoadBehavior loadBehavior, bool deserializationOptional
			)
		{
			this.ParentMember = parentMember;
			this.ChildType = childType;
			this.ChildTableName = childTableName;

			this.AssociateType = associateType;
			this.AssociateTableName = associateTableName;

			this.ChildKeyFieldDefns = childKeyFieldDefns;
			this.ParentKeyFieldDefns = parentKeyFieldDefns;
			this.AssociateKeyChildFieldDefns = associateKeyChildFieldDefns;
			this.AssociateKeyParentFieldDefns = associateKeyParentFieldDefns; 
			this.ChildPositionFieldDefn = childPositionFieldDefn;
			this.IsReference = isReference;
			this.IsManyToMany = isManyToMany;
			this.LazyLoad = lazyLoad;
			this.ProxyType = proxy;
			this.LazyLoadUsingProxy = useProxy;
			this.LoadBehavior = loadBehavior;
			this.DeserializationOptional = deserializationOptional;
			// Cacheable is copied from the child's storage definition at this moment rather than
			// passed in, so it reflects that definition as it stands when this object is
			// constructed.
			EntityStorageDefn entityDefn = EntityDefnCache.Get(childType);
			this.Cacheable = entityDefn.Cacheable;

		}
	}
}
