using System;
using System.Collections.Generic;

namespace Retina.Caching
{
	/// <summary>
	/// Defines EntityCache behavior.
	/// </summary>
	public interface ICachingProvider
	{
		/// <summary>
		/// Retrieves cached state of an object identified by type and id.
		/// </summary>
		/// <param name="entityType">Entity type.</param>
		/// <param name="id">Id of an object to retrieve.</param>
		/// <returns>Dictionary containing state of an object if object was found in cache, null otherwise.</returns>
		Dictionary<string, object> Get(Type entityType, object id);

        /// <summary>
        /// Retrieves cached collection of an object identified by type and id.
        /// </summary>
        /// <param name="defn"></param>
        /// <param name="id">Id of an object to retrieve.</param>
        /// <returns>Dictionary containing the collection if it was found in cache, null otherwise.</returns>
        Dictionary<object, Type> GetCollection(ChildCollectionDefn defn, object id);

		/// <summary>
		/// Caches state of an entity represented by id.
		/// </summary>
		/// <param name="entityType">Entity type.</param>
		/// <param name="id">Id of an entity.</param>
		/// <param name="value">Entity state.</param>
		void Set(Type entityType, object id, Dictionary<string, object> value);

		/// <summary>
		/// Caches state of an entity collection represented by id.
		/// </summary>
		/// <param name="defn"></param>
		/// <param name="id">Id of an entity.</param>
		/// <param name="value">Entity child collection.</param>
		void SetCollection(ChildCollectionDefn defn, object id, Dictionary<object, Type> value);

        /// <summary>
		/// Removes an individual entity from cache.
		/// </summary>
		/// <param name="entityType">Entity type.</param>
		/// <param name="id">Id of an entity to remove.</param>
		void Remove(Type entityType, object id);

		/// <summary>
		/// Removes an individual entity collection from cache.
		/// </summary>
		/// <param name="defn"></param>
		/// <param name="id">Id of an entity to remove.</param>
		void RemoveCollection(ChildCollectionDefn defn, object id);


		/// <summary>
		/// Removes all cached object.
		/// </summary>
		void ClearCache();
	}
}
