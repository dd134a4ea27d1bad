/*
 * Describes a child entity member of a parent: its type, the paired foreign-key fields on the
 * child and parent sides, whether null is allowed, and lazy-load, proxy and load settings. Two
 * keyed lists extend ArrayList to hold these and ChildCollectionDefn items. Each keeps two
 * Hashtables in step with the list, one from key to position and one from position back to key.
 * Adding through the object overload keys an item by its parent member's name. Operations that
 * would insert or reorder items are refused.
 */
using System;
using System.Xml.Serialization;
using System.Collections;

namespace Retina
{
	public sealed class ChildEntityDefn
	{
		public readonly EntityMember ParentMember;
		public readonly Type ChildType;

		public readonly FieldDefn[] ForeignKeyChildFieldDefns;
		public readonly FieldDefn[] ForeignKeyParentFieldDefns;
		public readonly bool AllowNull;
		public readonly bool IsReference;
		public readonly LazyLoadMode LazyLoad;
		public readonly Type ProxyType;
		public readonly LoadBehavior LoadBehavior;
		public bool DeserializationOptional;

		internal ChildEntityDefn(EntityMember parentMember, 
			Type childType, 
			FieldDefn[] foreignKeyChildFieldDefns, FieldDefn[] foreignKeyParentFieldDefns,
			bool isReference, LazyLoadMode lazyLoad, Type proxy, bool allowNull, 
			LoadBehavior loadBehavior, bool deserializationOptional)
		{
			this.ParentMember = parentMember;
			this.ChildType = childType;
			this.ForeignKeyChildFieldDefns = foreignKeyChildFieldDefns;
			this.ForeignKeyParentFieldDefns = foreignKeyParentFieldDefns;
			this.IsReference = isReference;
			this.LazyLoad = lazyLoad;
			this.ProxyType = proxy;
			this.AllowNull = allowNull;
			this.LoadBehavior = loadBehavior;
			this.DeserializationOptional = deserializationOptional;
		}
	}

	public class ChildEntityDefnCollection : ArrayList
	{
		/// <summary>
		/// Maps list position (int) to key string; GetKey reads it and RemoveAt uses it to find the
		/// key to drop.
		/// </summary>
		Hashtable _keys;
		/// <summary>
		/// Maps key string to list position; ContainsKey, the string indexer and Add use it to find
		/// an existing key.
		/// </summary>
		Hashtable _indexes;

		internal ChildEntityDefnCollection()
		{
			_keys = new Hashtable();
			_indexes = new Hashtable();
		}

		public bool ContainsKey(string key)
		{
			return _indexes.ContainsKey(key);
		}

		public ChildEntityDefn this[string key]
		{
			get
			{
				if (_indexes.ContainsKey(key))
				{
					int i = (int)_indexes[key];
					return (ChildEntityDefn) base[i];
				}
				// An unknown key yields null rather than throwing.
				return null;
			}
			set
			{
				// Setting by key goes through Add, so an existing key is overwritten in place and
				// a new key is appended.
				Add(key, value);
			}
		}
		public ChildEntityDefn this[int index]
		{
			get
			{
				return (ChildEntityDefn) base[index];
			}
			set
			{
				// Writes straight into the list without touching either map, so the slot keeps the
				// key it already had.
				base[index] = value;
			}
		}
		public int Length
		{
			get { return base.Count; }
		}
		public override int Add(object value)
		{
			ChildEntityDefn childEntityDefn = value as ChildEntityDefn;
			if (childEntityDefn != null)
			{
				// Keyed by the parent member's name, so a second definition for the same member
				// name replaces the first in the same slot.
				return Add(childEntityDefn.ParentMember.Name, childEntityDefn);
			}
			else
			{
				throw new ArgumentException("Added object must be of type ChildEntityDefn.");
			}
		}
		public int Add(string key, ChildEntityDefn value)
		{
			int returnKey;
			// The list and both maps change together under a lock on the collection; the readers
			// and removal methods do not take this lock.
			lock (this)
			{
				if (_indexes.ContainsKey(key))
				{
					// Repeat key reuses its position. Example: Add("A",x) returns 0, Add("B",y)
					// returns 1, then Add("A",z) returns 0 and replaces x with z, leaving Length
					// at 2.
					returnKey = (int)_indexes[key];
					_keys[returnKey] = key;
					base[returnKey] = value;
				}
				else
				{
					// ArrayList.Add appends and returns the new position, which is then recorded
					// in both maps.
					returnKey = base.Add(value);
					_indexes.Add(key, returnKey);
					_keys.Add(returnKey, key);
				}
			}
			return returnKey; 
		}

		public string GetKey(int index)
		{
			return _keys[index] as string;
		}

		public string GetKey(ChildEntityDefn obj)
		{
			// IndexOf finds the first item equal to obj; ChildEntityDefn does not override Equals,
			// so this is the first slot holding that same instance.
			return _keys[IndexOf(obj)] as string;
		}

		public ChildEntityDefn GetByIndex(int index)
		{
			return (ChildEntityDefn) base[index];
		}

		public override void Clear()
		{
			// Fresh Hashtables replace the old ones before the list itself is emptied.
			_indexes = new Hashtable();
			_keys = new Hashtable();
			base.Clear();
		}

		/// <summary>
		/// Only the first matching entry has its keys removed. Positions after the removed item
		/// shift down and the maps are moved down with them.
		/// </summary>
		public override void Remove(object obj)
		{
			ChildEntityDefn childEntityDefn = obj as ChildEntityDefn;
			if (childEntityDefn != null)
			{
				int i = IndexOf(obj);
				if (i != -1)
					RemoveAt(i);
			}
			else
			{
				throw new ArgumentException("Added object must be of type ChildEntityDefn.");
			}
		}

		public override void RemoveAt(int index)
		{
			if (index != -1)
			{
				// The key for this position is read and removed before the list shifts, because
				// afterwards the position holds a different item.
				object key = _keys[index];
				_keys.Remove(index);
				_indexes.Remove(key);
			}
			base.RemoveAt(index);
			// Runs after base.RemoveAt, so base.Count is already the shortened length.
			FieldDefnCollection.ShiftKeys(_keys, _indexes, index, base.Count);
		}

		public override void RemoveRange(int index, int count)
		{
			// Refused, like the Sort, Reverse, Insert and InsertRange overrides, because each
			// would move items to new positions without updating _keys and _indexes.
			throw new NotSupportedException("RemoveRange method not supported.");
		}

		public override void Sort()
		{
			throw new NotSupportedException("Sort method not supported.");
		}
			
		public override void Sort(int index, int count, IComparer comparer)
		{
			throw new NotSupportedException("Sort method not supported.");
		}

		public override void Sort(IComparer comparer)
		{
			throw new NotSupportedException("Sort method not supported.");
		}

		public override void Reverse()
		{
			throw new NotSupportedException("Reverse method not supported.");
		}

		public override void Reverse(int index, int count)
		{
			throw new NotSupportedException("Reverse method not supported.");
		}

		public override void Insert(int index, object value)
		{
			throw new NotSupportedException("Insert method not supported.");
		}

		public override void InsertRange(int index, ICollection c)
		{
			throw new NotSupportedException("InsertRange method not supported.");
		}

		public override object Clone()
		{
			ChildEntityDefnCollection coll = new ChildEntityDefnCollection();
			// Each item is re-added through Add(object), so the copy keys it by ParentMember.Name
			// even if it was stored under another key; the definitions are shared, not copied.
			foreach (ChildEntityDefn tw in this)
			{
				coll.Add(tw);
			}
			return coll;
		}
	}

	/// <summary>
	/// Same keyed-list scheme as ChildEntityDefnCollection, holding ChildCollectionDefn items;
	/// unlike that class it is sealed and its Remove does no type check.
	/// </summary>
	public sealed class ChildsDefnCollection : ArrayList
	{
		Hashtable _keys;
		Hashtable _indexes;

		internal ChildsDefnCollection()
		{
			_keys = new Hashtable();
			_indexes = new Hashtable();
		}

		public bool ContainsKey(string key)
		{
			return _indexes.ContainsKey(key);
		}

		public ChildCollectionDefn this[string key]
		{
			get
			{
				if (_indexes.ContainsKey(key))
				{
					int i = (int)_indexes[key];
					return (ChildCollectionDefn) base[i];
				}
				return null;
			}
			set
			{
				Add(key, value);
			}
		}
		public ChildCollectionDefn this[int index]
		{
			get
			{
				return (ChildCollectionDefn) base[index];
			}
			set
			{
				base[index] = value;
			}
		}
		public int Length
		{
			get { return base.Count; }
		}
		public override int Add(object value)
		{
			ChildCollectionDefn memberLists = value as ChildCollectionDefn;
			if (memberLists != null)
			{
				return Add(memberLists.ParentMember.Name, memberLists);
			}
			else
			{
				throw new ArgumentException("Added object must be of type ChildCollectionDefn.");
			}
		}
		public int Add(string key, ChildCollectionDefn value)
		{
			int returnKey;
			lock (this)
			{
				if (_indexes.ContainsKey(key))
				{
					returnKey = (int)_indexes[key];
					_keys[returnKey] = key;
					base[returnKey] = value;
				}
				else
				{
					returnKey = base.Add(value);
					_indexes.Add(key, returnKey);
					_keys.Add(returnKey, key);
				}
			}
			return returnKey; 
		}

		public string GetKey(int index)
		{
			return _keys[index] as string;
		}

		public string GetKey(ChildCollectionDefn obj)
		{
			return _keys[IndexOf(obj)] as string;
		}

		public ChildCollectionDefn GetByIndex(int index)
		{
			return (ChildCollectionDefn) base[index];
		}

		public override void Clear()
		{
			_indexes = new Hashtable();
			_keys = new Hashtable();
			base.Clear();
		}

		public override void Remove(object obj)
		{
			// An object not found in the list gives -1 and nothing is removed.
			int i = IndexOf(obj);
			if (i != -1)
				RemoveAt(i);
		}

		public override void RemoveAt(int index)
		{
			if (index != -1)
			{
				object key = _keys[index];
				_keys.Remove(index);
				_indexes.Remove(key);
			}
			base.RemoveAt(index);
			FieldDefnCollection.ShiftKeys(_keys, _indexes, index, base.Count);
		}

		public override void RemoveRange(int index, int count)
		{
			throw new NotSupportedException("RemoveRange method not supported.");
		}

		public override void Sort()
		{
			throw new NotSupportedException("Sort method not supported.");
		}
			
		public override void Sort(int index, int count, IComparer comparer)
		{
			throw new NotSupportedException("Sort method not supported.");
		}

		public override void Sort(IComparer comparer)
		{
			throw new NotSupportedException("Sort method not supported.");
		}

		public override void Reverse()
		{
			throw new NotSupportedException("Reverse method not supported.");
		}

		public override void Reverse(int index, int count)
		{
			throw new NotSupportedException("Reverse method not supported.");
		}

		public override void Insert(int index, object value)
		{
			throw new NotSupportedException("Insert method not supported.");
		}

		public override void InsertRange(int index, ICollection c)
		{
			throw new NotSupportedException("InsertRange method not supported.");
		}

		public override object Clone()
		{
			// As in ChildEntityDefnCollection.Clone, keys are rebuilt from each item's
			// ParentMember.Name.
			ChildsDefnCollection coll = new ChildsDefnCollection();
			foreach (ChildCollectionDefn tw in this)
			{
				coll.Add(tw);
			}
			return coll;
		}
	}
}
