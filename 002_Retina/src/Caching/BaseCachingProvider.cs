/*
 * Turns a caching provider's configuration parameters into absolute and sliding expiration spans
 * for subclasses, and leaves every cache operation abstract.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Retina.Caching
{
	/// <summary>
	/// Base caching provider that reads expiration settings from its configuration parameters.
	/// </summary>
	public abstract class BaseCachingProvider : ICachingProvider
	{
		/// <summary>
		/// A zero span stands for no expiration, so a configured value of 0 means the same as
		/// leaving the parameter out.
		/// </summary>
		public static readonly TimeSpan NoAbsoluteExpiration;
		public static readonly TimeSpan NoSlidingExpiration;

		protected const string AbsoluteExpirationParamName = "AbsoluteExpirationSeconds";
		protected const string SlidingExpirationParamName = "SlidingExpirationSeconds";

		protected TimeSpan AbsoluteExpiration;
		protected TimeSpan SlidingExpiration;

		static BaseCachingProvider()
		{
			NoAbsoluteExpiration = TimeSpan.Zero;
			NoSlidingExpiration = TimeSpan.Zero;
		}
		
		protected BaseCachingProvider(NameValueCollection args)
		{
			AbsoluteExpiration = NoAbsoluteExpiration;
			SlidingExpiration = NoSlidingExpiration;

			// Values are seconds parsed as double with the current culture, e.g. "90" gives a
			// minute and a half and "0.5" gives 500 ms; text that does not parse makes the
			// constructor throw FormatException.
			if (args[AbsoluteExpirationParamName] != null)
				AbsoluteExpiration = TimeSpan.FromSeconds(Double.Parse(args[AbsoluteExpirationParamName].ToString()));
			if (args[SlidingExpirationParamName] != null)
				SlidingExpiration = TimeSpan.FromSeconds(Double.Parse(args[SlidingExpirationParamName].ToString()));
		}		
		#region ICachingProvider Members

		/// <summary>
		/// Derived classes supply the storage and apply the expiration fields above.
		/// </summary>
		public abstract Dictionary<string, object> Get(Type entityType, object id);
		public abstract Dictionary<object, Type> GetCollection(ChildCollectionDefn defn, object id);
		public abstract void Set(Type entityType, object id, Dictionary<string, object> value);
		public abstract void SetCollection(ChildCollectionDefn defn, object id, Dictionary<object, Type> value);
		public abstract void Remove(Type entityType, object id);
		public abstract void RemoveCollection(ChildCollectionDefn defn, object id);
		public abstract void ClearCache();
		#endregion
	}
}
