using System;

namespace Retina.Caching
{
	/// <summary>
	/// Represents a type and id pair to uniquely identify an entity.
	/// </summary>
	public sealed class EntityKey
	{
		string _name;
		Type _type;
		object _id;
		int _hash;

		internal EntityKey(Type entityType, object id) : this(entityType, id, entityType.Name) { }

		internal EntityKey(Type entityType, object id, string name)
		{
			if (entityType == null)
				throw new ArgumentNullException("entityType");
			if (id == null)
				throw new ArgumentNullException("id");
			if (name == null)
				throw new ArgumentNullException("name");

            this._type = entityType;
			this._id = id;
            this._name = name;
			// The hash mixes the type, normalized id and name, so a child collection key (parent
			// type, id, member name) differs in hash from the entity key of the same parent and
			// id.
			this._hash = this._type.GetHashCode() ^ IdentityMap.NormalizeId(id) ^ this._name.GetHashCode();
		}

		/// <summary>
		/// Entity type to which this key pertains.
		/// </summary>
		public Type EntityType
		{
			get{return _type;}
		}
		/// <summary>
		/// Entity id to which this key pertains.
		/// </summary>
		public object Id
		{
			get{return _id;}
		}

		public override int GetHashCode()
		{
			return _hash;
		}

		public override bool Equals(object obj)
		{		
			EntityKey comparand = obj as EntityKey;
			if(comparand == null)
				return false; //Different types!? 
			if(this._type.Equals(comparand._type))
				return IdentityMap.NormalizeId(comparand._id).Equals(IdentityMap.NormalizeId(this._id));
			return false;	//Not of the same type.	
		}

		public override string ToString()
		{
			// Cache keys are built from this string, which uses the type's full name, the key
			// name and the id, so different entities and collections get distinct cache slots.
			return this._type.FullName + "#" + this._name + "#" + this._id.ToString();
		}
	}
}
