/*
 * Declares the non-generic base for entity sets as an abstract list that also exposes
 * item-property and list-name lookup, and leaves all storage and binding work to subclasses. Its
 * internal factories build EntitySet<T> for a given entity type. When the type is known only at
 * run time, they close EntitySet<> over it with reflection and call a non-public constructor that
 * takes nothing, an Entity array or a read-only Entity collection. When it is known at compile
 * time, the generic factory constructs EntitySet<T> directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;

namespace Retina
{
	public abstract class BaseEntitySet : IEntitySet
	{
		public abstract int Add(object value);
		public abstract void Clear();
		public abstract bool Contains(object value);
		public abstract int IndexOf(object value);
		public abstract void Insert(int index, object value);
		public abstract bool IsFixedSize { get; }
		public abstract bool IsReadOnly { get; }
		public abstract void Remove(object value);
		public abstract void RemoveAt(int index);
        public abstract object this[int index] { get; set; }

		public abstract void CopyTo(Array array, int index);
		public abstract int Count { get; }
		public abstract bool IsSynchronized { get; }
		public abstract object SyncRoot { get; }

		public abstract IEnumerator GetEnumerator();

        /// <summary>
        /// Item-property and list-name lookup are keyed by the chain of property accessors and,
        /// like the list members above, are left to subclasses.
        /// </summary>
        public abstract PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors);
        public abstract string GetListName(PropertyDescriptor[] listAccessors);

		/// <exception cref="System.ArgumentException" />
		internal static IEntitySet CreateInstance(Type entityType)
		{
			// create generic collection instance
			Type setType = typeof(EntitySet<>);
			// MakeGenericType throws ArgumentException when entityType does not satisfy the
			// constraints on EntitySet<>, which is what the exception tag reports.
			Type genericType = setType.MakeGenericType(new Type[] { entityType });
			// returns non-public instance constructor which has no parameters
			var ctor = genericType.GetConstructor(
				BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
			// The parameterless constructor is non-public, so it is found and invoked with
			// NonPublic flags instead of through a public default constructor.
			return (IEntitySet)ctor.Invoke(
				BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new object[0], null);
		}

        /// <exception cref="System.ArgumentException" />
		internal static IList<T> CreateInstance<T>()
            where T : Entity
		{
			// With T known at compile time, no reflection is needed, and the set is returned typed
			// as IList<T>.
			return new EntitySet<T>();
		}

		/// <exception cref="System.ArgumentException" />
		internal static IEntitySet CreateInstance(Type entityType, Entity[] entities)
		{
			// create generic collection instance
			Type setType = typeof(EntitySet<>);
			// The lookup matches a constructor whose parameter type is exactly Entity[].
			Type genericType = setType.MakeGenericType(new Type[] { entityType });
			// returns non-public instance constructor which takes an array
			var ctor = genericType.GetConstructor(
			BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(Entity[]) }, null);
			// The array is wrapped in an object array so it arrives as one argument rather than
			// being spread.
			return (IEntitySet)ctor.Invoke(
				BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new object[] { entities }, null);
		}

		/// <exception cref="System.ArgumentException" />
		internal static IEntitySet CreateInstance(Type entityType, ReadOnlyCollection<Entity> entities)
		{
			// create generic collection instance
			Type setType = typeof(EntitySet<>);
			Type genericType = setType.MakeGenericType(new Type[] { entityType });
			// returns non-public instance constructor which takes a read-only collection
			var ctor = genericType.GetConstructor(
			BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(ReadOnlyCollection<Entity>) }, null);
            // The lookup requires a constructor taking exactly ReadOnlyCollection<Entity>, and the
            // collection is passed as its single argument.
            return (IEntitySet)ctor.Invoke(
				BindingFlags.NonPublic | BindingFlags.CreateInstance, null, new object[] { entities }, null);
		}
	}
}
