using System;
using System.Collections;
using System.Collections.Generic;

namespace Retina
{
	/// <summary>
	/// The entities and child collections already read by one retrieve, so each row becomes one object and
	/// cycles end. Ids are compared by value: a one-element array equals its element, and arrays equal
	/// element by element.
	/// </summary>
	public sealed class IdentityMap
	{
		private readonly Dictionary<Type, Dictionary<object, Entity>> _entities = new Dictionary<Type, Dictionary<object, Entity>>();
		private readonly Dictionary<string, Dictionary<object, Dictionary<object, Type>>> _collections = new Dictionary<string, Dictionary<object, Dictionary<object, Type>>>();
		private readonly object _syncLock = new object();

		public object SyncLock
		{
			get { return _syncLock; }
		}

		public void AddItem(Type entityType, object id, Entity entity)
		{
			GetEntities(entityType)[id] = entity;
		}

		public bool ContainsKey(Type entityType, object id)
		{
			return GetEntities(entityType).ContainsKey(id);
		}

		/// <summary>
		/// The entity read under the id; null when there is none.
		/// </summary>
		public Entity GetItem(Type entityType, object id)
		{
			Entity entity;
			GetEntities(entityType).TryGetValue(id, out entity);
			return entity;
		}

		public void AddCollection(Type parentType, ChildCollectionDefn defn, object parentId, Dictionary<object, Type> childIdsAndTypes)
		{
			GetCollections(parentType, defn)[parentId] = childIdsAndTypes;
		}

		public bool ContainsCollectionKey(Type parentType, ChildCollectionDefn defn, object parentId)
		{
			return GetCollections(parentType, defn).ContainsKey(parentId);
		}

		public Dictionary<object, Type> GetCollection(Type parentType, ChildCollectionDefn defn, object parentId)
		{
			Dictionary<object, Type> childIdsAndTypes;
			GetCollections(parentType, defn).TryGetValue(parentId, out childIdsAndTypes);
			return childIdsAndTypes;
		}

		/// <summary>
		/// A hash of an id that is equal for equal ids: an int stays itself, a one-element array hashes as its
		/// element, and an array combines the hashes of its elements.
		/// </summary>
		public static int NormalizeId(object id)
		{
			object[] parts = id as object[];
			if (parts == null)
			{
				return id == null ? 0 : id.GetHashCode();
			}
			if (parts.Length == 1)
			{
				return NormalizeId(parts[0]);
			}
			int hash = 17;
			foreach (object part in parts)
			{
				hash = hash * 31 + NormalizeId(part);
			}
			return hash;
		}

		private Dictionary<object, Entity> GetEntities(Type entityType)
		{
			Dictionary<object, Entity> entities;
			if (!_entities.TryGetValue(entityType, out entities))
			{
				entities = new Dictionary<object, Entity>(IdComparer.Instance);
				_entities.Add(entityType, entities);
			}
			return entities;
		}

		private Dictionary<object, Dictionary<object, Type>> GetCollections(Type parentType, ChildCollectionDefn defn)
		{
			string key = parentType.FullName + "." + defn.ParentMember.Name;
			Dictionary<object, Dictionary<object, Type>> collections;
			if (!_collections.TryGetValue(key, out collections))
			{
				collections = new Dictionary<object, Dictionary<object, Type>>(IdComparer.Instance);
				_collections.Add(key, collections);
			}
			return collections;
		}

		/// <summary>
		/// Compares ids the way NormalizeId hashes them.
		/// </summary>
		private sealed class IdComparer : IEqualityComparer<object>
		{
			internal static readonly IdComparer Instance = new IdComparer();

			public new bool Equals(object x, object y)
			{
				object[] xs = Unwrap(x) as object[];
				object[] ys = Unwrap(y) as object[];
				if (xs == null || ys == null)
				{
					return xs == null && ys == null && object.Equals(Unwrap(x), Unwrap(y));
				}
				if (xs.Length != ys.Length)
				{
					return false;
				}
				for (int i = 0; i < xs.Length; i++)
				{
					if (!Equals(xs[i], ys[i]))
					{
						return false;
					}
				}
				return true;
			}

			public int GetHashCode(object id)
			{
				return NormalizeId(id);
			}

			private static object Unwrap(object id)
			{
				object[] parts = id as object[];
				return parts != null && parts.Length == 1 ? parts[0] : id;
			}
		}
	}
}
