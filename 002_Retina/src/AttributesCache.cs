/*
 * Memoizes custom attribute lookups in four static dictionaries, split by single versus array
 * results and by member versus type targets. Each key joins the declaring type's full name, the
 * member name for member lookups, and the attribute type's full name, so only the first call per
 * key runs reflection. Only the two member array lookups take a lock.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Retina
{
	/// <summary>
	/// Caches custom attributes looked up on members and types.
	/// </summary>
	internal class AttributesCache
	{
		/// <summary>
		/// Both member array overloads use this dictionary and build the same key, so an entry
		/// added by either one is returned by the other.
		/// </summary>
		private static Dictionary<string, Attribute[]> MemberTypeAttributesCache = new Dictionary<string, Attribute[]>();
		private static Dictionary<string, Attribute> MemberTypeAttributeCache = new Dictionary<string, Attribute>();
		private static Dictionary<string, Attribute[]> TypeAttributesCache = new Dictionary<string, Attribute[]>();
		private static Dictionary<string, Attribute> TypeAttributeCache = new Dictionary<string, Attribute>();

		public static Attribute[] GetAttributes(Type attributeType, MemberInfo member)
		{
			// Example: member Total declared on Shop.Order, looked up for FieldStorageAttribute,
			// gives "Shop.Order.Total.Retina.FieldStorageAttribute"; a member reached through a
			// subclass maps to its declaring base type's entry.
			string cacheKey = String.Format("{0}.{1}.{2}", member.DeclaringType.FullName, member.Name, attributeType.FullName);

			lock (AttributesCache.MemberTypeAttributesCache)
			{
				if (!AttributesCache.MemberTypeAttributesCache.ContainsKey(cacheKey))
					AttributesCache.MemberTypeAttributesCache.Add(cacheKey, Attribute.GetCustomAttributes(member, attributeType));
				return AttributesCache.MemberTypeAttributesCache[cacheKey];
			}
		}
		public static T[] GetAttributes<T>(MemberInfo member) where T : Attribute
		{
			string cacheKey = String.Format("{0}.{1}.{2}", member.DeclaringType.FullName, member.Name, typeof(T).FullName);

			lock (AttributesCache.MemberTypeAttributesCache)
			{
				if (!AttributesCache.MemberTypeAttributesCache.ContainsKey(cacheKey))
					AttributesCache.MemberTypeAttributesCache.Add(cacheKey, Attribute.GetCustomAttributes(member, typeof(T)));
				return (T[])AttributesCache.MemberTypeAttributesCache[cacheKey];
			}
		}
		public static T GetAttribute<T>(MemberInfo member) where T :Attribute
		{
			string cacheKey = String.Format("{0}.{1}.{2}", member.DeclaringType.FullName, member.Name, typeof(T).FullName);
			// When the member lacks the attribute, null is stored, so ContainsKey still succeeds
			// next time and null is returned without a new lookup.
			if (!AttributesCache.MemberTypeAttributeCache.ContainsKey(cacheKey))
				AttributesCache.MemberTypeAttributeCache.Add(cacheKey, Attribute.GetCustomAttribute(member, typeof(T)));
			return (T)AttributesCache.MemberTypeAttributeCache[cacheKey];
		}
		public static T[] GetAttributes<T>(Type type) where T : Attribute
		{
			string cacheKey = String.Format("{0}.{1}", type.FullName, typeof(T).FullName);
			
			if (!AttributesCache.TypeAttributesCache.ContainsKey(cacheKey))
				AttributesCache.TypeAttributesCache.Add(cacheKey, Attribute.GetCustomAttributes(type, typeof(T)));
			return (T[])AttributesCache.TypeAttributesCache[cacheKey];
		}
		public static T GetAttribute<T>(Type type) where T :Attribute
		{
			string cacheKey = String.Format("{0}.{1}", type.FullName, typeof(T).FullName);
			if (!AttributesCache.TypeAttributeCache.ContainsKey(cacheKey))
				AttributesCache.TypeAttributeCache.Add(cacheKey, Attribute.GetCustomAttribute(type, typeof(T)));
			return (T)AttributesCache.TypeAttributeCache[cacheKey];
		}
	}
}
