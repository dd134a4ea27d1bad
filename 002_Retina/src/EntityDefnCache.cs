namespace Retina
{
	using System;
	using System.Collections;

	/// <summary>
	/// This class is a factory class that looks in a  cache first to locate a <c>EntityStorageDefn</c> object. If one exsits, it returns it. Otherwise, it creates an EntityStorageDefn object for the entity type. It stores the created EntityStorageDefn object back to the cache and returns it.
	/// </summary>
	public sealed class EntityDefnCache
	{
		private static Hashtable s_EntityDefnCacheTable = Hashtable.Synchronized(new Hashtable());
		private static Hashtable s_EntityDefnLoading = Hashtable.Synchronized(new Hashtable());

		// static class
		private EntityDefnCache()
		{

		}

        public static EntityStorageDefn Get(Type entityType)
        {
            return EntityDefnCache.Get(entityType, false);
        }
		
		/// <summary>
		/// Gets the EntityStorageDefn object for an entity type.
		/// </summary>
		/// <param name="entityType">The system Type parameter object of the entity to find.</param>
		/// <param name="baseClass">Passed on to the EntityStorageDefn being built.</param>
		/// <returns>An EntityStorageDefn object.</returns>
		public static EntityStorageDefn Get(Type entityType, bool baseClass)
		{
			// Entries are keyed by the type's full name, so two distinct types with the same full
			// name share one cached definition.
			if(!s_EntityDefnCacheTable.Contains(entityType.FullName))
			{
				lock(s_EntityDefnCacheTable)
				{
					if(!s_EntityDefnCacheTable.Contains(entityType.FullName))
					{
						if(!s_EntityDefnLoading.Contains(entityType.FullName))
						{
							// Marking the type as loading lets a nested request for the same type
							// during construction get an uncached definition instead of recursing
							// forever.
							s_EntityDefnLoading.Add(entityType.FullName, entityType);
							EntityStorageDefn entityDefn = new EntityStorageDefn(entityType, false, baseClass);
							// If the constructor throws, the loading mark stays and later calls
							// for this type take the uncached branch.
							s_EntityDefnLoading.Remove(entityType.FullName);
							s_EntityDefnCacheTable.Add(entityType.FullName, entityDefn);
							return entityDefn; 
						}
						else
						{
							// Reached only by a re-entrant call on the same thread while this type
							// is being built; the result is flagged and is never cached.
							return new EntityStorageDefn(entityType, true, baseClass); 
						}
					}

				}
			}
			return (EntityStorageDefn)s_EntityDefnCacheTable[entityType.FullName];
		}
	}
}
