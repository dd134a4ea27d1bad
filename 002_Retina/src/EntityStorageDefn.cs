/*
 * Builds, by reflection over an entity type and its storage attributes, the mapping of that type
 * onto a table: key columns, loaded and saved columns, version-control columns, single child
 * entities and child collections. The constructor does all of this work. It makes one pass over
 * the type's fields and properties for plain columns, then a second pass for child links unless
 * lazyLoad is set, and it pulls the definitions of base, child and associate types from
 * EntityDefnCache. At read time PopulateEntity fills an entity from a data reader row, first the
 * optional key columns and then the loaded columns, and hands the columns that follow to
 * LoadOuterJoinEntities, which builds the outer-joined children through a shared IdentityMap so
 * each child key yields one instance. GetEntityData and the dictionary overload of PopulateEntity
 * move loaded column values to and from the cache, and Clone copies a definition, optionally
 * dropping its version control.
 */
namespace Retina {
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    
    using Retina.Utility;
    
    /// <summary>
    /// Create a new metadata storage definition
    /// 
    /// </summary>
    public sealed class EntityStorageDefn : ICloneable {
        #region private data
        /// <summary>
        /// Table name from TypeStorageAttribute, or the entity type's short Name when the type
        /// carries no such attribute.
        /// </summary>
        private string _tableName;
        /// <summary>
        /// Member name of the type selector; it stays empty unless Inheritance is TypeBasedMapping,
        /// and that mode requires it to be non-blank.
        /// </summary>
        private string _selectorFieldName = string.Empty;
        /// <summary>
        /// Column mapped to the selector member, filled in only after the field definitions are
        /// built; it stays empty when no selector is set.
        /// </summary>
        private string _selectorColumnName = string.Empty;
        /// <summary>
        /// Selector value from the attribute; it is required to be non-null under TypeBasedMapping
        /// and stays null otherwise.
        /// </summary>
        private object _selectorFieldValue;
        private EntityVersionControl _versionControl;
        private CachingBehavior _cacheable;
        /// <summary>
        /// Version-control field list as written on the attribute. Under SomeFields it is a
        /// semicolon-separated list of member names, and under Timestamp a null or empty value is
        /// replaced by "Timestamp".
        /// </summary>
        private string _versionControlFields;
        /// <summary>
        /// Created once per definition by calling a compiled constructor delegate for the
        /// attribute's factory type; null when the attribute names no factory.
        /// </summary>
        private IEntityFactory _factory;
        /// <summary>
        /// True when at least one direct child entity uses a non-default LoadBehavior;
        /// HasChildJoins can also set it later, once a descendant is found that needs a join.
        /// </summary>
        private bool _hasChildJoins;
        /// <summary>
        /// True when at least one direct child collection uses a non-default LoadBehavior;
        /// HasCollectionJoins can also set it later for a descendant.
        /// </summary>
        private bool _hasCollectionJoins;
        private string _description = string.Empty;
        /// <summary>
        /// _entityType and _type both hold the type passed to the constructor. _entityType feeds
        /// TypeName and the self-reference test for collections, and _type feeds EntityType.
        /// </summary>
        private Type _entityType;
        /// <summary>
        /// Definition of the base type. It is loaded only under OneTablePerType inheritance, and
        /// only when the base type is not Entity itself.
        /// </summary>
        private EntityStorageDefn _parent;
        /// <summary>
        /// Non-key persistent members, plus any synthetic timestamp column and any virtual
        /// foreign-key columns the constructor adds; key members are never placed here.
        /// </summary>
        private FieldDefnCollection _fieldDefns;
        /// <summary>
        /// Key members in declaration order; the constructor refuses a type for which this ends up
        /// empty.
        /// </summary>
        private FieldDefnCollection _keyDefns;
        /// <summary>
        /// Fields compared for version control. Depending on VersionControl this holds one
        /// synthetic timestamp column, every non-key field, or the named fields.
        /// </summary>
        private FieldDefnCollection _versionDefns;
        private ChildsDefnCollection _childCollectionDefns;
        private ChildEntityDefnCollection _childEntityDefns;
        /// <summary>
        /// Non-key columns read from a row. PopulateEntity reads them in this order right after the
        /// optional key columns, and GetEntityData and the cache overload of PopulateEntity use the
        /// same set.
        /// </summary>
        private FieldDefnCollection _loadedColumns;
        /// <summary>
        /// Non-key columns written on save; repository-generated non-key identities are left out of
        /// it.
        /// </summary>
        private FieldDefnCollection _savedColumns;
        private EntityInheritance _inheritance;
        private bool _isAbstract;
        private Type _type;
        /// <summary>
        /// Set when some key member is an identity generated by the repository.
        /// </summary>
        private bool _hasDbGenKeys;
        /// <summary>
        /// Set when some non-key column has a binary, custom or stream data type.
        /// </summary>
        private bool _hasBLOBColumns;
        #endregion
        
        #region Constructors
        /// <summary>
        /// Constructor, marked as nonPublic as only Clone will use this
        /// </summary>
        private EntityStorageDefn() {
        }
        
        /// <summary>
        /// Builds a complete definition, including child links, and refuses abstract types.
        /// </summary>
        internal EntityStorageDefn(Type entityType)
            : this(entityType, false, false) {
        }
        
        /// <summary>
        /// When recursive is false an abstract type is rejected. When lazyLoad is true the second
        /// pass over members is skipped, so ChildEntityDefns and ChildCollectionDefns stay empty
        /// and HasChildren reports false.
        /// </summary>
        internal EntityStorageDefn(Type entityType, bool lazyLoad, bool recursive) {
            _entityType = entityType;
            
            if ((!recursive) && (entityType.IsAbstract)) {
                throw new RetinaPersistenceException("Abstract classes can not be made persistent.");
            }
            
            #region init local storages
            _hasChildJoins = false;
            _hasCollectionJoins = false;
            _hasBLOBColumns = false;
            List<Type> childEntityTypes = new List<Type>();
            List<Type> childCollectionTypes = new List<Type>();
            #endregion
            
            #region get typestorage information from attribute or derive defaults
            _isAbstract = entityType.IsAbstract;
            _type = entityType;
            // A type without TypeStorageAttribute gets a default attribute whose table name is the
            // class name, so a class named Customer maps to table Customer; every other setting
            // comes from the attribute's defaults.
            TypeStorageAttribute typeAttr = AttributesCache.GetAttribute<TypeStorageAttribute>(entityType);
            if (typeAttr == null) {
                typeAttr = new TypeStorageAttribute();
                typeAttr.TableName = entityType.Name;
            }
            _tableName = typeAttr.TableName;
            _versionControl = typeAttr.VersionControl;
            _versionControlFields = typeAttr.VersionControlFields;
            // TypeBasedMapping requires both a non-blank selector member name and a non-null
            // selector value; whether that name refers to a real read-only field is checked later,
            // after the fields are collected.
            if (typeAttr.Inheritance == EntityInheritance.TypeBasedMapping) {
                if (typeAttr.SelectorFieldName == null || typeAttr.SelectorFieldName.Trim().Length == 0) {
                    throw new RetinaPersistenceException("Cannot have a null or empty selector field name when using TypeBasedMapping inheritance.");
                }
                else {
                    _selectorFieldName = typeAttr.SelectorFieldName;
                }
                
                if (typeAttr.SelectorFieldValue == null) {
                    throw new RetinaPersistenceException("Cannot have a selector field value using a null value when using TypeBasedMapping inheritance.");
                }
                else {
                    _selectorFieldValue = typeAttr.SelectorFieldValue;
                }
            }
            // A null description leaves the empty-string default in place, so Description never
            // returns null.
            if (typeAttr.Description != null) {
                _description = typeAttr.Description;
            }
            _inheritance = typeAttr.Inheritance;
            if (typeAttr.EntityFactory != null) {
                // The factory type is instantiated here, once, when the definition is built, and
                // not on each entity creation.
                _factory = (IEntityFactory) DynamicMethodCompiler.CreateInstantiateObjectHandler(typeAttr.EntityFactory)();
            }
            
            // Under OneTablePerType the base type's definition is fetched, with the second
            // argument set to true, so the chain of definitions follows the class hierarchy up to,
            // but not including, Entity.
            if (_inheritance == EntityInheritance.OneTablePerType) {
                Type parent = entityType.BaseType;
                if (parent != typeof(Entity)) {
                    _parent = EntityDefnCache.Get(parent, true);
                }
            }
            
            _cacheable = typeAttr.Cacheable;
            #endregion
            
            #region iterate over members (fields and properties)
            FieldDefnCollection fieldDefns = new FieldDefnCollection();
            FieldDefnCollection keyDefns = new FieldDefnCollection();
            FieldDefnCollection loadedColumns = new FieldDefnCollection(); 
            FieldDefnCollection savedColumns = new FieldDefnCollection();
            FieldDefnCollection versionDefns = new FieldDefnCollection();
            ChildsDefnCollection childCollectionDefns = new ChildsDefnCollection();
            ChildEntityDefnCollection childEntityDefns = new ChildEntityDefnCollection();
            
            // Get all members
            BindingFlags bfAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Instance fields and properties of any visibility are gathered into one list, so both
            // go through the same column rules and, later, the same child-link rules.
            ArrayList allMembers = new ArrayList();
            allMembers.AddRange(entityType.GetFields(bfAll));
            allMembers.AddRange(entityType.GetProperties(bfAll));
            foreach (MemberInfo mi in allMembers) {
                #region process each field/property
                // Only plain value members are mapped as columns in this pass. A byte[] is an
                // array and therefore an IList, so it is let through explicitly to become a
                // column, while Entity subclasses and list-typed members are left for the child
                // pass below.
                EntityMember member = new EntityMember(mi);
                // skip over persistent child collections, and entities handled below
                if (member.MemberType == typeof(byte[]) || (!member.MemberType.IsSubclassOf(typeof(Entity)) && !typeof(IList).IsAssignableFrom(member.MemberType) && !(member.MemberType.IsGenericType && typeof(IList<>).IsAssignableFrom(member.MemberType.GetGenericTypeDefinition())))) {
                    #region skip over persistent child collections, and entities handled below
                    // A member whose ChildStorageAttribute names a ChildType is a child link even
                    // when its type is not an Entity, so it is not turned into a column here.
                    ChildStorageAttribute csa = AttributesCache.GetAttribute<ChildStorageAttribute>(mi);
                    if (csa == null || csa.ChildType == null) {
                        #region check for fieldstorage attributes and use defaults if missing
                        FieldStorageAttribute fsAttr = AttributesCache.GetAttribute<FieldStorageAttribute>(mi);
                        // A member without FieldStorageAttribute is mapped only if the type's
                        // DefaultPersistencePolicy admits it; each continue below drops the member
                        // entirely.
                        if (fsAttr == null) {
                            // use entity defaults
                            FieldInfo fi = mi as FieldInfo;
                            if (fi != null) {
                                // For fields, None and PublicProperties map no field at all.
                                PersistencePolicy pp = typeAttr.DefaultPersistencePolicy;
                                switch (pp) {
                                    case PersistencePolicy.None:
                                        continue;
                                    case PersistencePolicy.PublicProperties:
                                        continue;
                                    case PersistencePolicy.PrivateFields:
                                        // PrivateFields keeps only private fields.
                                        if (!fi.IsPrivate || fi.IsFamily) {
                                            continue;
                                        }
                                        break;
                                    case PersistencePolicy.PrivateProtectedFields:
                                        // PrivateProtectedFields takes fields that are private or
                                        // protected, so fields that are neither are skipped.
                                        if (!fi.IsPrivate && !fi.IsFamily) {
                                            continue;
                                        }
                                        break;
                                    case PersistencePolicy.Public:
                                    // Public and PublicFields keep every non-private field. A
                                    // policy that has no case in this switch, such as Fields,
                                    // falls through and keeps the field.
                                    case PersistencePolicy.PublicFields:
                                        if (fi.IsPrivate) {
                                            continue;
                                        }
                                        break;
                                }
                            }
                            
                            // or if there is a property
                            PropertyInfo pi = mi as PropertyInfo;
                            if (pi != null) {
                                // For properties, None maps nothing, and the field-oriented
                                // policies drop every property.
                                switch (typeAttr.DefaultPersistencePolicy) {
                                    case PersistencePolicy.None:
                                        continue;
                                    case PersistencePolicy.Public:
                                    case PersistencePolicy.PublicProperties:
                                        // Under Public or PublicProperties a property is kept only
                                        // if neither its getter nor its setter is private; a
                                        // public property with a private setter, for example, is
                                        // skipped.
                                        if ((pi.CanRead && (pi.GetGetMethod(true).IsPrivate)) || (pi.CanWrite && (pi.GetSetMethod(true).IsPrivate))) {
                                            continue;
                                        }
                                        break;
                                    case PersistencePolicy.Fields:
                                    case PersistencePolicy.PublicFields:
                                    case PersistencePolicy.PrivateFields:
                                    case PersistencePolicy.PrivateProtectedFields:
                                        continue;
                                }
                            }
                            // ok use defaults!
                            fsAttr = new FieldStorageAttribute(member.Name);
                        }
                        
                        // IgnoreMember on an explicit attribute drops the member from every
                        // collection.
                        if (! fsAttr.IgnoreMember) {
                            #region get read/write flags
                            // use default column name if missing
                            if (fsAttr.ColumnName == null) {
                                fsAttr.ColumnName = member.Name;
                            }
                            
                            // flag repository generated keys
                            if (fsAttr.IsKey && fsAttr.IsIdentity && fsAttr.IdGeneratorLocation == IdentityGenerationLocation.Repository) {
                                // Recorded so that HasRepositoryGeneratedKeys reports true when
                                // any key value is produced by the repository.
                                _hasDbGenKeys = true;
                            }
                            
                            // prevent save for repository generated identities
                            if (!fsAttr.IsKey && fsAttr.IsIdentity && fsAttr.IdGeneratorLocation == IdentityGenerationLocation.Repository) {
                                // A non-key identity generated by the repository is still loaded
                                // but is left out of SavedColumns, because the attribute's IsSaved
                                // is cleared before the definition is built.
                                fsAttr.IsSaved = false;
                            }
                            #endregion
                            
                            if (fsAttr.IsKey) {
                                // Key members go only into KeyDefns; they never appear in
                                // FieldDefns, LoadedColumns or SavedColumns.
                                keyDefns.Add(GetFieldDefn(entityType, mi, fsAttr));
                            }
                            else {
                                FieldDefn fd = GetFieldDefn(entityType, mi, fsAttr);
                                // A single binary, custom or stream column sets HasBLOBColumns for
                                // the whole entity.
                                if ((fd.DataType is BinaryDataType) || (fd.DataType is CustomDataType) || (fd.DataType is StreamDataType)) {
                                    _hasBLOBColumns = true;
                                }
                                // Loaded and saved membership are independent, so a field can be
                                // read-only or write-only while still being listed in FieldDefns.
                                if (fsAttr.IsLoaded) {
                                    loadedColumns.Add(fd);
                                }
                                if (fsAttr.IsSaved) {
                                    savedColumns.Add(fd);
                                }
                                fieldDefns.Add(fd);
                            }
                        }
                    }
                    #endregion
                }
                #endregion
            }
            if (keyDefns.Count == 0) {
                // Every persistent type needs at least one key member, whether it is declared by
                // attribute or admitted by default policy.
                throw new MissingPrimaryKeyException(entityType.Name);
            }
            #endregion
            
            // The selector is looked up among the non-key field definitions by member name, so a
            // selector that is a key member, or one dropped by IgnoreMember, is reported as not
            // found.
            if (SelectorFieldName != null && SelectorFieldName.Trim().Length > 0) {
                FieldDefn selectorField = fieldDefns[SelectorFieldName];
                
                if (selectorField == null) {
                    throw new Retina.RetinaPersistenceException(string.Format("The selector field name {0} is not found in the Entity {1}.", SelectorFieldName, entityType.Name));
                }
                
                // The selector must be a readonly field; a property, or a field that can be
                // written, is rejected.
                if (!(selectorField.Member.ReflectionType == EntityMember.MemberTypeEnum.Field && selectorField.Member.IsReadOnly)) {
                    throw new RetinaPersistenceException("The SelectorField must be read only field.");
                }
                
                _selectorColumnName = selectorField.ColumnName;
            }
            
            #region Version control
            // Timestamp control adds a synthetic column named by VersionControlFields, for example
            // "Timestamp" when none was given.
            if (VersionControl == EntityVersionControl.Timestamp) {
                BaseDataType dataType = new TimestampDataType();
                if (VersionControlFields == null || VersionControlFields.Length == 0) {
                    _versionControlFields = "Timestamp";
                }
                // The synthetic column has no member behind it. The flags passed here make it
                // loaded but not saved, not a key and not an identity, with the entity as
                // generator location.
                FieldDefn fieldDefn = new FieldDefn(null, VersionControlFields, dataType, true, false, false, false, null, IdentityGenerationLocation.Entity, VersionControlFields, VersionControlFields, entityType, entityType, false);
                loadedColumns.Add(fieldDefn);
                versionDefns.Add(fieldDefn);
                fieldDefns.Add(fieldDefn);	// duplicated as Insert is using FieldDefns
            }
            // All field version control
            if (VersionControl == EntityVersionControl.AllFields) {
                // Every non-key field collected so far becomes a version field; key members are
                // not in fieldDefns and are therefore never version fields.
                foreach (FieldDefn fieldDefn in fieldDefns) {
                    versionDefns.Add(fieldDefn);	// already referenced from fieldDefns
                }
            }
            // specific fields version control
            if (VersionControl == EntityVersionControl.SomeFields) {
                // SomeFields needs an explicit list of member names.
                if (VersionControlFields == null || VersionControlFields.Length == 0) {
                    throw new InvalidVersionFieldException(entityType);
                }
                // For example "Name;Price" yields the names Name and Price, and each must name a
                // non-key field definition or a VersionFieldNotFoundException is thrown.
                string[] fieldNames = VersionControlFields.Split(';');
                foreach (string fieldName in fieldNames) {
                    FieldDefn fd = fieldDefns[fieldName];
                    if (fd == null) {
                        throw new VersionFieldNotFoundException(entityType, fieldName);
                    }
                    versionDefns.Add(fd);	// already referenced from fieldDefns
                }
            }
            #endregion
            // The fields now refer to the local collections, so the virtual foreign-key columns
            // added to them in the pass below are also seen through these fields.
            _fieldDefns = fieldDefns;
            _keyDefns = keyDefns;
            _loadedColumns = loadedColumns;
            _savedColumns = savedColumns;
            _versionDefns = versionDefns;
            
            // The second pass builds child links. It looks at every member again, including the
            // list and Entity-typed members that the first pass set aside.
            if (! lazyLoad) {
                foreach (MemberInfo mi in allMembers) {
                    EntityMember member = new EntityMember(mi);
                    FieldStorageAttribute fsAttr = AttributesCache.GetAttribute<FieldStorageAttribute>(mi);
                    // A member takes part in this pass if it has no FieldStorageAttribute, or if
                    // its attribute is not NonPersistent and it is loaded or saved.
                    if ((fsAttr == null) || (! fsAttr.NonPersistent && (fsAttr.IsLoaded || fsAttr.IsSaved))) {
                        // Lists, other than byte[], become child collections;
                        // GetChildCollectionDefn returns null for an unattributed private field,
                        // and such a field is simply left out.
                        if (member.MemberType != typeof(byte[]) && (typeof(IList).IsAssignableFrom(member.MemberType) || (member.MemberType.IsGenericType && typeof(IList<>).IsAssignableFrom(member.MemberType.GetGenericTypeDefinition())))) {
                            ChildCollectionDefn childCollDefn = GetChildCollectionDefn(entityType, mi);
                            if (childCollDefn != null) {
                                childCollectionDefns.Add(childCollDefn);
                                // A non-default LoadBehavior means the collection is read through
                                // an outer join, which sets the collection-join flag that
                                // PopulateEntity tests.
                                if (childCollDefn.LoadBehavior != LoadBehavior.Default) {
                                    childCollectionTypes.Add(childCollDefn.ChildType);
                                    _hasCollectionJoins = true;
                                }
                            }
                        }
                        else {
                            ChildStorageAttribute csAttr = AttributesCache.GetAttribute<ChildStorageAttribute>(mi);
                            // Entity-typed members, and members whose ChildStorageAttribute names
                            // a ChildType, become single child entities.
                            if (member.MemberType.IsSubclassOf(typeof(Entity)) || ((csAttr != null) && (csAttr.ChildType != null))) {
                                ChildEntityDefn childEntityDefn = GetChildEntityDefn(entityType, mi);
                                if (childEntityDefn != null) {
                                    childEntityDefns.Add(childEntityDefn);
                                    if (childEntityDefn.LoadBehavior != LoadBehavior.Default) {
                                        childEntityTypes.Add(childEntityDefn.ChildType);
                                        _hasChildJoins = true;
                                    }
                                    // A foreign-key parent field that has no member on this type
                                    // is virtual, so it is added as an extra loaded, saved and
                                    // general column; this lets the parent row carry the child's
                                    // key value.
                                    foreach (FieldDefn fieldDefn in childEntityDefn.ForeignKeyParentFieldDefns) {
                                        if (fieldDefn.IsVirtual) {
                                            loadedColumns.Add(fieldDefn);
                                            savedColumns.Add(fieldDefn);
                                            fieldDefns.Add(fieldDefn);		// reverse referenced from child
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Both child collections stay empty when lazyLoad is set.
            _childCollectionDefns = childCollectionDefns;
            _childEntityDefns = childEntityDefns;
            #endregion
        }
        #endregion
        
        #region public properties
        /// <summary>
        /// Name of table the Entity is stored in
        /// </summary>
        public string TableName {
            get {
                return _tableName;
            }
        }
        
        /// <summary>
        /// The field name that should be used (by Repository.Create) 
        /// to instantiate the right type of child Entity class (which 
        /// must be the child of the type specified to Repository.Create action).
        /// This field's value can be obtained from SelectorColumnValue property 
        /// as well.
        /// </summary>
        public string SelectorFieldName {
            get {
                return _selectorFieldName;
            }
        }
        
        /// <summary>
        /// The column name of the field that is used as a selector to obtain 
        /// the correct child Entity type instantiated by Repository.Create 
        /// (which can be obtained from SelectorFieldValue property as well). 
        /// This property is used (internally) by Evaluation classes to generate criteria like 
        /// column-name=column-value (ex: Animal__type='Dog' to instantiate 
        /// Animal child of Dog type).
        /// </summary>
        public string SelectorColumnName{
            // Set in the constructor from the selector member's column; empty when no selector is
            // configured.
            get{return _selectorColumnName;}
        }
        
        /// <summary>
        /// The selector field's value. This property is used by 
        /// Repository.Create to determine and instantiate the correct
        /// child Entity type and return criteria with type=... added. 
        /// Refer Repository.Create documentation for more information.
        /// </summary>
        public object SelectorFieldValue {
            get {
                return _selectorFieldValue;
            }
        }
        
        /// <summary>
        /// Type of Version control used
        /// </summary>
        public EntityVersionControl VersionControl {
            get {
                return _versionControl;
            }
        }
        
        /// <summary>
        /// Caching setting from the type attribute; when it is None, LoadOuterJoinEntities does not
        /// put children of this type into the cache.
        /// </summary>
        public CachingBehavior Cacheable {
            get {
                return _cacheable;
            }
        }
        
        /// <summary>
        /// Version control input fields
        /// </summary>
        public string VersionControlFields {
            get {
                return _versionControlFields;
            }
        }
        
        /// <summary>
        /// IEntityFactory attached to this entity
        /// </summary>
        public IEntityFactory Factory {
            get {
                return _factory;
            }
        }
        
        /// <summary>
        /// Entity's Type full name (like Retina.Tests.SampleEntity)
        /// </summary>
        public string TypeName {
            get {
                // Taken from the type passed to the constructor, so it includes the namespace.
                return _entityType.FullName;
            }
        }
        
        /// <summary>
        /// Array of member definition
        /// </summary>
        public FieldDefnCollection FieldDefns {
            get {
                return _fieldDefns;
            }
        }
        
        /// <summary>
        /// Version Control fields themselves might not be stored in the table
        /// </summary>
        public FieldDefnCollection VersionFieldDefns {
            get {
                return _versionDefns;
            }
        }
        
        /// <summary>
        /// More descriptive description of table information
        /// </summary>
        public string Description {
            get {
                return _description;
            }
        }
        
        /// <summary>
        /// members to make up the primary key for an entity
        /// </summary>
        public FieldDefnCollection KeyDefns {
            get {
                return _keyDefns;
            }
        }
        
        /// <summary>
        /// Inheritance mode from the type attribute; OneTablePerType is the mode that loads
        /// ParentEntityStorageDefn.
        /// </summary>
        public EntityInheritance Inheritance {
            get {
                return _inheritance;
            }
        }
        
        /// <summary>
        /// array of field definitions (combines persistent fields and read fields)
        /// </summary>
        public FieldDefnCollection LoadedColumns {
            get {
                return _loadedColumns;
            }
        }
        
        /// <summary>
        /// array of field definitions (combines persistent fields and write fields)
        /// readonly members are put here and skipped at write time.
        /// </summary>
        public FieldDefnCollection SavedColumns {
            get {
                return _savedColumns;
            }
        }
        
        /// <summary>
        /// returns whether this entity has children collection or single
        /// children defintion collections.
        /// </summary>
        public bool HasChildren {
            get {
                // Counts only the links made in the constructor's second pass, so a definition
                // built with lazyLoad reports false.
                return (_childCollectionDefns.Count > 0) || (_childEntityDefns.Count > 0);
            }
        }
        
        /// <summary>
        /// Returns whether or not the child entity linked as related to the current (parent) EntityStorageDefn 
        /// or any of child entity linked as related to the current (parent) EntityStorageDefn causes an outer join.
        /// </summary>
        public bool HasChildJoins() {
            // The direct-join flag is checked first. Otherwise the child types are walked with a
            // fresh visited list, and a true result is stored in _hasChildJoins so later calls
            // return at once; a false result is not stored and is computed again on the next call.
            if (_hasChildJoins) {
                return true;
            }
            // prevent duplicate inclusion of type
            List<Type> typeList = new List<Type>();
            return HasChildJoins(typeList);
        }
        
        /// <summary>
        /// Each child type is visited at most once per walk, which ends the recursion on cycles.
        /// For example, A linking to B and B linking back to A visits B, then A, then finds B
        /// already listed and returns false.
        /// </summary>
        private bool HasChildJoins(List<Type> typeList) {
            foreach (ChildEntityDefn ced in ChildEntityDefns) {
                if (!typeList.Contains(ced.ChildType)) {
                    typeList.Add(ced.ChildType);
                    EntityStorageDefn esd = EntityDefnCache.Get(ced.ChildType);
                    // A descendant that needs a join marks every definition on the path back to
                    // the start, because each caller on the way sets its own flag before returning
                    // true.
                    if (esd._hasChildJoins || esd.HasChildJoins(typeList)) {
                        _hasChildJoins = true;
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Returns whether or not the child entity linked as a member of the current (parent) EntityStorageDefn 
        /// or any of child entity linked as a member of the current (parent) EntityStorageDefn causes an outer join.
        /// </summary>
        public bool HasCollectionJoins() {
            // Works like HasChildJoins but walks child collections; only a true result is stored
            // in _hasCollectionJoins.
            if (_hasCollectionJoins) {
                return true;
            }
            // prevent duplicate inclusion of type
            List<Type> typeList = new List<Type>();
            return HasCollectionJoins(typeList);
        }
        
        /// <summary>
        /// Shares one visited list across the whole walk, so a collection type reached twice is
        /// examined only once.
        /// </summary>
        private bool HasCollectionJoins(List<Type> typeList) {
            foreach (ChildCollectionDefn ccd in ChildCollectionDefns) {
                if (!typeList.Contains(ccd.ChildType)) {
                    typeList.Add(ccd.ChildType);
                    EntityStorageDefn esd = EntityDefnCache.Get(ccd.ChildType);
                    if (esd._hasCollectionJoins || esd.HasCollectionJoins(typeList)) {
                        _hasCollectionJoins = true;
                        return true;
                    }
                }
            }
            return false;
        }
        
        /// <summary>
        /// Child collections members (set of FieldDefns) related to this 
        /// entity.
        /// </summary>
        public ChildsDefnCollection ChildCollectionDefns {
            get {
                return _childCollectionDefns;
            }
        }
        
        /// <summary>
        /// Single parent entity linked to this child (null, if no parent exists)
        /// </summary>
        public EntityStorageDefn ParentEntityStorageDefn {
            // Null unless Inheritance is OneTablePerType and the base type is not Entity.
            get {
                return _parent;
            }
        }
        
        /// <summary>
        /// handle to the Entity Type
        /// </summary>
        public Type EntityType {
            get {
                return _type;
            }
        }
        
        public bool IsAbstract {
            // Records whether the described type is abstract; only a definition built with
            // recursive set to true can have this set.
            get {
                return _isAbstract;
            }
        }
        
        /// <summary>
        /// true if this entity has db-generated keys
        /// </summary>
        public bool HasRepositoryGeneratedKeys {
            get {
                return _hasDbGenKeys;
            }
        }
        
        /// <summary>
        /// Returns whether or not the Entity has any BLOB columns
        /// </summary>
        public bool HasBLOBColumns {
            get {
                return _hasBLOBColumns;
            }
        }
        
        /// <summary>
        /// Child Entity definitions as definied as member of this entity
        /// </summary>
        public ChildEntityDefnCollection ChildEntityDefns {
            get {
                return _childEntityDefns;
            }
        }
        #endregion
        
        /// <summary>
        /// returns Data for caching of this entity.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public Dictionary<string, object> GetEntityData(Entity entity) {
            // Maps each loaded column's member name to its current value on the entity. Key
            // members are not in LoadedColumns, so the key itself is not in this dictionary, and a
            // repeated member name would make Add throw.
            Dictionary<string, object> _fieldValues = new Dictionary<string, object>();
            for (int i = 0; i < _loadedColumns.Length; i++) {
                FieldDefn fieldDefn = _loadedColumns[i];
                _fieldValues.Add(fieldDefn.Member.Name, fieldDefn.Member.GetValue(entity));
            }
            return _fieldValues;
        }
        
        /// <summary>
        /// Used for cached entity populating
        /// </summary>
        /// <param name="fields"></param>
        /// <param name="entity"></param>
        public void PopulateEntity(Dictionary<string, object> fields, Entity entity) {
            // Every loaded column is assigned, whether or not the dictionary has an entry for it:
            // a missing entry or a value that DataUtils treats as null sets the member to null.
            for (int i = 0; i < _loadedColumns.Length; i++) {
                FieldDefn fieldDefn = _loadedColumns[i];
                object value = null;
                if (fields.ContainsKey(fieldDefn.Member.Name)) {
                    if (!DataUtils.IsNullValue(fields[fieldDefn.Member.Name])) {
                        value = fields[fieldDefn.Member.Name];
                    }
                }
                
                fieldDefn.Member.SetValue(entity, value);
            }
            // Marks the entity as filled from the cache rather than from a reader.
            entity.FromCache = true;
        }
        
        /// <summary>
        /// Called on each row of a result set to populate and return an Entity of this type
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="entity"></param>
        /// <param name="txnContext"></param>
        /// <param name="readPrimaryKey"></param>
        /// <param name="maxDepth"></param>
        /// <param name="currentDepth"></param>
        /// <param name="identityMap"></param>
        public void PopulateEntity(IDataReader reader, Entity entity, ITxnContext txnContext, bool readPrimaryKey, int maxDepth, int currentDepth, IdentityMap identityMap) {
            // Reads the remaining rows of the reader for joined children, as the overload below
            // does when fetchSingleRow is false.
            PopulateEntity(reader, entity, txnContext, readPrimaryKey, maxDepth, currentDepth, identityMap, false);
        }
        
        /// <summary>
        /// Called on each row of a result set to populate and return an Entity of this type
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="entity"></param>
        /// <param name="txnContext"></param>
        /// <param name="readPrimaryKey"></param>
        /// <param name="maxDepth"></param>
        /// <param name="currentDepth"></param>
        /// <param name="identityMap"></param>
        /// <param name="fetchSingleRow"></param>
        public void PopulateEntity(IDataReader reader, Entity entity, ITxnContext txnContext, bool readPrimaryKey, int maxDepth, int currentDepth, IdentityMap identityMap, bool fetchSingleRow) {
            // All column values of the current row are copied at once, because the loops below may
            // advance the reader and replace this array.
            object[] values = new object[reader.FieldCount];
            reader.GetValues(values);
            
            // When readPrimaryKey is true the row starts with the key columns, so loaded column i
            // sits at i plus the key count. For example, with 2 keys and 3 loaded columns, loaded
            // column 0 is read from index 2.
            int keyDefnsOffset = KeyDefns.Count;
            
            for (int i = 0; i < _loadedColumns.Length; i++) {
                #region populate loadedcolumns
                FieldDefn fieldDefn = _loadedColumns[i];
                object fieldValue = null;
                
                int idx = i;
                if (readPrimaryKey) {
                    idx += keyDefnsOffset;
                }
                // A non-null value is converted by the column's data type before it is set.
                if (! reader.IsDBNull(idx)) {
                    fieldValue = values[idx];
                    fieldValue = fieldDefn.DataType.ConvertValue(fieldValue);
                }
                else if (fieldDefn.DataType is StreamDataType) {
                    // A null in a stream column is replaced by a download stream obtained from the
                    // persister for this entity and column.
                    fieldValue = txnContext.DataStore.GetPersister().GetBinaryColumnDownloadStream(entity, fieldDefn, this, txnContext);
                }
                // A null in any other column leaves fieldValue null, and that null is written to
                // the member.
                fieldDefn.Member.SetValue(entity, fieldValue);
                #endregion
            }
            
            // Joined child columns begin right after this entity's columns; in the example above,
            // with 2 keys and 3 loaded columns, they begin at index 5.
            int columnOffset = _loadedColumns.Length;
            if (readPrimaryKey) {
                columnOffset += keyDefnsOffset;
            }
            
            // check if the entity populate needs to go deeper (child joins)
            if (HasChildJoins() || HasCollectionJoins()) {
                // The first row's joined columns are handled with the values already read, before
                // the reader is advanced.
                LoadOuterJoinEntities(entity, values, columnOffset, identityMap, txnContext, maxDepth, currentDepth);
                
                if (! fetchSingleRow) {
                    // Each later row is used only for its joined child columns, starting at the
                    // same columnOffset, and is applied to this same entity; its leading columns
                    // are not read again.
                    while (reader.Read()) {
                        int maxOffset = 0;
                        List<object[]> rowValues = new List<object[]>();
                        // Rows are gathered in batches of at most 20 and then processed. When a
                        // batch fills up, the inner condition stops before calling Read, so the
                        // outer loop's Read moves on to the next row without skipping one.
                        do {
                            values = new object[reader.FieldCount];
                            reader.GetValues(values);
                            rowValues.Add(values);
                            maxOffset++;
                        } while (maxOffset < 20 && reader.Read());
                        for (int j = 0; j < rowValues.Count; j++) {
                            LoadOuterJoinEntities(entity, rowValues[j], columnOffset, identityMap, txnContext, maxDepth, currentDepth);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Method called to recurse to load all child entities as related to the parent Entity (with outer join)
        /// </summary>
        private int LoadOuterJoinEntities(Entity parent, object[] values, int columnOffset, IdentityMap identityMap, ITxnContext txnContext, int maxDepth, int currentDepth) {
            // An identity map is required, because it is how each child key yields a single
            // instance across rows.
            if (identityMap == null) {
                throw new System.ArgumentNullException("identityMap");
            }
            #region load childentities and childcollections related to parent
            // load all child entitydefns
            EntityStorageDefn esd = EntityDefnCache.Get(parent.GetType());
            foreach (ChildEntityDefn childDefn in esd.ChildEntityDefns) {
                EntityStorageDefn childEsd = EntityDefnCache.Get(childDefn.ChildType);
                // Only children with a non-default LoadBehavior have columns in the joined row;
                // default-loaded children are skipped and take up no columns.
                if (childDefn.LoadBehavior != LoadBehavior.Default) {
                    object keyValue;
                    // A composite key becomes an object array of converted values. If any key
                    // column is null, the outer join found no child, so the child is skipped and
                    // the parent member is left unchanged.
                    if (childEsd.KeyDefns.Count > 1) {
                        // guard for all key defns nonnull - if any key is null - skip
                        bool skip = false;
                        object[] keyValues = new object[childEsd.KeyDefns.Count];
                        for (int i = 0; i < childEsd.KeyDefns.Length; i++) {
                            if (DataUtils.IsNullValue(values[i + columnOffset])) {
                                skip = true;
                                break;
                            }
                            keyValues[i] = childEsd.KeyDefns[i].DataType.ConvertValue(values[i + columnOffset]);
                        }
                        if (skip) {
                            continue;
                        }
                        keyValue = keyValues;
                    }
                    else {
                        // A single key that is null likewise means there is no joined child in
                        // this row.
                        if (DataUtils.IsNullValue(values[columnOffset])) {
                            continue;
                        }
                        keyValue = childEsd.KeyDefns[0].DataType.ConvertValue(values[columnOffset]);
                    }
                    
                    Entity childEntity;
                    // The key is tested again under the map's lock, so that of two threads racing
                    // for the same key only one builds the child and the other uses the instance
                    // already stored.
                    if (! identityMap.ContainsKey(childDefn.ChildType, keyValue)) {
                        lock(identityMap.SyncLock) {
                            if (! identityMap.ContainsKey(childDefn.ChildType, keyValue)) {
                                childEntity = (Entity) DynamicMethodCompiler.CreateInstantiateObjectHandler(childDefn.ChildType)();
                                childEntity.SetId(keyValue);		// keys populated already
                                childEntity.SetIsNew(false);
                                // Child columns are laid out as the child's key columns followed
                                // by its loaded columns. For example, with columnOffset 5 and one
                                // key, the key is at values[5] and loaded column 0 is at
                                // values[6].
                                int offset = childEsd.KeyDefns.Count;
                                for (int i = 0; i < childEsd.LoadedColumns.Length; i++) {
                                    FieldDefn fieldDefn = childEsd.LoadedColumns[i];
                                    // Unlike PopulateEntity, each value is converted and set even
                                    // when it is a database null; no null test is made before
                                    // ConvertValue.
                                    fieldDefn.Member.SetValue(childEntity, fieldDefn.DataType.ConvertValue(values[i + columnOffset + offset]));
                                }
                                if (CacheManager.CachingEnabled && (childEsd.Cacheable != CachingBehavior.None)) {
                                    // The new child is cached under its key with GetEntityData,
                                    // which holds only its loaded, non-key columns.
                                    CacheManager.Instance.Set(childDefn.ChildType, keyValue, childEsd.GetEntityData(childEntity));
                                }
                                // The child's own children are retrieved before the child is
                                // placed in the identity map.
                                txnContext.DataStore.GetPersister().RetrieveChildEntities(txnContext, identityMap, childEsd, childEntity, maxDepth, currentDepth);
                                txnContext.DataStore.GetPersister().RetrieveChildCollections(txnContext, identityMap, childEsd, childEntity, maxDepth, currentDepth);
                                
                                identityMap.AddItem(childDefn.ChildType, keyValue, childEntity);
                            }
                            else {
                                // somebody else got this entity created
                                childEntity = identityMap.GetItem(childDefn.ChildType, keyValue);
                            }
                        }
                    }
                    else {
                        // get the cached entity
                        childEntity = identityMap.GetItem(childDefn.ChildType, keyValue);
                    }
                    // The parent member is assigned for a new child and for one already in the
                    // identity map alike.
                    childDefn.ParentMember.SetValue(parent, childEntity);
                    // The offset moves past this child's key and loaded columns, and the child's
                    // own joined children are read from there. In the example above, 1 key and 2
                    // loaded columns move the offset from 5 to 8. The recursive call returns the
                    // offset just past them.
                    columnOffset += childEsd.KeyDefns.Count + childEsd.LoadedColumns.Count;
                    columnOffset = LoadOuterJoinEntities(childEntity, values, columnOffset, identityMap, txnContext, maxDepth, currentDepth);
                }
            }
            
            // load all child collections
            foreach (ChildCollectionDefn childCollDefn in esd.ChildCollectionDefns) {
                EntityStorageDefn childEsd = EntityDefnCache.Get(childCollDefn.ChildType);
                if (childCollDefn.LoadBehavior != LoadBehavior.Default) {
                    object keyValue;
                    // Composite and single keys are handled as for child entities above; a null
                    // key column means this row holds no joined element for the collection.
                    if (childEsd.KeyDefns.Count > 1) {
                        // guard for all key defns nonnull - if any key is null - skip
                        bool skip = false;
                        object[] keyValues = new object[childEsd.KeyDefns.Count];
                        for (int i = 0; i < childEsd.KeyDefns.Length; i++) {
                            if (DataUtils.IsNullValue(values[i + columnOffset])) {
                                skip = true;
                                break;
                            }
                            keyValues[i] = childEsd.KeyDefns[i].DataType.ConvertValue(values[i + columnOffset]);
                        }
                        if (skip) {
                            continue;
                        }
                        keyValue = keyValues;
                    }
                    else {
                        if (DataUtils.IsNullValue(values[columnOffset])) {
                            continue;
                        }
                        keyValue = childEsd.KeyDefns[0].DataType.ConvertValue(values[columnOffset]);
                    }
                    
                    Entity childEntity;
                    // create a new entity
                    if (! identityMap.ContainsKey(childCollDefn.ChildType, keyValue)) {
                        lock(identityMap.SyncLock) {
                            if (! identityMap.ContainsKey(childCollDefn.ChildType, keyValue)) {
                                // A new element is built exactly as a new child entity is, with
                                // its id set and marked as not new.
                                childEntity = (Entity) DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollDefn.ChildType)();
                                childEntity.SetId(keyValue);		// keys populated already
                                childEntity.SetIsNew(false);
                                int offset = childEsd.KeyDefns.Count;
                                for (int i = 0; i < childEsd.LoadedColumns.Length; i++) {
                                    FieldDefn fieldDefn = childEsd.LoadedColumns[i];
                                    fieldDefn.Member.SetValue(childEntity, fieldDefn.DataType.ConvertValue(values[i + columnOffset + offset]));
                                }
                                if (CacheManager.CachingEnabled && (childEsd.Cacheable != CachingBehavior.None)) {
                                    CacheManager.Instance.Set(childCollDefn.ChildType, keyValue, childEsd.GetEntityData(childEntity));
                                    // When caching applies, the parent's id-to-type set for this
                                    // collection is read from the cache, the new element's id is
                                    // added, and the set is written back under the parent's id.
                                    object pkValue = parent.GetId();
                                    Dictionary<object, Type> childIds = CacheManager.Instance.GetCollection(childCollDefn, pkValue);
                                    if (childIds == null) {
                                        childIds = new Dictionary<object, Type>();
                                    }
                                    // An id that is already in the cached set is simply
                                    // overwritten with the same type.
                                    childIds[keyValue] = childCollDefn.ChildType;
                                    CacheManager.Instance.SetCollection(childCollDefn, pkValue, childIds);
                                }
                                
                                BaseChildCollection childCollection = (BaseChildCollection) childCollDefn.ParentMember.GetValue(parent);
                                // Only a newly created element is added to the parent's
                                // collection; an element already in the identity map is not added
                                // again here.
                                childCollection.Add(childEntity);
                                
                                // For collection elements the identity map entry is added before
                                // the element's own children are retrieved, the reverse of the
                                // order used for child entities above.
                                identityMap.AddItem(childCollDefn.ChildType, keyValue, childEntity);
                                txnContext.DataStore.GetPersister().RetrieveChildEntities(txnContext, identityMap, childEsd, childEntity, maxDepth, currentDepth);
                                
                                txnContext.DataStore.GetPersister().RetrieveChildCollections(txnContext, identityMap, childEsd, childEntity, maxDepth, currentDepth);
                            }
                            else {
                                // get the cached entity
                                childEntity = identityMap.GetItem(childCollDefn.ChildType, keyValue);
                            }
                        }
                    }
                    else {
                        // get the cached entity
                        childEntity = identityMap.GetItem(childCollDefn.ChildType, keyValue);
                    }
                    
                    columnOffset += childEsd.KeyDefns.Count + childEsd.LoadedColumns.Count;
                    columnOffset = LoadOuterJoinEntities(childEntity, values, columnOffset, identityMap, txnContext, maxDepth, currentDepth);
                }
            }
            #endregion
            // The returned offset points just past every joined column this parent and its
            // descendants used, so a caller that recurses can continue from it.
            return columnOffset;
        }
        
        /// <summary>
        /// Get list of invalid property errors that needs correction 
        /// before save.
        /// 
        /// Note: .Net value types, for some reason, do not implement 
        /// few methods ex: Convert.ToByte(DateTime). This method would 
        /// generate possible exception in such situation.
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public ValidationError[] GetInvalidValueErrors(Entity entity) {
            // Every field definition, including synthetic and virtual ones, is checked against its
            // data type, and the result is an empty array when all values are valid.
            ArrayList vErrors = new ArrayList();
            
            for (int i = 0; i < _fieldDefns.Length; i++) {
                FieldDefn fieldDefn = _fieldDefns[i];
                
                object value = fieldDefn.Member.GetValue(entity);
                BaseDataType dataType = fieldDefn.DataType;
                
                if (! dataType.IsValidValue(value)) {
                    //can't value check? then see if its foreign key - there is no direct check possible)
                    bool isForeignKey = false;
                    // An invalid value is forgiven when the field is a foreign-key parent field of
                    // a child entity that is currently set on the entity; the check stops at the
                    // first match.
                    foreach (ChildEntityDefn childDefn in _childEntityDefns) {
                        Entity associate = childDefn.ParentMember.GetValue(entity) as Entity;
                        if (associate != null) {
                            foreach (FieldDefn childFieldDefn in childDefn.ForeignKeyParentFieldDefns) {
                                if (childFieldDefn.Member.Name == fieldDefn.Member.Name) {
                                    isForeignKey = true;
                                    break;
                                }
                            }
                        }
                        if (isForeignKey) {
                            break;
                        }
                    }
                    if (! isForeignKey) {
                        // The message comes from the data type and is tagged with the member name.
                        ValidationError verror = new ValidationError(dataType.GetErrorMessage(value), fieldDefn.Member.Name);
                        vErrors.Add(verror);
                    }
                }
            }
            
            return (ValidationError[]) vErrors.ToArray(typeof(ValidationError));
        }
        
        /// <summary>
        /// Used for foreign-key and position members found by name. An unattributed member gets a
        /// default attribute, and a missing column name falls back to the member name.
        /// </summary>
        private FieldDefn GetFieldDefn(Type entityType, MemberInfo member) {
            FieldStorageAttribute fieldStorageAttr = AttributesCache.GetAttribute<FieldStorageAttribute>(member);
            if (fieldStorageAttr == null) {
                fieldStorageAttr = new FieldStorageAttribute(member.Name);
            }
            if (fieldStorageAttr.ColumnName == null) {
                fieldStorageAttr.ColumnName = member.Name;
            }
            return GetFieldDefn(entityType, member, fieldStorageAttr);
        }
        
        private FieldDefn GetFieldDefn(Type entityType, MemberInfo member, FieldStorageAttribute fieldStorageAttr) {
            // The data type is derived from the member itself; all other settings come from the
            // attribute, and entityType is recorded as the owning type.
            BaseDataType dataType = BaseDataType.GetDataType(member);
            return new FieldDefn(member, fieldStorageAttr.ColumnName, dataType, fieldStorageAttr.IsLoaded, fieldStorageAttr.IsSaved, fieldStorageAttr.IsKey, fieldStorageAttr.IsIdentity, fieldStorageAttr.IdGeneratorType, fieldStorageAttr.IdGeneratorLocation, fieldStorageAttr.Caption, fieldStorageAttr.Description, member.DeclaringType, entityType, fieldStorageAttr.DeserializationOptional);
        }
        
        /// <summary>
        /// Builds a column that has no member behind it, named by the foreign-key parent field. It
        /// takes the child key member's data type, made nullable when the link allows null, and is
        /// loaded and saved but is neither a key nor an identity.
        /// </summary>
        private FieldDefn GetVirtualFieldDefn(string columnName, Type entityType, MemberInfo childMember, bool allowNull) {
            BaseDataType dataType = BaseDataType.GetDataType(childMember);
            if (allowNull) {
                dataType = BaseDataType.GetNullableDataType(dataType);
            }
            return new FieldDefn(null, columnName, dataType, true, true, false, false, null, IdentityGenerationLocation.Entity, columnName, columnName, entityType, entityType, false);
        }
        
        private ChildCollectionDefn GetChildCollectionDefn(Type entityType, MemberInfo member) {
            // A private field with no ChildStorageAttribute yields null and is ignored; any other
            // list member without the attribute makes this method throw.
            ChildStorageAttribute childStorageAttr = AttributesCache.GetAttribute<ChildStorageAttribute>(member);
            
            // this is a private field - just skip it without exception
            if ((member is FieldInfo) && ((FieldInfo) member).IsPrivate && (childStorageAttr == null)) {
                return null;
            }
            
            if (childStorageAttr == null) {
                throw new Exception(string.Format("The child collection {0} must have a ChildCollectionStorage attribute", member.Name));
            }
            ForeignKeyAttribute[] foreignKeyAttrs = AttributesCache.GetAttributes<ForeignKeyAttribute>(member);
            AssociateParentForeignKeyAttribute[] associateParentFk = null;
            AssociateChildForeignKeyAttribute[] associateChildFk = null;
            // Without an associate type the collection is one-to-many and needs ForeignKey
            // attributes. With an associate type it is many-to-many and needs both
            // AssociateParentForeignKey and AssociateChildForeignKey attributes.
            if (childStorageAttr.AssociateType == null) {
                if (foreignKeyAttrs == null || foreignKeyAttrs.Length == 0) {
                    throw new Exception(string.Format("The child collection {0} must have at least one ForeignKey attribute", member.Name));
                }
            } else {
                associateParentFk = AttributesCache.GetAttributes<AssociateParentForeignKeyAttribute>(member);
                if (associateParentFk == null || associateParentFk.Length == 0) {
                    throw new Exception(string.Format("The child collection {0} must have at least one AssociateParentForeignKey attribute", member.Name));
                }
                associateChildFk = AttributesCache.GetAttributes<AssociateChildForeignKeyAttribute>(member);
                if (associateChildFk == null || associateChildFk.Length == 0) {
                    throw new Exception(string.Format("The child collection {0} must have at least one AssociateChildForeignKey attribute", member.Name));
                }
            }
            
            string childTableName = null;
            string associateTableName = null;
            
            FieldDefn[] childFieldDefns = null;
            FieldDefn[] parentFieldDefns = null;
            FieldDefn[] childAssociateFieldDefns = null;
            FieldDefn[] parentAssociateFieldDefns = null;
            
            bool manyToMany = false;
            
            // A collection of the type being defined takes its table name from this instance
            // instead of looking up the cache.
            if (_entityType.Equals(childStorageAttr.ChildType)) {
                childTableName = TableName;
            }
            else {
                EntityStorageDefn childTableDefn = EntityDefnCache.Get(childStorageAttr.ChildType);
                childTableName = childTableDefn.TableName;
            }
            if (childStorageAttr.AssociateType != null) {
                EntityStorageDefn refTableDefn = EntityDefnCache.Get(childStorageAttr.AssociateType);
                associateTableName = refTableDefn.TableName;
                manyToMany = true;
                
                childFieldDefns = new FieldDefn[associateChildFk.Length];
                parentFieldDefns = new FieldDefn[associateParentFk.Length];
                childAssociateFieldDefns = new FieldDefn[associateChildFk.Length];
                parentAssociateFieldDefns = new FieldDefn[associateParentFk.Length];
                int i = 0; int j = 0;
                int k = 0; int n = 0;
                // Each parent pair maps a member of the declaring type to a member of the
                // associate type, and the two arrays are filled in step.
                foreach (AssociateParentForeignKeyAttribute fks in associateParentFk) {
                    string fkIdName = fks.ParentFieldName;
                    string pkIdName = fks.ParentAssociatedFieldName;
                    
                    MemberInfo[] mi = member.DeclaringType.GetMember(fkIdName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        parentFieldDefns[k++] = GetFieldDefn(entityType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The foreign key specified ({0}) does not exist on the type {1}", fkIdName, this.TypeName));
                    }
                    
                    mi = childStorageAttr.AssociateType.GetMember(pkIdName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        parentAssociateFieldDefns[n++] = GetFieldDefn(childStorageAttr.AssociateType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The associate foreign key specified ({0}) does not exist on the type {1}", pkIdName, childStorageAttr.ChildType.FullName));
                    }
                }
                // Each child pair maps a member of the child type to a member of the associate
                // type.
                foreach (AssociateChildForeignKeyAttribute fks in associateChildFk) {
                    string fkIdName = fks.ChildFieldName;
                    string pkIdName = fks.ChildAssociatedFieldName;
                    
                    MemberInfo[] mi = childStorageAttr.ChildType.GetMember(fkIdName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        childFieldDefns[i++] = GetFieldDefn(childStorageAttr.ChildType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The foreign key specified ({0}) does not exist on the type {1}", fkIdName, childStorageAttr.ChildType.FullName));
                    }
                    
                    // Like the other lookups, this one finds public and non-public members of
                    // the associate type.
                    mi = childStorageAttr.AssociateType.GetMember(pkIdName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        childAssociateFieldDefns[j++] = GetFieldDefn(childStorageAttr.AssociateType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The associate foreign key specified ({0}) does not exist on the type {1}", pkIdName, childStorageAttr.ChildType.Name));
                    }
                }
            }
            else {
                // One-to-many: each ForeignKey pair maps a member of the child type to a member of
                // the declaring type, and every named member must exist or an exception is thrown.
                childFieldDefns = new FieldDefn[foreignKeyAttrs.Length];
                parentFieldDefns = new FieldDefn[foreignKeyAttrs.Length];
                int i = 0;
                int j = 0;
                foreach (ForeignKeyAttribute fks in foreignKeyAttrs) {
                    string parentId = fks.ParentFieldName;
                    string childId = fks.ChildFieldName;
                    
                    MemberInfo[] mi = childStorageAttr.ChildType.GetMember(childId, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        childFieldDefns[i++] = GetFieldDefn(childStorageAttr.ChildType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The foreign key specified ({0}) does not exist on the type {1}", childId, childStorageAttr.ChildType.FullName));
                    }
                    
                    mi = member.DeclaringType.GetMember(parentId, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (mi.Length > 0) {
                        parentFieldDefns[j++] = GetFieldDefn(entityType, mi[0]);
                    }
                    else {
                        throw new Exception(string.Format("The foreign key specified ({0}) does not exist on the type {1}", parentId, TypeName));
                    }
                }
            }
            
            FieldDefn childPosition = null;
            if (childStorageAttr.ChildPosition != null) {
                // The child position must match exactly one member of the child type; no match, or
                // more than one, throws.
                MemberInfo[] mi = childStorageAttr.ChildType.GetMember(childStorageAttr.ChildPosition, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi.Length == 1) {
                    childPosition = GetFieldDefn(entityType, mi[0]);
                }
                if (childPosition == null) {
                    string error = string.Format("The child index specified ({0}) does not exist or is invalid on the type {1}", childStorageAttr.ChildPosition, childStorageAttr.ChildType.FullName);
                    throw new Exception(error);
                }
            }
            
            Type proxyType = childStorageAttr.ProxyType;
            // Without an explicit proxy type, the child type itself is used as the proxy.
            if (proxyType == null) {
                proxyType = childStorageAttr.ChildType;
            }
            return new ChildCollectionDefn(new EntityMember(member), childStorageAttr.ChildType, childTableName, 
                                            childStorageAttr.AssociateType, associateTableName, 
                                            childFieldDefns, parentFieldDefns, childPosition, 
                                            childAssociateFieldDefns, parentAssociateFieldDefns, 
                                            childStorageAttr.IsReference, manyToMany, childStorageAttr.LazyLoad, 
                                            proxyType, childStorageAttr.LazyLoadUsingProxy, childStorageAttr.LoadBehavior,
                                            childStorageAttr.DeserializationOptional);
        }
        
        private ChildEntityDefn GetChildEntityDefn(Type entityType, MemberInfo member) {
            // A private field without ChildStorageAttribute yields null; any other Entity-typed
            // member needs the attribute.
            ChildStorageAttribute childStorageAttr = AttributesCache.GetAttribute<ChildStorageAttribute>(member);
            
            // this is a private field - just skip it without exception
            if ((member is FieldInfo) && ((FieldInfo) member).IsPrivate && (childStorageAttr == null)) {
                return null;
            }
            
            BindingFlags bindFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            
            if (childStorageAttr == null) {
                throw new Exception(string.Format("The child entity {0} must have a ChildStorage attribute", member.Name));
            }
            Type childType = childStorageAttr.ChildType;
            
            ForeignKeyAttribute[] foreignKeyAttrs = AttributesCache.GetAttributes<ForeignKeyAttribute>(member);
            if (foreignKeyAttrs == null || foreignKeyAttrs.Length == 0) {
                throw new Exception(string.Format("The child collection {0} must have at least one ForeignKey attribute", member.Name));
            }
            FieldDefn[] childFieldDefns = new FieldDefn[foreignKeyAttrs.Length];
            FieldDefn[] parentFieldDefns = new FieldDefn[foreignKeyAttrs.Length];
            int i = 0;
            int j = 0;
            
            Type parentType = null;
            foreach (ForeignKeyAttribute fks in foreignKeyAttrs) {
                string parentId = fks.ParentFieldName;
                string childId = fks.ChildFieldName;
                
                // The proxy fallback is the member's declared field or property type; any other
                // kind of member throws.
                if (member.MemberType == MemberTypes.Field) {
                    FieldInfo fi = member.ReflectedType.GetField(member.Name, bindFlags);
                    parentType = fi.FieldType;
                }
                else if (member.MemberType == MemberTypes.Property) {
                    PropertyInfo pi = member.ReflectedType.GetProperty(member.Name, bindFlags);
                    parentType = pi.PropertyType;
                }
                else {
                    throw new ArgumentException("Invalid member info parameter - should point to field or property", "member");
                }
                
                // Each child-side name must exist on the child type. A parent-side name that does
                // not exist on the declaring type becomes a virtual column that copies the child
                // member's type.
                MemberInfo[] childMemberInfos = childType.GetMember(childId, bindFlags);
                if (childMemberInfos.Length > 0) {
                    childFieldDefns[i++] = GetFieldDefn(entityType, childMemberInfos[0]);
                }
                else {
                    throw new Exception(string.Format("The entity field [{0}] specified does not exist on type {1}", childId, childType.FullName));
                }
                
                MemberInfo[] parentMemberInfos = member.DeclaringType.GetMember(parentId, bindFlags);
                if (parentMemberInfos.Length > 0) {
                    parentFieldDefns[j++] = GetFieldDefn(entityType, parentMemberInfos[0]);
                }
                else {
                    parentFieldDefns[j++] = GetVirtualFieldDefn(parentId, member.DeclaringType, childMemberInfos[0], childStorageAttr.AllowNull);
                }
            }
            Type proxyType = childStorageAttr.ProxyType;
            if (proxyType == null) {
                proxyType = parentType;
            }
            return new ChildEntityDefn(new EntityMember(member), childType, childFieldDefns, parentFieldDefns, childStorageAttr.IsReference, childStorageAttr.LazyLoad, proxyType, childStorageAttr.AllowNull, childStorageAttr.LoadBehavior, childStorageAttr.DeserializationOptional);
        }
        
        private int GetEntityLoadedColumnCount() {
            int count = 0;
            foreach (FieldDefn defn in _loadedColumns) {
                if (! (defn.DataType is TimestampDataType)) {
                    count++;
                }
            }
            return count;
        }
        
        #region ICloneable Members
        /// <summary>
        /// The interface method returns the same copy as the public Clone.
        /// </summary>
        object System.ICloneable.Clone() {
            return Clone();
        }
        
        /// <summary>
        /// Makes a deep copy of EntityStorageDefn
        /// </summary>
        /// <returns></returns>
        public EntityStorageDefn Clone() {
            // Scalar settings, the parent definition and the factory are assigned as they stand,
            // while each definition collection is copied through its own Clone.
            EntityStorageDefn esd = new EntityStorageDefn();
            esd._description = _description;
            esd._entityType = _entityType;
            esd._inheritance = _inheritance;
            esd._isAbstract = _isAbstract;
            esd._parent = _parent;
            esd._type = _type;
            esd._selectorColumnName = _selectorColumnName;
            esd._selectorFieldName = _selectorFieldName;
            esd._selectorFieldValue = _selectorFieldValue;
            esd._tableName = _tableName;
            esd._versionControl = _versionControl;
            esd._versionControlFields = _versionControlFields;
            
            esd._versionDefns = (FieldDefnCollection) _versionDefns.Clone();
            esd._fieldDefns = (FieldDefnCollection) _fieldDefns.Clone();
            esd._hasChildJoins = _hasChildJoins;
            esd._hasCollectionJoins = _hasCollectionJoins;
            esd._hasDbGenKeys = _hasDbGenKeys;
            esd._hasBLOBColumns = _hasBLOBColumns;
            esd._keyDefns = (FieldDefnCollection) _keyDefns.Clone();
            esd._loadedColumns = (FieldDefnCollection) _loadedColumns.Clone();
            esd._savedColumns = (FieldDefnCollection) _savedColumns.Clone();
            esd._cacheable = _cacheable;
            
            esd._childCollectionDefns = (ChildsDefnCollection) _childCollectionDefns.Clone();
            esd._childEntityDefns = (ChildEntityDefnCollection) _childEntityDefns.Clone();
            esd._factory = _factory;
            return esd;
        }
        #endregion
        
        /// <summary>
        /// Makes a copy of curent EntityStorageDefn with or without version 
        /// control.
        /// </summary>
        /// <param name="ignoreVersionControl"></param>
        /// <returns></returns>
        public EntityStorageDefn Clone(bool ignoreVersionControl) {
            // Only the VersionControl setting is reset to None; VersionFieldDefns and any
            // timestamp column in the loaded and field collections remain as they were copied.
            EntityStorageDefn esd = Clone();
            if (ignoreVersionControl) {
                esd._versionControl = EntityVersionControl.None;
            }
            return esd;
        }
    }
}
