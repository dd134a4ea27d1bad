/*
 * Stores entity state dictionaries and child collection maps in the ASP.NET HttpRuntime cache,
 * under string keys that EntityKey builds from the normalized id. Entity entries use the entity
 * type and its short name. Collection entries use the parent member's declaring type and member
 * name. Every read, write and removal runs under one static lock shared by all instances, and each
 * removal is logged through a callback.
 */
using System;
using System.Web;
using System.Web.Caching;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;

using Retina.Utility;

namespace Retina.Caching
{
	/// <summary>
	/// EntityCache that stores entity state in a web cache.
	/// </summary>
	public class StandardCache : BaseCachingProvider
	{
		private Cache entityStorage;
		private static object SyncLock = new object();

		public StandardCache(NameValueCollection args) : base(args)
		{
			entityStorage = HttpRuntime.Cache;
		}

		#region Download members
		public override Dictionary<string, object> Get(Type entityType, object id)
		{
			Dictionary<string, object> val;
			lock (SyncLock)
			{
				// Cache.Get returns null for a missing or expired key, and the cast passes that
				// null through as the result.
				val = (Dictionary<string, object>)entityStorage.Get(new EntityKey(entityType, IdentityMap.NormalizeId(id)).ToString());
			}
            return val;
		}
        public override Dictionary<object, Type> GetCollection(ChildCollectionDefn defn, object id)
        {
            Dictionary<object, Type> val;
            lock (SyncLock)
            {
                // Example: member Lines declared on Shop.Order gives "Shop.Order#Lines#" followed
                // by the normalized id.
                val = (Dictionary<object, Type>)entityStorage.Get(new EntityKey(defn.ParentMember.DeclaringType, IdentityMap.NormalizeId(id), defn.ParentMember.Name).ToString());
            }
            return val;
        }
		#endregion Download members

		#region Upload members
		public override void Set(Type entityType, object id, Dictionary<string, object> value)
		{
			DateTime absoluteExpiration = Cache.NoAbsoluteExpiration;
			TimeSpan slidingExpiration = Cache.NoSlidingExpiration;
			String key;

			if (this.AbsoluteExpiration != NoAbsoluteExpiration)
			{
				// Absolute expiry is fixed from the local clock at insert time, e.g. 300 seconds
				// means the entry leaves five minutes after this Set.
				absoluteExpiration = System.DateTime.Now.Add(this.AbsoluteExpiration);
			}
			// Sliding expiration wins when both are configured, because Cache.Insert refuses an
			// item with both kinds; with sliding 60, the item stays while it is read at least once
			// a minute.
			if (this.SlidingExpiration != NoSlidingExpiration)
			{
				slidingExpiration = this.SlidingExpiration;
				absoluteExpiration = Cache.NoAbsoluteExpiration;
			}

			lock (SyncLock)
			{
				key = new EntityKey(entityType, IdentityMap.NormalizeId(id)).ToString();
				// Normal priority lets items be dropped under memory pressure; they also
				// leave on expiry or an explicit remove.
				entityStorage.Insert(key, value, null, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, CacheItemRemoved);
			}
		}
        public override void SetCollection(ChildCollectionDefn defn, object id, Dictionary<object, Type> value)
        {
            DateTime absoluteExpiration = Cache.NoAbsoluteExpiration;
            TimeSpan slidingExpiration = Cache.NoSlidingExpiration;
            String key;

            if (this.AbsoluteExpiration != NoAbsoluteExpiration)
                absoluteExpiration = System.DateTime.Now.Add(this.AbsoluteExpiration);

            if (this.SlidingExpiration != NoSlidingExpiration)
            {
                slidingExpiration = this.SlidingExpiration;
                absoluteExpiration = Cache.NoAbsoluteExpiration;
            }

            lock (SyncLock)
            {
                key = new EntityKey(defn.ParentMember.DeclaringType, IdentityMap.NormalizeId(id), defn.ParentMember.Name).ToString();
                entityStorage.Insert(key, value, null, absoluteExpiration, slidingExpiration, CacheItemPriority.Normal, CacheItemRemoved);
            }
        }
		#endregion

		#region Evict members
		public override void Remove(Type entityType, object id)
		{
			lock (SyncLock)
			{
				entityStorage.Remove(new EntityKey(entityType, IdentityMap.NormalizeId(id)).ToString());
			}
		}
        public override void RemoveCollection(ChildCollectionDefn defn, object id)
        {
            lock (SyncLock)
            {
                entityStorage.Remove(new EntityKey(defn.ParentMember.DeclaringType, IdentityMap.NormalizeId(id), defn.ParentMember.Name).ToString());
            }
        }
		public override void ClearCache()
		{
			lock(SyncLock)
			{
                // Keys are copied first so that Remove runs after the enumeration rather than
                // during it; this empties the whole shared HttpRuntime cache, not only the entries
                // added here.
                StringCollection tempCache = new StringCollection();
				IDictionaryEnumerator myEnumerator = entityStorage.GetEnumerator();
				while(myEnumerator.MoveNext())
					tempCache.Add(myEnumerator.Key.ToString());

                foreach(string key in tempCache)
                    entityStorage.Remove(key);
			}
		}
		#endregion

        /// <summary>
        /// The cache calls this on each removal, whether by expiry, memory pressure, replacement by
        /// Insert or an explicit Remove, and logs each one as a warning.
        /// </summary>
        private void CacheItemRemoved(String key, Object item, CacheItemRemovedReason reason)
        {
            LogHelper.Publish(String.Format("Retina Standard Cache provider: Removed item {0} with key {1} with reason: {2}.", item, key, reason), LogHelper.LogEntryType.Warning);
        }
    }
}
