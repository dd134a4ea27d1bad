namespace Retina
{
	using System;
	using System.Collections;

	/// <summary>
	/// A collection object that supports indexing by both ordinal values (like an array) and key values (like a Hashtable). 
	/// </summary>
	public sealed class FieldDefnCollection : ArrayList
	{
		/// <summary>
		/// _keys maps position to key and _indexes maps key to position; every add and remove must
		/// keep both in step with the list.
		/// </summary>
		private Hashtable _keys;
		private Hashtable _indexes;

	

		/// <summary>
		/// Creates a new instance of FieldDefnCollection.
		/// </summary>
		internal FieldDefnCollection() : base()
		{
			_keys = new Hashtable();
			_indexes = new Hashtable();
		}

		
		/// <summary>
		/// Gets or sets the FieldDefn for the given key. This looks up the field by key in a hashtable.
		/// </summary>
		public FieldDefn this[string key]
		{
			get 
			{
				if(_indexes.ContainsKey(key))
				{
					int index = (int)(_indexes[key]);
			
					// An unknown key returns null instead of throwing.
					return (FieldDefn)(base[index]);
				}
				else
				{
					return null;
				}
			}
			set
			{
				// Setting by key has the same replace-or-append behaviour as Add, so it can grow
				// the collection.
				this.Add(key,value);
			}
		}

		public bool ContainsKey(string key)
		{
			return _indexes.ContainsKey(key);
		}

		/// <summary>
		/// Gets or sets the FieldDefn at the given index. This operates exactly like an array-type indexer.
		/// </summary>
		public FieldDefn this[int index]
		{
			get
			{
				return (FieldDefn)(base[index]);
			}
			set
			{
				// Setting by position replaces the element but leaves its key unchanged.
				base[index] = value;
			}
		}
		
		/// <summary>
		/// Returns the number of elements in the collection (like an array)
		/// </summary>
		public int Length
		{
			get { return base.Count; }
		}
		
		/// <summary>
		/// Adds a FieldDefn value to the end of the collection.
		/// </summary>
		/// <param name="value">A FieldDefn object to add to the collection.</param>
		/// <returns>The zero-based index at which the FieldDefn value has been added.</returns>
		public override int Add(object value)
		{
			FieldDefn field = value as FieldDefn;

			if(field != null)
			{
				// Adding without a key uses the member name, so two fields with the same member
				// name replace each other instead of being appended twice.
				return Add(field.Member.Name,field);
			}
			else
			{
				throw new ArgumentException("Added object must be of type FieldDefn.");
			}
		}
		

		/// <summary>
		/// Adds a FieldDefn value to the end of the collection, with an associated key value.
		/// </summary>
		/// <param name="key">A System.String value that will be the key for the given FieldDefn.</param>
		/// <param name="value">A FieldDefn object to add to the collection.</param>
		/// <returns>The zero-based index at which the FieldDefn value has been added.</returns>
		public int Add(string key, FieldDefn value)
		{
			int boundedIndex;
			lock(this)
			{
				// A duplicate key overwrites the entry in place and keeps its position; it does
				// not append.
				if(_indexes.ContainsKey(key))
				{
					boundedIndex = (int)_indexes[key];

					_keys[boundedIndex] = key;
					base[boundedIndex] = value;
				}
				else
				{
					boundedIndex = base.Add(value);

					_indexes.Add(key,boundedIndex);
					_keys.Add(boundedIndex,key);

				}
			}
			return boundedIndex;
		}
		
		/// <summary>
		/// Returns the key assosciated with the given index.
		/// </summary>
		/// <param name="index">An System.Int32 zero-based index of the key to retrieve.</param>
		/// <returns>System.Object</returns>
		public object GetKey(int index) 
		{
			return _keys[index];
		}

		/// <summary>
		/// Returns the key assosciated with the given FieldDefn.
		/// </summary>
		/// <param name="obj">A FieldDefn object that you wish to find the key for.</param>
		/// <returns>System.Object</returns>
		public object GetKey(FieldDefn obj) 
		{
			return _keys[this.IndexOf(obj)];
		}

		/// <summary>
		/// Returns the FieldDefn assosciated with the given index.
		/// </summary>
		/// <param name="index">An System.Int32 zero-based index of the FieldDefn to retrieve.</param>
		/// <returns>System.Object</returns>
		public object GetByIndex(int index)
		{
			return base[index];
		}

		/// <summary>
		/// Removes all elements from the FieldDefnCollection.
		/// </summary>
		public override void Clear()
		{
			// The maps are replaced rather than cleared, so both start empty together with the
			// list.
			_indexes = new Hashtable();
			_keys = new Hashtable();
			base.Clear();
		}
		
		/// <summary>
		/// Removes the first occurrence of the specified FieldDefn from the FieldDefnCollection.
		/// </summary>
		/// <param name="obj">The FieldDefn to remove from the FieldDefnCollection.</param>
		public override void Remove(object obj)
		{
			// Find the position first, because the maps are keyed by position and the removal will
			// move later elements.
			int i = this.IndexOf(obj);

			if(i != - 1)
			{
				this.RemoveAt(i);
			}
		}
		
		/// <summary>
		/// Removes the FieldDefn at the specified index from the FieldDefnCollection.
		/// </summary>
		/// <param name="index">The zero-based index of the FieldDefn to remove.</param>
		public override void RemoveAt(int index) 
		{
			// A value of -1 skips the map updates, but base.RemoveAt still rejects it with an
			// exception.
			if(index != - 1)
			{
				// remove the key from the key querying the value via the array index
				object key = this._keys[index];
				this._keys.Remove(index);
				this._indexes.Remove(key);
			}

			base.RemoveAt(index);

			ShiftKeys(this._keys, this._indexes, index, base.Count);
		}

		// moves the keys of the elements after a removed element down by one position; the
		// position-keyed collections of child definitions share it
		internal static void ShiftKeys(Hashtable keys, Hashtable indexes, int removedIndex, int count)
		{
			// After removing position 2 from five items, keys at 3 and 4 move to 2 and 3, and the
			// old last slot 4 is dropped.
			for(int i = removedIndex; i < count; i++)
			{
				object key = keys[i + 1];
				keys[i] = key;
				indexes[key] = i;
			}
			keys.Remove(count);
		}
		
		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void RemoveRange(int index, int count) 
		{
			// Range, sort, reverse and insert operations would move elements without updating the
			// position maps, so they are refused.
			throw new NotSupportedException("RemoveRange method not supported.");
		}

		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Sort() 
		{
			throw new NotSupportedException("Sort method not supported.");
		}
		
		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Sort(int index, int count, IComparer comparer) 
		{
			throw new NotSupportedException("Sort method not supported.");
		}

		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Sort(IComparer comparer) 
		{
			throw new NotSupportedException("Sort method not supported.");
		}
		
		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Reverse() 
		{
			throw new NotSupportedException("Reverse method not supported.");
		}

		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Reverse(int index, int count) 
		{
			throw new NotSupportedException("Reverse method not supported.");
		}
		
		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void Insert(int index, object value) 
		{
			throw new NotSupportedException("Insert method not supported.");
		}

		/// <summary>
		/// This method is not supported.
		/// </summary>
		public override void InsertRange(int index, ICollection c) 
		{
			throw new NotSupportedException("InsertRange method not supported.");
		}

		/// <summary>
		/// Creates a shallow copy of the FieldDefnCollection.
		/// </summary>
		public override object Clone()  
		{
			// Each field is added again under its member name, so keys that were given explicitly
			// are not carried over to the copy.
			FieldDefnCollection list = new FieldDefnCollection();

			foreach(FieldDefn fld in this)
			{
				list.Add(fld);
			}
			return list;
		}
	}
}
