/*
 * Keeps the children of one collection member and tracks how they differ from the loaded state.
 * Load fills _items from the persister's child collection query and reuses entities already in the
 * identity map. Entries in _added and _removed survive a load and are cleared only by
 * ResetIsDirty, which runs after a save or load. Every public read or write calls EnsureLoaded
 * first. When the collection is unloaded and has a broker, EnsureLoaded runs Load as a transaction
 * script through that broker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;

namespace Retina
{
	/// <summary>
	/// The children of one collection member of an entity. It records the children added and removed since it
	/// was loaded, so a save inserts and deletes only what changed. A collection left unloaded (lazy, or past
	/// the depth of a retrieve) loads itself through its broker on first use when it has one.
	/// </summary>
	[Serializable]
	public sealed class ChildCollection<T> : BaseChildCollection, IList<T>, IList, ITxnScript
	{
		private readonly List<T> _items = new List<T>();
		/// <summary>
		/// _added holds children added since the last reset, and _removed holds children taken out
		/// since then. Add and Remove each cancel an entry in the other list before recording a new
		/// one.
		/// </summary>
		private readonly ArrayList _added = new ArrayList();
		private readonly ArrayList _removed = new ArrayList();
		private readonly string _memberName;
		private readonly bool _isReference;
		/// <summary>
		/// Starts true, so a collection made for a new entity can be used without a query.
		/// SetIsLoaded(false) marks it to load on first use.
		/// </summary>
		private bool _isLoaded = true;
		private bool _isDirty;
		private Entity _parent;
		/// <summary>
		/// The broker is not serialized. A deserialized collection that is unloaded stays as it is
		/// until SetBroker is called again, because EnsureLoaded needs a broker.
		/// </summary>
		[NonSerialized]
		private IDataStoreBroker _broker;

		internal ChildCollection(ChildCollectionDefn childCollectionDefn)
		{
			_memberName = childCollectionDefn.ParentMember.Name;
			_isReference = childCollectionDefn.IsReference;
		}

		/// <summary>
		/// Each child is cast to T. Nothing is recorded in _added, so these count as loaded
		/// children and not as inserts.
		/// </summary>
		internal ChildCollection(ChildCollectionDefn childCollectionDefn, Entity[] childs) : this(childCollectionDefn)
		{
			foreach (Entity child in childs)
			{
				_items.Add((T)(object)child);
			}
		}

		#region BaseChildCollection members

		internal override void ResetIsDirty()
		{
			_added.Clear();
			_removed.Clear();
			_isDirty = false;
			foreach (T item in _items)
			{
				Entity child = item as Entity;
				// Proxies are skipped. Only children with no clean state are reset, so a child
				// that already has one keeps its own tracked changes.
				if (child != null && !(child is Proxy.IRetinaProxy) && child.HasNoCleanState)
				{
					child.ResetIsDirty();
				}
			}
		}

		internal override void SetParent(Entity entity)
		{
			_parent = entity;
		}

		internal override void SetBroker(IDataStoreBroker broker)
		{
			_broker = broker;
		}

		internal override void SetIsLoaded(bool isLoaded)
		{
			_isLoaded = isLoaded;
		}

		internal override bool IsNewChild(Entity child)
		{
			return _added.Contains(child);
		}

		internal override ArrayList RemovedChildList
		{
			get { return _removed; }
		}

		internal override ArrayList AddedChildList
		{
			get { return _added; }
		}

		/// <summary>
		/// Reads the children of the parent with the persister's collection query, keeping the children added
		/// while the collection was not loaded.
		/// </summary>
		internal override void Load(object appContext, ITxnContext txnContext, int maxDepth)
		{
			// With no parent there is nothing to query by, so the items and the loaded flag stay
			// unchanged.
			if (_parent == null)
			{
				return;
			}
			ChildCollectionDefn defn = EntityDefnCache.Get(_parent.GetType()).ChildCollectionDefns[_memberName];
			EntityStorageDefn childDefn = EntityDefnCache.Get(defn.ChildType);
			BaseEntityPersister persister = (BaseEntityPersister)txnContext.DataStore.GetPersister();
			// Using the caller's identity map makes a child already read in this retrieve the same
			// instance. Any other app context, null included, gets a new map.
			IdentityMap identityMap = appContext as IdentityMap ?? new IdentityMap();

			IDbCommand command = persister.GetChildCollectionCommand(txnContext.DataStore, defn, _parent);
			command.Connection = txnContext.Connection;
			command.Transaction = txnContext.Transaction;
			List<Entity> children = new List<Entity>();
			using (IDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					object[] key = new object[childDefn.KeyDefns.Count];
					for (int i = 0; i < key.Length; i++)
					{
						// The key is built in KeyDefns order and converted by each key's data
						// type, which is the order SetId expects.
						key[i] = childDefn.KeyDefns[i].DataType.ConvertValue(reader[childDefn.KeyDefns[i].ColumnName]);
					}
					Entity child = identityMap.GetItem(defn.ChildType, key);
					if (child == null)
					{
						// Only children not found in the map are created, keyed and populated from
						// the row. A child found in the map is taken as it is.
						child = childDefn.Factory == null ? (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(defn.ChildType)() : childDefn.Factory.Build();
						child.SetId(key);
						child.SetIsNew(false);
						childDefn.PopulateEntity(reader, child, txnContext, true, maxDepth, 0, identityMap, true);
						identityMap.AddItem(defn.ChildType, key, child);
					}
					children.Add(child);
				}
			}
			// The nested retrieves below run only after the reader has been disposed.
			_items.Clear();
			foreach (Entity child in children)
			{
				persister.RetrieveChildEntities(txnContext, identityMap, childDefn, child, maxDepth, 0);
				persister.RetrieveChildCollections(txnContext, identityMap, childDefn, child, maxDepth, 0);
				// The child's state becomes clean only after its own children and collections are
				// filled.
				child.ResetIsDirty();
				_items.Add((T)(object)child);
			}
			// Children added while the collection was unloaded are appended after the loaded ones,
			// unless the query already returned them. Their pending insert stays in _added.
			foreach (T added in _added)
			{
				if (!_items.Contains(added))
				{
					_items.Add(added);
				}
			}
			_isLoaded = true;
		}

		object ITxnScript.Execute(ITxnContext txnContext, object appContext)
		{
			// int.MaxValue lets the load go as deep as the graph goes.
			Load(appContext, txnContext, int.MaxValue);
			return null;
		}

		private void EnsureLoaded()
		{
			if (!_isLoaded && _broker != null)
			{
				// A null app context makes Load use a fresh identity map.
				_broker.ExecuteTxnScript(null, this);
			}
		}

		public override void Add(Entity child)
		{
			Add((T)(object)child);
		}

		public override ReadOnlyCollection<Entity> DataTarget
		{
			get
			{
				EnsureLoaded();
				List<Entity> entities = new List<Entity>();
				foreach (T item in _items)
				{
					entities.Add(item as Entity);
				}
				return entities.AsReadOnly();
			}
		}

		public override bool IsLoaded
		{
			get { return _isLoaded; }
		}

		public override bool IsDirty
		{
			get { return _isDirty; }
		}

		public override bool IsReference
		{
			get { return _isReference; }
		}

		public override IEnumerator GetEnumerator()
		{
			EnsureLoaded();
			return new ChildCollectionEnumerator(this);
		}

		#endregion

		#region IList<T> and IList members

		public void Add(T item)
		{
			EnsureLoaded();
			_items.Add(item);
			// Re-adding a child that was removed since the last reset cancels its pending delete
			// instead of recording an insert.
			if (_removed.Contains(item))
			{
				_removed.Remove(item);
			}
			else
			{
				_added.Add(item);
			}
			_isDirty = true;
		}

		public bool Remove(T item)
		{
			EnsureLoaded();
			if (!_items.Remove(item))
			{
				return false;
			}
			// Removing a child added since the last reset only drops its pending insert. A loaded
			// child goes to _removed so that a save deletes it.
			if (_added.Contains(item))
			{
				_added.Remove(item);
			}
			else
			{
				_removed.Add(item);
			}
			_isDirty = true;
			return true;
		}

		public void Insert(int index, T item)
		{
			// Add appends the item and records it, and then the item is moved to index. An insert
			// is therefore tracked the same way as an add.
			Add(item);
			_items.Remove(item);
			_items.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			Remove(this[index]);
		}

		public void Clear()
		{
			EnsureLoaded();
			// Iterates over a copy because Remove changes _items.
			foreach (T item in _items.ToArray())
			{
				Remove(item);
			}
		}

		public T this[int index]
		{
			get
			{
				EnsureLoaded();
				return _items[index];
			}
			set
			{
				// Replacing an item records the old one as removed and the new one as added.
				RemoveAt(index);
				Insert(index, value);
			}
		}

		public int Count
		{
			get
			{
				EnsureLoaded();
				return _items.Count;
			}
		}

		public bool Contains(T item)
		{
			EnsureLoaded();
			return _items.Contains(item);
		}

		public int IndexOf(T item)
		{
			EnsureLoaded();
			return _items.IndexOf(item);
		}

		public void CopyTo(T[] array, int arrayIndex)
		{
			EnsureLoaded();
			_items.CopyTo(array, arrayIndex);
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			EnsureLoaded();
			return _items.GetEnumerator();
		}

		int IList.Add(object value)
		{
			Add((T)value);
			// Add appends, so the new item is at the last index.
			return _items.Count - 1;
		}

		bool IList.Contains(object value) { return value is T && Contains((T)value); }
		int IList.IndexOf(object value) { return value is T ? IndexOf((T)value) : -1; }
		void IList.Insert(int index, object value) { Insert(index, (T)value); }
		void IList.Remove(object value) { if (value is T) Remove((T)value); }
		object IList.this[int index] { get { return this[index]; } set { this[index] = (T)value; } }
		bool IList.IsFixedSize { get { return false; } }
		void ICollection.CopyTo(Array array, int index) { EnsureLoaded(); ((ICollection)_items).CopyTo(array, index); }
		bool ICollection.IsSynchronized { get { return false; } }
		object ICollection.SyncRoot { get { return ((ICollection)_items).SyncRoot; } }

		#endregion
	}
}
