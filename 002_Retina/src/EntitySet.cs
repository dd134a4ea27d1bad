/*
 * Holds query results in a private List<T> and exposes them both as a typed IList<T> and through
 * the untyped IList members it overrides from BaseEntitySet. Untyped members that store a value
 * cast it to T, so a value of another type throws InvalidCastException. Contains, IndexOf and
 * Remove test with is T first and answer false, -1 or do nothing. For data binding, the columns
 * come from the properties of T, not from the runtime types of the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Retina
{
	/// <summary>
	/// The entities a query returned, as a list of T that data binding can describe.
	/// </summary>
	[Serializable]
	public sealed class EntitySet<T> : BaseEntitySet, IList<T> where T : Entity
	{
		private readonly List<T> _items = new List<T>();

		internal EntitySet()
		{
		}

		/// <summary>
		/// The cast picks the private IEnumerable constructor; without it, this(entities) would
		/// call this same constructor.
		/// </summary>
		internal EntitySet(Entity[] entities) : this((IEnumerable<Entity>)entities)
		{
		}

		internal EntitySet(ReadOnlyCollection<Entity> entities) : this((IEnumerable<Entity>)entities)
		{
		}

		/// <summary>
		/// Every entity is cast to T, so one of another type throws InvalidCastException and the
		/// constructor fails.
		/// </summary>
		private EntitySet(IEnumerable<Entity> entities)
		{
			foreach (Entity entity in entities)
			{
				_items.Add((T)entity);
			}
		}

		public override int Add(object value)
		{
			_items.Add((T)value);
			// List.Add appends, so the new item's index is Count - 1: adding to a set of 3 items
			// returns 3.
			return _items.Count - 1;
		}

		public void Add(T item) { _items.Add(item); }
		public override void Clear() { _items.Clear(); }
		/// <summary>
		/// A null value fails the is T test, so this returns false even when the set holds a null
		/// item.
		/// </summary>
		public override bool Contains(object value) { return value is T && _items.Contains((T)value); }
		public bool Contains(T item) { return _items.Contains(item); }
		public override int IndexOf(object value) { return value is T ? _items.IndexOf((T)value) : -1; }
		public int IndexOf(T item) { return _items.IndexOf(item); }
		public override void Insert(int index, object value) { _items.Insert(index, (T)value); }
		public void Insert(int index, T item) { _items.Insert(index, item); }
		public override bool IsFixedSize { get { return false; } }
		public override bool IsReadOnly { get { return false; } }
		public override void Remove(object value) { if (value is T) _items.Remove((T)value); }
		public bool Remove(T item) { return _items.Remove(item); }
		public override void RemoveAt(int index) { _items.RemoveAt(index); }
		public override object this[int index] { get { return _items[index]; } set { _items[index] = (T)value; } }
		T IList<T>.this[int index] { get { return _items[index]; } set { _items[index] = value; } }
		public override void CopyTo(Array array, int index) { ((ICollection)_items).CopyTo(array, index); }
		public void CopyTo(T[] array, int index) { _items.CopyTo(array, index); }
		public override int Count { get { return _items.Count; } }
		public override bool IsSynchronized { get { return false; } }
		public override object SyncRoot { get { return ((ICollection)_items).SyncRoot; } }
		public override IEnumerator GetEnumerator() { return _items.GetEnumerator(); }
		IEnumerator<T> IEnumerable<T>.GetEnumerator() { return _items.GetEnumerator(); }

		public override PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
		{
			return TypeDescriptor.GetProperties(typeof(T));
		}

		public override string GetListName(PropertyDescriptor[] listAccessors)
		{
			return typeof(T).Name;
		}
	}
}
