using System;
using System.Collections.Generic;
using Retina.Proxy;

namespace Retina
{
	/// <summary>
	/// Base class of every persistent class. It keeps the state Retina needs beside the mapped members: whether
	/// the entity is new, the values it had when last loaded or saved (to tell what is dirty), the values of
	/// virtual members, and its role. Subclasses declare their constraints and triggers by overriding the
	/// Get...Constraints and Get...Trigger methods.
	/// </summary>
	[Serializable]
	public abstract class Entity
	{
		private bool _isNew = true;
		private bool _fromCache;
		private EntityRole _entityRole = EntityRole.Default;
		private Dictionary<string, object> _originalValues;
		private Dictionary<string, object> _virtualValues;

		/// <summary>
		/// Gives every child collection member an empty collection, so a new entity can be filled and saved.
		/// </summary>
		protected Entity()
		{
			if (this is IRetinaProxy)
			{
				return;
			}
			foreach (ChildCollectionDefn collectionDefn in EntityDefnCache.Get(GetType()).ChildCollectionDefns)
			{
				if (collectionDefn.ParentMember.GetValue(this) == null)
				{
					BaseChildCollection collection = BaseChildCollection.CreateInstance(collectionDefn);
					collection.SetParent(this);
					collectionDefn.ParentMember.SetValue(this, collection);
				}
			}
		}

		#region State

		/// <summary>
		/// True until the entity is loaded from or saved to the data store.
		/// </summary>
		[FieldStorage(IgnoreMember = true)]
		public bool IsNew
		{
			get { return _isNew; }
		}

		internal void SetIsNew(bool isNew)
		{
			_isNew = isNew;
		}

		/// <summary>
		/// True when the entity was filled from the cache rather than from the data store.
		/// </summary>
		[FieldStorage(IgnoreMember = true)]
		public bool FromCache
		{
			get { return _fromCache; }
			internal set { _fromCache = value; }
		}

		/// <summary>
		/// A Criteria entity only carries the values of a query by example; brokers refuse to save or delete it.
		/// </summary>
		[FieldStorage(IgnoreMember = true)]
		public EntityRole EntityRole
		{
			get { return _entityRole; }
			set { _entityRole = value; }
		}

		/// <summary>
		/// True when a persisted field, or the entity a child member refers to, changed since the entity was
		/// last loaded or saved. Changes inside child entities and collections are not counted.
		/// </summary>
		[FieldStorage(IgnoreMember = true)]
		public bool IsDirty
		{
			get
			{
				EntityStorageDefn defn = EntityDefnCache.Get(GetType());
				foreach (FieldDefn fieldDefn in defn.FieldDefns)
				{
					if (GetFieldIsDirty(fieldDefn))
					{
						return true;
					}
				}
				foreach (ChildEntityDefn childDefn in defn.ChildEntityDefns)
				{
					if (!object.ReferenceEquals(GetOriginalValue(childDefn.ParentMember.Name, null), childDefn.ParentMember.GetValue(this)))
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// True when the field's value differs from its value at the last load or save; for an entity never
		/// loaded or saved, from the default value of the member's type.
		/// </summary>
		public bool GetFieldIsDirty(FieldDefn fieldDefn)
		{
			Type memberType = fieldDefn.Member.MemberType;
			object defaultValue = (!fieldDefn.IsVirtual && memberType.IsValueType) ? Activator.CreateInstance(memberType) : null;
			return !object.Equals(GetOriginalValue(fieldDefn.Member.Name, defaultValue), fieldDefn.Member.GetValue(this));
		}

		/// <summary>
		/// The field's value at the last load or save, which an update compares to find what another writer
		/// changed; the current value when there is none.
		/// </summary>
		internal object GetOriginalValue(FieldDefn fieldDefn)
		{
			return GetOriginalValue(fieldDefn.Member.Name, fieldDefn.Member.GetValue(this));
		}

		/// <summary>
		/// Whether the child held in memberName has changes of its own to save.
		/// </summary>
		internal bool GetIsChildDirty(string memberName, Entity child, bool isReference)
		{
			return child.IsDirty;
		}

		/// <summary>
		/// Takes the current values as the clean state, together with that of the collections and of the
		/// children loaded with this entity that have no clean state yet.
		/// </summary>
		internal void ResetIsDirty()
		{
			EntityStorageDefn defn = EntityDefnCache.Get(GetType());
			_originalValues = new Dictionary<string, object>();
			foreach (FieldDefn fieldDefn in defn.FieldDefns)
			{
				_originalValues[fieldDefn.Member.Name] = fieldDefn.Member.GetValue(this);
			}
			foreach (ChildEntityDefn childDefn in defn.ChildEntityDefns)
			{
				object child = childDefn.ParentMember.GetValue(this);
				_originalValues[childDefn.ParentMember.Name] = child;
				Entity childEntity = child as Entity;
				if (childEntity != null && !(child is IRetinaProxy) && childEntity._originalValues == null)
				{
					childEntity.ResetIsDirty();
				}
			}
			foreach (ChildCollectionDefn collectionDefn in defn.ChildCollectionDefns)
			{
				BaseChildCollection collection = collectionDefn.ParentMember.GetValue(this) as BaseChildCollection;
				if (collection != null)
				{
					collection.ResetIsDirty();
				}
			}
		}

		/// <summary>
		/// True when the entity has no clean state yet; collections reset such children with themselves.
		/// </summary>
		internal bool HasNoCleanState
		{
			get { return _originalValues == null; }
		}

		private object GetOriginalValue(string name, object defaultValue)
		{
			object value;
			if (_originalValues != null && _originalValues.TryGetValue(name, out value))
			{
				return value;
			}
			return defaultValue;
		}

		internal object GetVirtualValue(string name)
		{
			object value = null;
			if (_virtualValues != null)
			{
				_virtualValues.TryGetValue(name, out value);
			}
			return value;
		}

		internal void SetVirtualValue(string name, object value)
		{
			if (_virtualValues == null)
			{
				_virtualValues = new Dictionary<string, object>();
			}
			_virtualValues[name] = value;
		}

		#endregion

		#region Identity

		/// <summary>
		/// The key value; an object[] in KeyDefns order when the key has several fields.
		/// </summary>
		public object GetId()
		{
			FieldDefnCollection keyDefns = EntityDefnCache.Get(GetType()).KeyDefns;
			if (keyDefns.Count == 1)
			{
				return keyDefns[0].Member.GetValue(this);
			}
			object[] id = new object[keyDefns.Count];
			for (int i = 0; i < id.Length; i++)
			{
				id[i] = keyDefns[i].Member.GetValue(this);
			}
			return id;
		}

		/// <summary>
		/// Sets the key members from a value, or from an object[] in KeyDefns order.
		/// </summary>
		internal void SetId(object id)
		{
			FieldDefnCollection keyDefns = EntityDefnCache.Get(GetType()).KeyDefns;
			object[] values = id as object[] ?? new object[] { id };
			for (int i = 0; i < keyDefns.Count; i++)
			{
				keyDefns[i].Member.SetValue(this, keyDefns[i].DataType.ConvertValue(values[i]));
			}
		}

		/// <summary>
		/// The definition of a field or key of an entity type, by member name; null when there is none.
		/// </summary>
		public static FieldDefn GetField(Type entityType, string fieldName)
		{
			EntityStorageDefn defn = EntityDefnCache.Get(entityType);
			return defn.FieldDefns[fieldName] ?? defn.KeyDefns[fieldName];
		}

		public FieldDefn GetField(string fieldName)
		{
			return GetField(GetType(), fieldName);
		}

		#endregion

		#region Constraints and triggers

		/// <summary>
		/// Checks run before every save and by Validate. None by default.
		/// </summary>
		public virtual ClientConstraint[] GetClientConstraints()
		{
			return new ClientConstraint[0];
		}

		/// <summary>
		/// Checks run inside the transaction of a save, for the given action. None by default.
		/// </summary>
		public virtual ServerConstraint[] GetServerConstraints(PersistenceAction action)
		{
			return new ServerConstraint[0];
		}

		/// <summary>
		/// Code run before the action; null for none.
		/// </summary>
		public virtual Trigger GetPreTrigger(PersistenceAction action)
		{
			return null;
		}

		/// <summary>
		/// Code run after the action; null for none.
		/// </summary>
		public virtual Trigger GetPostTrigger(PersistenceAction action)
		{
			return null;
		}

		#endregion
	}
}
