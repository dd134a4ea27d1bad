using System;

namespace Retina
{
	/// <summary>
	/// Specifies storage information for fields of Entity subclasses.
	/// Can be used only at runtime.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class FieldStorageAttribute : Attribute
	{
		/// <summary>
		/// Name of column in data store for this field.
		/// </summary>
		public string ColumnName;
		/// <summary>
		/// Caption for UI purposes.
		/// </summary>
		public string Caption = string.Empty;
		/// <summary>
		/// Description for UI purposes.
		/// </summary>
		public string Description = string.Empty;
		/// <summary>
		/// Denotes if field is not to be persisted to data store.
		/// NonPersistent field will lose value on save.
		/// </summary>
		bool _nonpersist;
		/// <summary>
		/// Denotes if field is not to be persisted to data store.
		/// NonPersistent field will lose value on save.
		/// Setting this field to true will reset IsLoaded and IsSaved to false.
		/// </summary>
		public bool NonPersistent
		{
			get{ return _nonpersist;}
			set
			{
				// Turning NonPersistent on clears both load and save flags; turning it off
				// restores neither, so they stay false until set again.
				_nonpersist = value;
				if(_nonpersist)
				{
					_loaded = false;
					_saved = false;
				}
			}
		}
		bool _loaded = true;
		/// <summary>
		/// Indicates wether to load field from data store.
		/// If IsLoaded and IsSaved are both set to false field will be treated as NonPersistent.
		/// </summary>
		public bool IsLoaded
		{
			get{return _loaded;}
			set
			{
				_loaded = value;
				// This keeps the rule that a field neither loaded nor saved is NonPersistent.
				// Setting the backing field directly skips the NonPersistent setter, so the other
				// flag is left as it is.
				if(!_loaded && !_saved)
				{
					this._nonpersist = true;
				}
			}
		}
		bool _saved = true;
		/// <summary>
		/// Indicates wether to update field in data store.
		/// If IsLoaded and IsSaved are both set to false field will be treated as NonPersistent.
		/// </summary>
		public bool IsSaved
		{
			get{return _saved;}
			set
			{
				_saved = value;
				// Setting IsSaved back to true does not clear NonPersistent once it has been
				// turned on.
				if(!_loaded && !_saved)
				{
					this._nonpersist = true;
				}
			}
		}
		/// <summary>
		/// Denotes if field is to be used as a primary key for a record.
		/// Can apply to multiple fields as a composite key.
		/// </summary>
		public bool IsKey;
		/// <summary>
		/// Denotes if field is an identity key for data store.
		/// </summary>
		public bool IsIdentity;
		private bool _ignore = false;
        /// <summary>
        /// This field will be ignored against the object model, its relationship model, and persistence model.
        /// Setting this to true also marks the field as NonPersistent.
        /// </summary>
        public bool IgnoreMember
        {
            get { return _ignore; }
            set
            {
                _ignore = value;
                // Clearing IgnoreMember later leaves NonPersistent, IsLoaded and IsSaved as they
                // were; they have to be reset one by one.
                if (this._ignore)
                    this.NonPersistent = true;
            }
        }
		/// <summary>
		/// Type of identity value generator for this field's value.
		/// </summary>
		public System.Type IdGeneratorType = typeof(IdGeneratorNull);
		/// <summary>
		/// Where to generate identity using generator traget.
		/// </summary>
		public IdentityGenerationLocation IdGeneratorLocation;

        /// <summary>
        /// This dictates how deserialization is handled for this field/property.  If true, the field/property will be treated 
        /// as optional.
        /// </summary>
		public bool DeserializationOptional = false;

		/// <summary>
		/// Creates FieldStorageAttribute.
		/// </summary>
		public FieldStorageAttribute(){}
		/// <summary>
		/// Creates FieldStorageAttribute.
		/// </summary>
		/// <param name="columnName">Sets the name of column in data store.</param>
		public FieldStorageAttribute(string columnName)
		{
			ColumnName = columnName;
		}
	}
}
