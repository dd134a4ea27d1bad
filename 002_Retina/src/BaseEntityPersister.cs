using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text;
using System.Diagnostics;
using Retina;
using Retina.Utility;

namespace Retina
{
    /// <summary>
    /// This base class implements the basic logic that is needed to translate between instances of the Entity class
    /// and the tables and columns in a relational database.  This class contains the logic to generate ADO.NET commands
    /// for the Insert, Update and Delete statements needed to save an instance of an Entity to a database.  It also
    /// contains logic to generate ADO.NET commands to SELECT one or more Entity Instances from a database into a 
    /// collection.  
    /// </summary>
    public abstract class BaseEntityPersister : IEntityPersister
    {
        /// <summary>
        /// SQL caches, one per statement kind, keyed by the entity type's full name; the matches
        /// cache adds a _KEYS suffix for key-only text, and the child collection cache uses a
        /// composite key. A missing key reads as null, which is what each builder tests. They are
        /// instance fields, so every persister builds its own text, and the text kept is what the
        /// data store passed on that type's first call produced; later calls with another store
        /// reuse it unchanged.
        /// </summary>
        protected NameValueCollection selectSql = new NameValueCollection();
        protected NameValueCollection selectMatchesSql = new NameValueCollection();
        protected NameValueCollection selectMatchesCountSql = new NameValueCollection();
        protected NameValueCollection insertSql = new NameValueCollection();
        protected NameValueCollection updateSql = new NameValueCollection();
        protected NameValueCollection deleteSql = new NameValueCollection();
        protected NameValueCollection getChildCollectionsSql = new NameValueCollection();
        /// <summary>
        /// Name and value settings handed to the constructor and exposed through Parameters; the
        /// parameterless constructor leaves this empty collection in place.
        /// </summary>
        protected NameValueCollection commandParameters = new NameValueCollection();

        /// <summary>
        /// One lock per cache, so building an INSERT for one type never waits on a SELECT being
        /// built for another. Each lock only guards the second lookup and the Add; finished text is
        /// read outside it.
        /// </summary>
        protected object selectSqlSyncLock = new object();
        protected object selectMatchesSqlSyncLock = new object();
        protected object selectMatchesCountSqlSyncLock = new object();
        protected object insertSqlSyncLock = new object();
        protected object updateSqlSyncLock = new object();
        protected object deleteSqlSyncLock = new object();
        protected object getChildCollectionsSqlSyncLock = new object();

        /// <summary>
        /// Leaves commandParameters as the empty collection created by its initializer.
        /// </summary>
        public BaseEntityPersister(){ }

        /// <summary>
        /// Chains to the parameterless constructor, then replaces the empty collection with the
        /// caller's instance by reference, so later changes the caller makes show through
        /// Parameters; a null argument makes Parameters return null.
        /// </summary>
        public BaseEntityPersister(NameValueCollection parameters) : this()
        {
            commandParameters = parameters;
        }

        /// <summary>
        /// Returns the live collection, not a copy.
        /// </summary>
        public NameValueCollection Parameters
        {
            get { return commandParameters; }
        }

        /// <summary>
        /// Appends ", qualified column" for the key and loaded columns of every Rapid child entity
        /// and child collection reachable from entityDef, depth first, to a SELECT list that
        /// already holds at least one column. It walks the metadata in the same order and with the
        /// same visited rules as GenerateOuterJoinStatements, so every table named here is also
        /// joined there; callers pass null to both so each starts from an empty visited set.
        /// </summary>
        protected void GenerateOuterJoinColumnNames(IDataStore dataStore, EntityStorageDefn entityDef, StringBuilder sqlBuilder, Dictionary<Type, Type> processedList)
        {
            // Top-level calls pass null and get a fresh set here; recursive calls pass that same
            // dictionary down, so one visited set spans the whole walk.
            if (processedList == null)
            {
                processedList = new Dictionary<Type, Type>();
            }

            // A type already visited adds nothing. This ends the walk on cycles, for example Order
            // to Customer and back to Order, and keeps a type's columns from appearing twice.
            if (processedList.ContainsKey(entityDef.EntityType))
                return;

            // Marked before its children are walked, so a child that points back at this type
            // stops at the check above.
            processedList.Add(entityDef.EntityType, entityDef.EntityType);

            foreach (ChildEntityDefn childEntityDefn in entityDef.ChildEntityDefns)
            {
                // Children whose type was already visited, including the entity itself in a self
                // reference, are skipped before their definition is looked up.
                if (!processedList.ContainsKey(childEntityDefn.ChildType))
                {
                    EntityStorageDefn childEntityStorageDefn = EntityDefnCache.Get(childEntityDefn.ChildType);
                    // Only Rapid children are fetched in the same statement; other load behaviors
                    // are left to the separate queries run by RetrieveChildEntities and
                    // RetrieveChildCollections.
                    if (childEntityDefn.LoadBehavior == LoadBehavior.Rapid)
                    {
                        // The child's key columns come first, then its loaded columns; each is
                        // preceded by a comma because the caller's own column list is never empty.
                        for (int x = 0; x < childEntityStorageDefn.KeyDefns.Length; x++)
                        {
                            FieldDefn fieldDefn = childEntityStorageDefn.KeyDefns[x];

                            sqlBuilder.Append(", ");
                            string tableName = childEntityStorageDefn.TableName;
                            // The inheritance test is made on the entity being walked, not on the
                            // child; under OneTablePerType a column is qualified by the table of
                            // the type that declares it rather than by the child's own table.
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                            {
                                tableName = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
                            }
                            sqlBuilder.Append(dataStore.GetQualifiedName(tableName, fieldDefn.ColumnName));
                        }
                        for (int x = 0; x < childEntityStorageDefn.LoadedColumns.Length; x++)
                        {
                            FieldDefn fieldDefn = childEntityStorageDefn.LoadedColumns[x];

                            sqlBuilder.Append(", ");
                            string tableName = childEntityStorageDefn.TableName;
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                            {
                                tableName = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
                            }
                            sqlBuilder.Append(dataStore.GetQualifiedName(tableName, fieldDefn.ColumnName));
                        }
                        // Recursing here puts the child's own Rapid children right after its
                        // columns, depth first, the same order in which their joins are emitted.
                        GenerateOuterJoinColumnNames(dataStore, childEntityStorageDefn, sqlBuilder, processedList);
                        // Dictionary.Add throws on a duplicate key, and the recursive call has
                        // already added the child's type at its start, so this check skips the Add
                        // in that usual case.
                        if (!processedList.ContainsKey(childEntityDefn.ChildType))
                        {
                            processedList.Add(childEntityDefn.ChildType, childEntityDefn.ChildType);
                        }
                    }
                }
            }

            // Child collections are walked after child entities with the same steps, so their
            // columns follow every entity-child column at this level.
            foreach (ChildCollectionDefn childCollectionDefn in entityDef.ChildCollectionDefns)
            {
                if (!processedList.ContainsKey(childCollectionDefn.ChildType))
                {
                    EntityStorageDefn childEntityStorageDefn = EntityDefnCache.Get(childCollectionDefn.ChildType);
                    if (childCollectionDefn.LoadBehavior == LoadBehavior.Rapid)
                    {
                        for (int x = 0; x < childEntityStorageDefn.KeyDefns.Length; x++)
                        {
                            FieldDefn fieldDefn = childEntityStorageDefn.KeyDefns[x];

                            sqlBuilder.Append(", ");
                            string tableName = childEntityStorageDefn.TableName;
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                            {
                                tableName = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
                            }
                            sqlBuilder.Append(dataStore.GetQualifiedName(tableName, fieldDefn.ColumnName));
                        }
                        for (int x = 0; x < childEntityStorageDefn.LoadedColumns.Length; x++)
                        {
                            FieldDefn fieldDefn = childEntityStorageDefn.LoadedColumns[x];

                            sqlBuilder.Append(", ");
                            string tableName = childEntityStorageDefn.TableName;
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                            {
                                tableName = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
                            }
                            sqlBuilder.Append(dataStore.GetQualifiedName(tableName, fieldDefn.ColumnName));
                        }
                        GenerateOuterJoinColumnNames(dataStore, childEntityStorageDefn, sqlBuilder, processedList);
                        if (!processedList.ContainsKey(childCollectionDefn.ChildType))
                        {
                            processedList.Add(childCollectionDefn.ChildType, childCollectionDefn.ChildType);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one LEFT OUTER JOIN per Rapid child entity or collection reachable from
        /// entityDef, depth first and with the same order and visited rules as
        /// GenerateOuterJoinColumnNames, so the tables those column names refer to are all present
        /// in the FROM clause.
        /// </summary>
        protected void GenerateOuterJoinStatements(IDataStore dataStore, EntityStorageDefn entityDef, StringBuilder sqlBuilder, Dictionary<Type, Type> processedList)
        {
            // As in the column walk, null starts a new visited set that the recursive calls share.
            if (processedList == null)
            {
                processedList = new Dictionary<Type, Type>();
            }

            // Returns at once for a type already joined, which stops cycles and keeps a table from
            // being joined twice along one walk.
            if (processedList.ContainsKey(entityDef.EntityType))
                return;

            processedList.Add(entityDef.EntityType, entityDef.EntityType);

            foreach (ChildEntityDefn childEntityDefn in entityDef.ChildEntityDefns)
            {
                if (!processedList.ContainsKey(childEntityDefn.ChildType))
                {
                    EntityStorageDefn childEntityStorageDefn = EntityDefnCache.Get(childEntityDefn.ChildType);
                    // Non-Rapid children get no join; they are fetched by their own commands.
                    if (childEntityDefn.LoadBehavior == LoadBehavior.Rapid)
                    {
                        // An outer join keeps the parent row when no child row matches; the
                        // child's columns then come back null.
                        sqlBuilder.Append(" LEFT OUTER JOIN ");
                        sqlBuilder.Append(dataStore.GetQualifiedName(childEntityStorageDefn.TableName));
                        // The first foreign key pair gives the ON condition, parent table column
                        // against child table column. For an Order whose CustomerId refers to
                        // Customer.Id this yields Order.CustomerId = Customer.Id, each side
                        // qualified by the data store.
                        sqlBuilder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(entityDef.TableName, childEntityDefn.ForeignKeyParentFieldDefns[0].ColumnName), dataStore.GetQualifiedName(childEntityStorageDefn.TableName, childEntityDefn.ForeignKeyChildFieldDefns[0].ColumnName));
                        // Further pairs are ANDed on, matching the x-th parent field with the x-th
                        // child field; the count comes from the key length of the entity being
                        // walked.
                        for (int x = 1; x < entityDef.KeyDefns.Length; x++)
                        {
                            sqlBuilder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(entityDef.TableName, childEntityDefn.ForeignKeyParentFieldDefns[x].ColumnName), dataStore.GetQualifiedName(childEntityStorageDefn.TableName, childEntityDefn.ForeignKeyChildFieldDefns[x].ColumnName));
                        }
                        // Recursing with the child's definition joins grandchildren against the
                        // child's table, not the root's.
                        GenerateOuterJoinStatements(dataStore, childEntityStorageDefn, sqlBuilder, processedList);
                        if (!processedList.ContainsKey(childEntityDefn.ChildType))
                        {
                            processedList.Add(childEntityDefn.ChildType, childEntityDefn.ChildType);
                        }
                    }
                }
            }

            foreach (ChildCollectionDefn childCollectionDefn in entityDef.ChildCollectionDefns)
            {
                if (!processedList.ContainsKey(childCollectionDefn.ChildType))
                {
                    EntityStorageDefn childEntityStorageDefn = EntityDefnCache.Get(childCollectionDefn.ChildType);
                    if (childCollectionDefn.LoadBehavior == LoadBehavior.Rapid)
                    {
                        sqlBuilder.Append(" LEFT OUTER JOIN ");
                        // Collections join their ChildTableName, carried by the collection
                        // definition, rather than the TableName of the child's storage definition.
                        sqlBuilder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName));
                        // Here the parent's key columns are matched to the child's key columns
                        // that point back to it, pair by pair in position order.
                        sqlBuilder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(entityDef.TableName, childCollectionDefn.ParentKeyFieldDefns[0].ColumnName), dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
                        for (int x = 1; x < entityDef.KeyDefns.Length; x++)
                        {
                            sqlBuilder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(entityDef.TableName, childCollectionDefn.ParentKeyFieldDefns[x].ColumnName), dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[x].ColumnName));
                        }
                        // Rapid grandchildren of the collection's child type are joined off that
                        // child, as with entity children.
                        GenerateOuterJoinStatements(dataStore, childEntityStorageDefn, sqlBuilder, processedList);
                        if (!processedList.ContainsKey(childCollectionDefn.ChildType))
                        {
                            processedList.Add(childCollectionDefn.ChildType, childCollectionDefn.ChildType);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Creates an ADO.NET command object for retrieving a single instance of the entity specified by {entityDef}
        /// in the persistence store specified by {dataStore} using the Primary Key value passed in {entityId}.
        /// </summary>
        /// <param name="dataStore">Data store to generate command for.</param>
        /// <param name="entityDef">The entity definition metadata.</param>
        public virtual IDbCommand GetSelectCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            // Builds, once per entity type, a SELECT of every loaded column plus the columns of
            // Rapid children. It reads from the entity's table joined to its ancestor tables and
            // Rapid children, filtered on each key column and on the selector column when there is
            // one. The returned command carries one parameter per key with no value; Retrieve sets
            // those by position, so the keys must stay the first parameters.
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            string tableName = entityDef.TableName;

            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;
            FieldDefnCollection loadedColumnFieldDefns = entityDef.LoadedColumns;

            // paramIndex numbers the placeholders while the text is built, and is reset before the
            // parameters are added so both passes produce the same names.
            int paramIndex = 0;

            // Double-checked lookup: the first test avoids taking the lock once the text exists,
            // and the second lets only one of several threads arriving together build it. Without
            // the second test a NameValueCollection.Add under an existing key would store a second
            // value, and the indexer would then return both joined by a comma.
            if (selectSql[entityDef.EntityType.FullName] == null)
            {
                lock (selectSqlSyncLock)
                {
                    if (selectSql[entityDef.EntityType.FullName] == null)
                    {
                        StringBuilder builder = new StringBuilder("SELECT ");

                        for (int x = 0; x < loadedColumnFieldDefns.Length; x++)
                        {
                            // A comma goes before every column except the first.
                            if (x > 0)
                            {
                                builder.Append(", ");
                            }

                            string fieldTableName = tableName;
                            // Stream columns are not read here: NULL AS column keeps a result
                            // column of that name in the row without transferring the binary data,
                            // which GetBinaryColumnDownloadStream can supply instead.
                            if (loadedColumnFieldDefns[x].DataType is StreamDataType)
                            {
                                builder.Append("NULL AS ");
                                builder.Append(dataStore.GetQualifiedName(loadedColumnFieldDefns[x].ColumnName));
                                continue;
                            }

                            // Under OneTablePerType each column lives in the table of the type
                            // that declares it, so it is qualified with that table, which the
                            // ancestor joins below bring into the statement.
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                            {
                                fieldTableName = EntityDefnCache.Get(loadedColumnFieldDefns[x].DeclaringType, true).TableName;
                            }
                            builder.Append(dataStore.GetQualifiedName(fieldTableName, loadedColumnFieldDefns[x].ColumnName));
                        }
                        // Rapid children's columns follow the entity's own, before FROM.
                        if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                        {
                            GenerateOuterJoinColumnNames(dataStore, entityDef, builder, null);
                        }

                        builder.Append(" FROM ");
                        builder.Append(dataStore.GetQualifiedName(tableName));

                        // Each ancestor table is inner joined on equality of every key column, all
                        // compared against the entity's own table. For Manager derived from
                        // Employee derived from Person with key Id this yields FROM Manager INNER
                        // JOIN Employee ON Manager.Id = Employee.Id INNER JOIN Person ON
                        // Manager.Id = Person.Id. A row missing at any level is not returned.
                        if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                        {
                            for (EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
                            {
                                builder.Append(" INNER JOIN ");
                                builder.Append(dataStore.GetQualifiedName(parentDef.TableName));
                                builder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[0].ColumnName));
                                for (int x = 1; x < keyFieldDefns.Length; x++)
                                {
                                    builder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[x].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[x].ColumnName));
                                }
                            }
                        }
                        // Outer joins come after the ancestor inner joins, in the same walk order
                        // as the Rapid column names above.
                        if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                        {
                            GenerateOuterJoinStatements(dataStore, entityDef, builder, null);
                        }

                        builder.Append(" WHERE ");

                        // Key columns are qualified with the entity's table because joined tables
                        // may carry columns of the same name. With keys OrderId and LineNo the
                        // filter reads OrderId = placeholder 0 AND LineNo = placeholder 1.
                        builder.Append(dataStore.GetQualifiedName(tableName, keyFieldDefns[0].ColumnName));
                        builder.AppendFormat(" = {0}", dataStore.GetParameterText(keyFieldDefns[0].ColumnName, paramIndex++));
                        for (int x = 1; x < keyFieldDefns.Length; x++)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(tableName, keyFieldDefns[x].ColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
                        }

                        // An empty SelectorColumnName means no selector. Otherwise rows are also
                        // filtered on that column, whose expected value is the definition's
                        // SelectorFieldValue; its placeholder takes the index after the last key,
                        // 2 in the example above.
                        if (entityDef.SelectorColumnName != string.Empty)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                        }

                        // Once added, the text is never rebuilt, so later changes to this type's
                        // metadata are not picked up by this persister.
                        selectSql.Add(entityDef.EntityType.FullName, builder.ToString());
                    }
                }
            }

            // Reset so the parameter names are generated again as 0, 1, 2 in the same order as the
            // placeholders.
            paramIndex = 0;
            IDbCommand cmd = dataStore.GetCommand(selectSql[entityDef.EntityType.FullName]);
            for (int x = 0; x < keyFieldDefns.Length; x++)
            {
                // Key parameters are added without values; Retrieve sets them by position, which
                // works because they are the first n parameters.
                dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
            }
            if (entityDef.SelectorColumnName != string.Empty)
            {
                // The selector's value is fixed per entity definition, so unlike the keys it is
                // set here, sized by the selector field's data type.
                IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                SetParameterDataType(param, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
            }

            return cmd;
        }

        /// <summary>
        /// Full select: key columns, loaded columns and Rapid joins.
        /// </summary>
        public IDbCommand GetSelectMatchesCommand(IDataStore dataStore, EntityStorageDefn storageDefn, Criteria criteria)
        {
            return GetSelectMatchesCommand(dataStore, storageDefn, criteria, false);
        }

        /// <summary>
        /// This method returns a command object for retrieving a set of instances of entity {entityDef} from 
        /// data store {dataStore} that matching the search criteria specifed in {criteria}.
        /// </summary>
        /// <param name="dataStore">Data store instance for command.</param>
        /// <param name="entityDef">The entity definition metadata.</param>
        /// <param name="criteria">Search criteria to select matching entities.</param>
        /// <param name="keysOnly">True if only keys should be retrieved.</param>
        /// <returns>A instance of IDbCommand ready to retrieve a set of instances of entity {entityDef}.</returns>
        public virtual IDbCommand GetSelectMatchesCommand(IDataStore dataStore, EntityStorageDefn entityDef, Criteria criteria, bool keysOnly)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }

            // Builds, once per entity type and mode, the base SELECT that criteria are later
            // appended to. It selects the key columns, then, unless keysOnly, the loaded columns
            // with the ancestor inner joins and the Rapid outer joins, and adds the selector
            // filter if any. Only this base text is cached; the criteria part changes per call and
            // is added to a copy by ProcessCriteria.
            string tableName = entityDef.TableName;
            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;

            // Key-only and full statements for the same type are cached apart: for a type whose
            // full name is N they sit under N and N_KEYS.
            string cacheKey = entityDef.EntityType.FullName;
            if (keysOnly)
            {
                cacheKey += "_KEYS";
            }

            if (selectMatchesSql[cacheKey] == null)
            {
                lock(selectMatchesSqlSyncLock)
                {
                    if (selectMatchesSql[cacheKey] == null)
                    {
                        StringBuilder builder = new StringBuilder("SELECT ");
                        // Key columns always come first; the callers read them back by column name
                        // to build each row's key.
                        builder.Append(dataStore.GetQualifiedName(tableName, entityDef.KeyDefns[0].ColumnName));
                        for (int x = 1; x < entityDef.KeyDefns.Length; x++)
                        {
                            builder.Append(", ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.KeyDefns[x].ColumnName));
                        }

                        // In keys-only mode nothing else is selected, so neither ancestor nor
                        // Rapid joins are needed.
                        if (!keysOnly)
                        {
                            for (int x = 0; x < entityDef.LoadedColumns.Length; x++)
                            {
                                FieldDefn fieldDefn = entityDef.LoadedColumns[x];

                                builder.Append(", ");
                                string fieldTableName = tableName;
                                if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                                {
                                    fieldTableName = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
                                }
                                builder.Append(dataStore.GetQualifiedName(fieldTableName, fieldDefn.ColumnName));
                            }

                            if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                            {
                                GenerateOuterJoinColumnNames(dataStore, entityDef, builder, null);
                            }
                        }

                        // The trailing space lets a join or WHERE be appended directly.
                        builder.AppendFormat(" FROM {0} ", dataStore.GetQualifiedName(tableName));
                        // Keys live in the entity's own table, so the ancestor joins are only
                        // added when the loaded columns, which may come from ancestor tables, are
                        // selected.
                        if (!keysOnly && entityDef.Inheritance == EntityInheritance.OneTablePerType)
                        {
                            for (EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
                            {
                                builder.Append(" INNER JOIN ");
                                builder.Append(dataStore.GetQualifiedName(parentDef.TableName));
                                builder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[0].ColumnName));
                                for (int x = 1; x < keyFieldDefns.Length; x++)
                                {
                                    builder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[x].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[x].ColumnName));
                                }
                            }
                        }
                        if (!keysOnly)
                        {
                            if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                            {
                                GenerateOuterJoinStatements(dataStore, entityDef, builder, null);
                            }
                        }

                        // The selector placeholder is numbered 0, the same index
                        // AddCommandParameters uses when it adds the selector parameter.
                        if (entityDef.SelectorColumnName != string.Empty)
                        {
                            builder.Append(" WHERE ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, 0));
                        }

                        selectMatchesSql.Add(cacheKey, builder.ToString());
                    }
                }
            }

            // Read outside the lock; once added the value does not change.
            string sql = selectMatchesSql[cacheKey];

            // ProcessCriteria works on a copy, so the cached base text stays free of any one
            // call's criteria.
            IDbCommand cmd = dataStore.GetCommand(ProcessCriteria(dataStore, criteria, sql));
            // Adds the selector parameter with its value and the criteria's parameters; callers
            // then set the criteria values through SetCommandParameters.
            AddCommandParameters(cmd, dataStore, criteria);

            return cmd;
        }

        /// <summary>
        /// This method returns a command object for retrieving the number of instances of entity {entityDef} from 
        /// data store {dataStore} that matching the search criteria specifed in {criteria}.
        /// </summary>
        /// <param name="dataStore">Data store instance for command.</param>
        /// <param name="entityDef">The entity definition metadata.</param>
        /// <param name="criteria">Search criteria to select matching entities.</param>
        /// <returns>A instance of IDbCommand ready to retrieve the number of instances of entity {entityDef}.</returns>
        public virtual IDbCommand GetSelectMatchesCountCommand(IDataStore dataStore, EntityStorageDefn entityDef, Criteria criteria)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }

            // Builds and caches a SELECT COUNT(*) over the entity's table, its ancestor joins and
            // the selector filter; criteria are appended per call as in GetSelectMatchesCommand.
            FieldDefnCollection keyDefns = entityDef.KeyDefns;
            string tableName = entityDef.TableName;

            if (selectMatchesCountSql[entityDef.EntityType.FullName] == null)
            {
                lock(selectMatchesCountSqlSyncLock)
                {
                    if (selectMatchesCountSql[entityDef.EntityType.FullName] == null)
                    {
                        // No columns and no Rapid outer joins are selected, so the count is one
                        // per row of the entity's table that has a row in every ancestor table and
                        // passes the filters.
                        StringBuilder builder = new StringBuilder("SELECT COUNT(*) ");

                        builder.AppendFormat(" FROM {0} ", dataStore.GetQualifiedName(tableName));
                        if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                        {
                            for (EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
                            {
                                builder.Append(" INNER JOIN ");
                                builder.Append(dataStore.GetQualifiedName(parentDef.TableName));
                                builder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(tableName, keyDefns[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyDefns[0].ColumnName));
                                for (int x = 1; x < keyDefns.Length; x++)
                                {
                                    builder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(tableName, keyDefns[x].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyDefns[x].ColumnName));
                                }
                            }
                        }

                        // Same selector filter at index 0 as the matches query, so
                        // AddCommandParameters fits both.
                        if (entityDef.SelectorColumnName != string.Empty)
                        {
                            builder.Append(" WHERE ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, 0));
                        }

                        selectMatchesCountSql.Add(entityDef.EntityType.FullName, builder.ToString());
                    }
                }
            }

            string sql = selectMatchesCountSql[entityDef.EntityType.FullName];

            // Criteria are appended to a copy and parameters added exactly as for the matches
            // query.
            IDbCommand cmd = dataStore.GetCommand(ProcessCriteria(dataStore, criteria, sql));
            AddCommandParameters(cmd, dataStore, criteria);

            return cmd;
        }

        /// <summary>
        /// This method returns a command object for performing an SQL INSERT command for an instance of entity entityDef
        /// in data store dataStore.
        /// </summary>
        /// <param name="dataStore">Data store instance for command.</param>
        /// <param name="entityDef">The entity definition metadata.</param>
        /// <returns>An instance of IDbCommand ready to persist a instance of entity {entityDef}.</returns>
        public virtual IDbCommand GetInsertCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            // Builds and caches, per entity type, an INSERT into this level's table only. It lists
            // the key columns the caller supplies, the saved columns declared at this level, and
            // the timestamp column when the store doesn't fill it. The command then gets a
            // parameter for every key, every saved field and every repository-generated identity
            // field, in the order Persist reads them by position.
            string tableName = entityDef.TableName;
            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;
            FieldDefnCollection savedColumnFieldDefns = entityDef.SavedColumns;
            FieldDefnCollection allFieldDefns = entityDef.FieldDefns;
            Type entityType = entityDef.EntityType;

            // paramIndex numbers the VALUES placeholders; it stays 0 while the column list is
            // written.
            int paramIndex = 0;
            // colIndex counts columns already written, to decide where a comma is needed.
            int colIndex = 0;

            if (insertSql[entityType.FullName] == null)
            {
                lock (insertSqlSyncLock)
                {
                    if (insertSql[entityType.FullName] == null)
                    {
                        StringBuilder builder = new StringBuilder("INSERT INTO ");

                        builder.Append(dataStore.GetQualifiedName(tableName));
                        builder.Append(" ( ");

                        FieldDefn fieldDefn = keyFieldDefns[0];
                        // A key is left out of the column list when it is an identity generated by
                        // the repository, unless its type is GUID. So an int identity Id generated
                        // in the repository is omitted, a GUID identity is kept, and an identity
                        // generated elsewhere is kept.
                        if (!fieldDefn.IsIdentity || fieldDefn.IdGenerationLocation != IdentityGenerationLocation.Repository || fieldDefn.DataType.GetType() == typeof(GuidDataType))
                        {
                            colIndex++;
                            builder.Append(dataStore.GetQualifiedName(fieldDefn.ColumnName));
                        }
                        for (int x = 1; x < keyFieldDefns.Length; x++)
                        {
                            fieldDefn = keyFieldDefns[x];
                            if (!fieldDefn.IsIdentity || fieldDefn.IdGenerationLocation != IdentityGenerationLocation.Repository || fieldDefn.DataType.GetType() == typeof(GuidDataType))
                            {
                                // The first key may have been omitted, so the comma depends on
                                // colIndex rather than on x.
                                if (colIndex > 0)
                                {
                                    builder.Append(", ");
                                }
                                colIndex++;
                                builder.Append(dataStore.GetQualifiedName(fieldDefn.ColumnName));
                            }
                        }
                        for (int x = 0; x < savedColumnFieldDefns.Length; x++)
                        {
                            // Under OneTablePerType only the columns declared by this exact type
                            // belong to this table; ancestor levels are inserted by Persist's
                            // earlier recursive calls.
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != savedColumnFieldDefns[x].DeclaringType)
                                continue;

                            // When the store takes binary streams separately, stream columns are
                            // left out here and Persist uploads them after the row exists.
                            if (savedColumnFieldDefns[x].DataType is StreamDataType &&
                                dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                                continue;

                            if (colIndex > 0)
                            {
                                builder.Append(", ");
                            }
                            colIndex++;
                            builder.Append(dataStore.GetQualifiedName(savedColumnFieldDefns[x].ColumnName));
                        }
                        // With timestamp versioning and no store-maintained timestamp, the version
                        // column is filled by GetTimestampFunction() instead of a parameter. The
                        // comma before it assumes at least one column has been written.
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp)
                        {
                            if (!dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                            {
                                builder.Append(", ");
                                builder.Append(dataStore.GetQualifiedName(entityDef.VersionFieldDefns[0].ColumnName));
                            }
                        }
                        // Counting restarts for the VALUES list.
                        colIndex = 0;


                        fieldDefn = keyFieldDefns[0];
                        builder.Append(" ) ");
                        builder.Append(" VALUES ( ");
                        // Same test as in the column list, so each value lines up with its column.
                        if (!fieldDefn.IsIdentity || fieldDefn.IdGenerationLocation != IdentityGenerationLocation.Repository || fieldDefn.DataType.GetType() == typeof(GuidDataType))
                        {
                            colIndex++;
                            builder.Append(dataStore.GetParameterText(keyFieldDefns[0].ColumnName, paramIndex++));
                        }
                        else
                        {
                            // An omitted key still uses up its index, because a parameter is added
                            // for every key below. With keys Id (repository identity, int) and
                            // Region, VALUES starts with the Region placeholder at index 1, and
                            // the parameter for Id at index 0 has no placeholder.
                            paramIndex++;
                        }
                        for (int x = 1; x < keyFieldDefns.Length; x++)
                        {
                            fieldDefn = keyFieldDefns[x];
                            if (!fieldDefn.IsIdentity || fieldDefn.IdGenerationLocation != IdentityGenerationLocation.Repository || fieldDefn.DataType.GetType() == typeof(GuidDataType))
                            {
                                if (colIndex > 0)
                                {
                                    builder.Append(", ");
                                }
                                colIndex++;
                                builder.Append(dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
                            }
                            else
                            {
                                paramIndex++;
                            }
                        }
                        for (int x = 0; x < savedColumnFieldDefns.Length; x++)
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != savedColumnFieldDefns[x].DeclaringType)
                            {
                                // Columns declared by another type in OneTablePerType use up no
                                // index, as in the parameters added below.
                                continue;
                            }
                            // Skipped stream columns use no index, matching the parameter loop
                            // below.
                            if (savedColumnFieldDefns[x].DataType is StreamDataType &&
                                dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                                continue;

                            if (colIndex > 0)
                            {
                                builder.Append(", ");
                            }
                            colIndex++;
                            builder.Append(dataStore.GetParameterText(savedColumnFieldDefns[x].ColumnName, paramIndex++));
                        }
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp)
                        {
                            if (!dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                            {
                                builder.Append(", ");
                                // The function text goes in literally, in the same position as the
                                // column added above.
                                builder.Append(GetTimestampFunction());
                            }
                        }
                        builder.Append(" )");

                        // Cached once per type; later calls only rebuild the parameter list.
                        insertSql.Add(entityType.FullName, builder.ToString());
                    }
                }
            }

            // Parameters are regenerated from index 0 in the same order as the placeholders.
            paramIndex = 0;
            IDbCommand cmd = dataStore.GetCommand(insertSql[entityType.FullName]);
            // Every key gets a parameter, including omitted identity keys; Persist reads keys from
            // positions 0 to n-1 and turns the identity ones into output parameters or removes
            // them.
            for (int x = 0; x < keyFieldDefns.Length; x++)
            {
                dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
            }
            // The remaining parameters follow FieldDefns order, the order Persist walks to fill
            // them.
            for (int x = 0; x < allFieldDefns.Length; x++)
            {
                if (allFieldDefns[x].IsSaved)
                {
                    // Same filter as the column list: only this level's fields under
                    // OneTablePerType.
                    if (entityDef.Inheritance != EntityInheritance.OneTablePerType || entityType == allFieldDefns[x].DeclaringType)
                    {
                        // Stream fields handled by separate upload take no index here, as in the
                        // VALUES list.
                        if (allFieldDefns[x].DataType is StreamDataType &&
                            dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                            continue;
                        dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(allFieldDefns[x].ColumnName, paramIndex++));
                    }
                }
                else if (allFieldDefns[x].IsIdentity && allFieldDefns[x].IdGenerationLocation == IdentityGenerationLocation.Repository)
                {
                    dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(allFieldDefns[x].ColumnName, paramIndex++));
                }
            }
            return cmd;
        }

        /// <summary>
        /// This method returns the SQL function needed to retrieve the UniqueIdentifier value for a record just inserted.
        /// </summary>
        /// <param name="dataStore">The dataStore instance being used.</param>
        /// <param name="paramName">The parameter name of the field being retrieved.</param>
        /// <param name="field">The field definition metadata for the field being retrieved.</param>
        /// <returns>SQL Text of the command used to retrieve the UniqueIdentifier value.</returns>
        public abstract string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field);

        /// <summary>
        /// This method returns the SQL function needed to retrieve a RowGuid value for a record just inserted.
        /// </summary>
        /// <param name="dataStore">The dataStore instance being used.</param>
        /// <param name="paramName">The parameter name of the field being retrieved.</param>
        /// <param name="field">The field definition metadata for the field being retrieved.</param>
        /// <returns>SQL Text of the command used to retrieve the UniqueIdentifier value.</returns>
        public abstract string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field);
        
        /// <summary>
        /// This method returns the SQL function needed to retrieve a TimeStamp value for a record just inserted or updated.
        /// </summary>
        /// <param name="dataStore">The dataStore instance being used.</param>
        /// <param name="paramName">The parameter name of the field being retrieved.</param>
        /// <param name="field">The field definition metadata for the field being retrieved.</param>
        /// <param name="entityDefn">The entity storage definition metadata.</param>
        /// <param name="paramIndex">The index of the parameter.</param>
        /// <returns>SQL Text of the command used to retrieve the TimeStamp value.</returns>
        public abstract string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex);

        /// <summary>
        /// This method returns the native data store's concurrency control column function.
        /// </summary>
        public abstract string GetTimestampFunction();


        protected virtual IDbCommand GetUpdateCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            // Builds and caches, per entity type, an UPDATE of this level's table. It writes a SET
            // term for each saved column that passes the declaring-type walk below, the timestamp
            // term when needed, and a WHERE on the keys, the selector and each version field.
            // Parameters are added in that same order: saved columns, keys, selector, version
            // fields.
            string tableName = entityDef.TableName;
            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;
            FieldDefnCollection savedColumnFieldDefns = entityDef.SavedColumns;
            FieldDefnCollection versionFieldDefns = entityDef.VersionFieldDefns;
            Type entityType = entityDef.EntityType;

            int paramIndex = 0;

            if (updateSql[entityType.FullName] == null)
            {
                lock (updateSqlSyncLock)
                {
                    if (updateSql[entityType.FullName] == null)
                    {
                        StringBuilder builder = new StringBuilder("UPDATE ");

                        builder.Append(dataStore.GetQualifiedName(tableName));
                        builder.Append(" SET ");
                        Type curType = entityType;
                        int colIndex = 0;
                        // For each saved column the inner loop climbs from the entity type toward
                        // Entity, looking for the column's declaring type.
                        for (int x = 0; x < savedColumnFieldDefns.Length; x++)
                        {
                            curType = entityType;
                            // Under OneTablePerType the first pass already matches, so every saved
                            // column is written. Otherwise a column is kept only if it is declared
                            // by the entity type or one of its base types below Entity; a column
                            // that matches nowhere gets no term and no index.
                            while (curType != typeof(Entity))
                            {
                                if (entityDef.Inheritance == EntityInheritance.OneTablePerType || curType == savedColumnFieldDefns[x].DeclaringType)
                                {
                                    // break leaves the climb for stream columns uploaded
                                    // separately, with no term and no index.
                                    if (savedColumnFieldDefns[x].DataType is StreamDataType &&
                                        dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                                        break;

                                    if (colIndex > 0)
                                    {
                                        builder.Append(", ");
                                    }
                                    builder.Append(dataStore.GetQualifiedName(savedColumnFieldDefns[x].ColumnName));
                                    builder.AppendFormat(" = {0}", dataStore.GetParameterText(savedColumnFieldDefns[x].ColumnName, paramIndex++));
                                    colIndex++;
                                    break;
                                }
                                curType = curType.BaseType;
                            }
                        }
                        // The store doesn't maintain the timestamp, so it is set to the native
                        // timestamp function on every update. The comma assumes at least one SET
                        // term.
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp)
                        {
                            if (!dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                            {
                                builder.Append(", ");
                                builder.Append(dataStore.GetQualifiedName(versionFieldDefns[0].ColumnName));
                                builder.AppendFormat(" = {0}", GetTimestampFunction());
                            }
                        }

                        // Key columns are not table-qualified here, as an UPDATE names one table;
                        // their placeholders continue the numbering after the SET terms.
                        builder.AppendFormat(" WHERE " + dataStore.GetQualifiedName(keyFieldDefns[0].ColumnName) + " = {0}", dataStore.GetParameterText(keyFieldDefns[0].ColumnName, paramIndex++));
                        for (int x = 1; x < keyFieldDefns.Length; x++)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(keyFieldDefns[x].ColumnName));
                            builder.AppendFormat(" = {0}", dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));

                        }

                        // The selector is table-qualified and numbered after the keys.
                        if (entityDef.SelectorColumnName != string.Empty)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                        }

                        // Each version field must still hold the value Persist supplies, the one
                        // read earlier, or no row matches; Persist then sees zero rows and throws
                        // ConcurrencyException. With 3 saved columns, key Id and version field
                        // Ver, the placeholders are 0 to 2 for SET, 3 for Id and 4 for Ver.
                        for (int x = 0; x < versionFieldDefns.Length; x++)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(versionFieldDefns[x].ColumnName));
                            builder.AppendFormat(" = {0}", dataStore.GetParameterText(versionFieldDefns[x].ColumnName, paramIndex++));
                        }

                        updateSql.Add(entityType.FullName, builder.ToString());
                    }
                }
            }

            // The parameter pass repeats the same climb and filters, so names and positions match
            // the placeholders.
            paramIndex = 0;
            IDbCommand cmd = dataStore.GetCommand(updateSql[entityType.FullName]);
            for (int x = 0; x < savedColumnFieldDefns.Length; x++)
            {
                Type curType = entityType;
                while (curType != typeof(Entity))
                {
                    if (entityDef.Inheritance == EntityInheritance.OneTablePerType || curType == savedColumnFieldDefns[x].DeclaringType)
                    {
                        if (savedColumnFieldDefns[x].DataType is StreamDataType &&
                            dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                            break;


                        dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(savedColumnFieldDefns[x].ColumnName, paramIndex++));
                        break;
                    }
                    curType = curType.BaseType;
                }
            }
            // Keys follow the saved columns, where Persist expects them.
            for (int x = 0; x < keyFieldDefns.Length; x++)
            {
                dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
            }

            // The selector value is fixed per definition and set here.
            if (entityDef.SelectorColumnName != string.Empty)
            {
                IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                SetParameterDataType(param, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
            }

            // Version parameters go last, without values.
            for (int x = 0; x < versionFieldDefns.Length; x++)
            {
                dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(versionFieldDefns[x].ColumnName, paramIndex++));
            }
            return cmd;
        }

        /// <summary>
        /// This method returns a command object to perform a SQL DELETE on the table associated with entityDef
        /// for an instance whose key values are specified in the values in the entityKeySet {entityKeySet} parameter.
        /// </summary>
        /// <param name="dataStore">Data store instance for command.</param>
        /// <param name="entityDef">The entity definition metadata.</param>
        /// <returns>An instance of IDbCommand ready to delete an instance of entity {entityDef}.</returns>
        public virtual IDbCommand GetDeleteCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            // Builds and caches a DELETE against this level's table only, filtered on every key
            // and the selector; Delete walks the ancestors itself.
            string tableName = entityDef.TableName;
            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;
            FieldDefnCollection savedColumnFieldDefns = entityDef.SavedColumns;

            int paramIndex = 0;

            if (deleteSql[entityDef.EntityType.FullName] == null)
            {
                lock (deleteSqlSyncLock)
                {
                    if (deleteSql[entityDef.EntityType.FullName] == null)
                    {
                        // First key at placeholder 0; the remaining keys follow at 1, 2 and so on.
                        StringBuilder builder = new StringBuilder(
                            string.Format("DELETE FROM {0} WHERE {1} = {2}",
                                            dataStore.GetQualifiedName(tableName),
                                            dataStore.GetQualifiedName(tableName, keyFieldDefns[0].ColumnName),
                                            dataStore.GetParameterText(keyFieldDefns[0].ColumnName, paramIndex++)
                                         )
                        );
                        for (int x = 1; x < keyFieldDefns.Length; x++)
                        {
                            builder.Append(
                                string.Format(" AND {0} = {1}",
                                                dataStore.GetQualifiedName(tableName, keyFieldDefns[x].ColumnName),
                                                dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++)
                                             )
                            );
                        }

                        // Selector last, as in the other statements.
                        if (entityDef.SelectorColumnName != string.Empty)
                        {
                            builder.Append(" AND ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                        }


                        deleteSql.Add(entityDef.EntityType.FullName, builder.ToString());
                    }
                }
            }

            // Key parameters take positions 0 to n-1 and are filled by Delete.
            paramIndex = 0;
            IDbCommand cmd = dataStore.GetCommand(deleteSql[entityDef.EntityType.FullName]);
            for (int x = 0; x < keyFieldDefns.Length; x++)
            {
                dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(keyFieldDefns[x].ColumnName, paramIndex++));
            }

            if (entityDef.SelectorColumnName != string.Empty)
            {
                // The selector value is fixed per definition and set here.
                IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                SetParameterDataType(param, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
            }
            

            return cmd;
        }


        /// <summary>
        /// Creates an ADO.NET command object for retrieving child collections for a single instance of the a entity type in the 
        /// persistence store specified by {dataStore} using the Primary Key value passed in {colKeySet}.
        /// </summary>
        /// <param name="dataStore">Data store instance.</param>
        /// <param name="childCollectionDefn">The child collection definition metadata.</param>
        /// <param name="parentEntity">Specifies the instance of the entity type to retrieve collections for.</param>
        /// <returns>A instance of ADO.NET command to retrieve the child collection.</returns>
        protected internal virtual IDbCommand GetChildCollectionCommand(IDataStore dataStore, ChildCollectionDefn childCollectionDefn, Entity parentEntity)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (childCollectionDefn == null)
            {
                throw new ArgumentNullException("childCollectionDefn");
            }
            if (parentEntity == null)
            {
                throw new ArgumentNullException("parentEntity");
            }

            // Builds the SELECT that loads one child collection of one parent. It selects the
            // child's key and loaded columns with its ancestor and Rapid joins, then either joins
            // through an associate table (many-to-many) or filters on the child's own foreign key
            // columns. Unlike the other builders it also fills the parameter values, taking them
            // from the parent instance.
            int paramIndex = 0;

            // The key combines parent type, child type and collection member, because one child
            // type can be reached through several collections whose join columns differ;
            // collections Lines and ReturnedLines of one Order type, both of OrderLine, get two
            // entries.
            string cmdKey = parentEntity.GetType().FullName + childCollectionDefn.ChildType.FullName + childCollectionDefn.ParentMember.Name;

            // entityDef is the child's definition here, not the parent's.
            EntityStorageDefn entityDef = EntityDefnCache.Get(childCollectionDefn.ChildType);
            string tableName = entityDef.TableName;
            FieldDefnCollection keyFieldDefns = entityDef.KeyDefns;
            

            if (getChildCollectionsSql[cmdKey] == null)
            {
                lock (getChildCollectionsSqlSyncLock)
                {
                    if (getChildCollectionsSql[cmdKey] == null)
                    {
                        StringBuilder builder = new StringBuilder("SELECT ");
                        builder.Append(dataStore.GetQualifiedName(tableName, entityDef.KeyDefns[0].ColumnName));
                        for (int x = 1; x < entityDef.KeyDefns.Length; x++)
                        {
                            builder.Append(", ");
                            builder.Append(dataStore.GetQualifiedName(tableName, entityDef.KeyDefns[x].ColumnName));
                        }

                        // Each loaded column is qualified by the table of its declaring type,
                        // whatever the inheritance mode.
                        foreach (FieldDefn fieldDefn in entityDef.LoadedColumns)
                        {
                            builder.Append(", ");
                            builder.Append(dataStore.GetQualifiedName(EntityDefnCache.Get(fieldDefn.DeclaringType).TableName, fieldDefn.ColumnName));
                        }

                        if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                        {
                            GenerateOuterJoinColumnNames(dataStore, entityDef, builder, null);
                        }

                        builder.Append(" FROM ");
                        // Rows come from the collection's ChildTableName.
                        builder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName));
                        if (entityDef.Inheritance == EntityInheritance.OneTablePerType)
                        {
                            // Ancestor joins compare the child's keys through tableName, the child
                            // definition's table.
                            for (EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
                            {
                                builder.Append(" INNER JOIN ");
                                builder.Append(dataStore.GetQualifiedName(parentDef.TableName));
                                builder.AppendFormat(" ON {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[0].ColumnName));
                                for (int x = 1; x < keyFieldDefns.Length; x++)
                                {
                                    builder.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(tableName, keyFieldDefns[x].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keyFieldDefns[x].ColumnName));
                                }
                            }
                        }
                        if (entityDef.HasChildJoins() || entityDef.HasCollectionJoins())
                        {
                            GenerateOuterJoinStatements(dataStore, entityDef, builder, null);
                        }
                        // Many-to-many: the associate table is inner joined to the child table
                        // pair by pair (AssociateKeyChildFieldDefns against ChildKeyFieldDefns),
                        // and the WHERE matches the associate's parent columns to the parent's key
                        // values. For Student and Course linked by Enrollment this gives FROM
                        // Course INNER JOIN Enrollment ON Enrollment.CourseId = Course.Id WHERE
                        // Enrollment.StudentId = placeholder 0.
                        if (childCollectionDefn.IsManyToMany)
                        {
                            builder.Append(" INNER JOIN " + dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName));
                            builder.Append(" ON ");

                            builder.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyChildFieldDefns[0].ColumnName));
                            builder.Append(" = ");
                            builder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
                            for (int x = 1; x < childCollectionDefn.AssociateKeyChildFieldDefns.Length; x++)
                            {
                                builder.Append(" AND ");
                                builder.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyChildFieldDefns[x].ColumnName));
                                builder.Append(" = ");
                                builder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[x].ColumnName));
                            }

                            builder.Append(" WHERE ");
                            builder.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyParentFieldDefns[0].ColumnName));
                            builder.Append(" = ");
                            // Placeholders are named after the parent key columns, because their
                            // values come from the parent's members.
                            builder.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[0].ColumnName, paramIndex++));
                            for (int x = 1; x < childCollectionDefn.ParentKeyFieldDefns.Length; x++)
                            {
                                builder.Append(" AND ");
                                builder.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyParentFieldDefns[x].ColumnName));
                                builder.Append(" = ");
                                builder.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[x].ColumnName, paramIndex++));
                            }

                            // The child's selector follows the parent key placeholders.
                            if (entityDef.SelectorColumnName != string.Empty)
                            {
                                builder.Append(" AND ");
                                builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                                builder.Append(" = ");
                                builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                            }
                        }
                        else
                        {
                            // One-to-many: the child's foreign key columns (ChildKeyFieldDefns)
                            // are matched to the parent's key values pair by pair. Order with key
                            // Id and OrderLine with OrderId gives WHERE OrderLine.OrderId = a
                            // placeholder named after Id at index 0.
                            builder.Append(" WHERE ");

                            builder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
                            builder.Append(" = ");

                            builder.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[0].ColumnName, paramIndex++));
                            for (int x = 1; x < childCollectionDefn.ChildKeyFieldDefns.Length; x++)
                            {
                                builder.Append(" AND ");
                                builder.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[x].ColumnName));
                                builder.Append(" = ");
                                builder.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[x].ColumnName, paramIndex++));
                            }

                            if (entityDef.SelectorColumnName != string.Empty)
                            {
                                builder.Append(" AND ");
                                builder.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
                                builder.Append(" = ");
                                builder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                            }
                        }

                        // Cached under the composite key; later calls only build parameters.
                        getChildCollectionsSql.Add(cmdKey, builder.ToString());
                    }
                }
            }

            // The text is shared; parameters and their values are per parent instance.
            IDbCommand cmd = dataStore.GetCommand(getChildCollectionsSql[cmdKey]);

            EntityDefnCache.Get(parentEntity.GetType());

            paramIndex = 0;

            // The parameter loops are sized exactly like the WHERE loops: by ParentKeyFieldDefns
            // for many-to-many, by ChildKeyFieldDefns otherwise, with names from the parent key
            // columns in both cases.
            if (childCollectionDefn.IsManyToMany)
            {
                for (int x = 0; x < childCollectionDefn.ParentKeyFieldDefns.Length; x++)
                {
                    FieldDefn field = childCollectionDefn.ParentKeyFieldDefns[x];
                    // Value read from the parent's key member by reflection.
                    object val = field.Member.GetValue(parentEntity);
                    IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(field.ColumnName, paramIndex++));
                    SetParameterDataType(param, field, val);
                }
            }
            else
            {
                for (int x = 0; x < childCollectionDefn.ChildKeyFieldDefns.Length; x++)
                {
                    FieldDefn childField = childCollectionDefn.ChildKeyFieldDefns[x];
                    FieldDefn field = childCollectionDefn.ParentKeyFieldDefns[x];
                    object val = field.Member.GetValue(parentEntity);
                    IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(field.ColumnName, paramIndex++));
                    SetParameterDataType(param, field, val);
                }
            }

            // The selector parameter comes after the key parameters, matching its placeholder
            // index.
            if (entityDef.SelectorColumnName != string.Empty)
            {
                IDbDataParameter param = dataStore.AddCommandParameter(cmd, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                SetParameterDataType(param, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
            }

            return cmd;
        }

        /// <summary>
        /// Implemented per dialect: rewrites queryCommand so it returns only rows startRow to
        /// endRow, both 1-based and inclusive as RetrieveMatches computes them.
        /// </summary>
        public abstract void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow);

        /// <summary>
        /// Returns the base SQL with the criteria appended: join text, then the filter introduced
        /// by WHERE or AND, then ORDER BY. Criteria placeholders are numbered from 0 through
        /// paramIndex, as the parameters added by AddCommandParameters and filled by
        /// SetCommandParameters are. Empty criteria add no filter but may still add ORDER BY.
        /// </summary>
        protected virtual string ProcessCriteria(IDataStore dataStore, Criteria criteria, string sql)
        {
            StringBuilder builder = new StringBuilder(sql);
            int paramIndex = 0;

            if (!criteria.IsEmpty)
            {
                // Join text goes straight after the base statement, before the filter.
                if (criteria.IsJoin)
                {
                    builder.Append(criteria.GetJoinString(dataStore));
                }
                // The SQL may already filter on the selector column of a type-based mapping.
                builder.Append(sql.IndexOf(" WHERE ") == -1 ? " WHERE " : " AND ");
                builder.Append(criteria.GetCriteriaString(dataStore, ref paramIndex));
            }

            // ORDER BY is appended whether or not there is a filter.
            if (criteria.HasOrderBy)
            {
                builder.Append(" ORDER BY " + criteria.GetOrderBy(dataStore));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Adds the selector parameter, with its value, and the criteria's parameters to a command
        /// built from ProcessCriteria text. The definition comes from criteria.EntityType, which
        /// the retrieval methods here also use to pick the definition passed to the builders.
        /// </summary>
        protected void AddCommandParameters(IDbCommand command, IDataStore dataStore, Criteria criteria)
        {
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            int paramIndex = 0;

            if (entityDefn.SelectorColumnName != string.Empty)
            {
                // The selector parameter is named with index 0, as in the SQL; the criteria's own
                // parameters are numbered from 0 too, as ProcessCriteria and FillParameters number them.
                IDbDataParameter param = dataStore.AddCommandParameter(command, dataStore.GetParameterText(entityDefn.SelectorColumnName, 0));
                SetParameterDataType(param, entityDefn.FieldDefns[entityDefn.SelectorFieldName], entityDefn.SelectorFieldValue);
            }
            
            // Empty criteria contribute no parameters.
            if (!criteria.IsEmpty)
            {
                criteria.AddParameters(dataStore, command, ref paramIndex);
            }
        }

        /// <summary>
        /// Binds the command to the context's connection, and to its transaction only when one is
        /// present.
        /// </summary>
        protected void SetCommandProperties(IDbCommand command, ITxnContext txnContext)
        {
            command.Connection = txnContext.Connection;
            if (txnContext.Transaction != null)
            {
                command.Transaction = txnContext.Transaction;
            }
        }

        /// <summary>
        /// Convenience overload that uses the field's data type.
        /// </summary>
        public void SetParameterDataType(IDbDataParameter param, FieldDefn field, object data)
        {
            SetParameterDataType(param, field.DataType, data);
        }

        /// <summary>
        /// Sets Size only for a positive StorageLength, for example 50 for a 50-character column;
        /// at 0 or with no data type the provider's default size stays. The value is assigned as
        /// given, so callers convert to storage form first. Virtual, so a dialect can set
        /// provider-specific types here.
        /// </summary>
        public virtual void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
        {
            if (dataType != null && dataType.StorageLength > 0)
            {
                param.Size = dataType.StorageLength;
            }

            param.Value = data;
        }

        /// <summary>
        /// Sets the values of the criteria parameters created by AddCommandParameters, numbering
        /// from 0 as they were named.
        /// </summary>
        private void SetCommandParameters(IDataStore dataStore, IDbCommand command, Criteria criteria)
        {
            int paramIndex = 0;
            criteria.FillParameters(dataStore, command, ref paramIndex);
        }

        #region IEntityPersister implementation

        /// <summary>
        /// Retrieves a instance of the entity type specified by {entityType} with a key of entityId from the data store {dataStore}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="entityId">The primary key of the instance to retrieve.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        /// <returns>A instance of entity type {entityType} with primary key of entityId.</returns>
        public T Retrieve<T>(ITxnContext txnContext, object appContext, object entityId, int maxDepth, int currentDepth) where T : Entity
        {
            // Returns null when no row is found, since the cast passes null through; an entity not
            // assignable to T makes the cast throw.
            return (T)Retrieve(txnContext, appContext, typeof(T), entityId, maxDepth, currentDepth);
        }

        /// <summary>
        /// Retrieves a instance of the entity type specified by {entityType} with a key of entityId from the data store {dataStore}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="entityType">The type of the entity instance to retrieve.</param>
        /// <param name="entityId">The primary key of the instance to retrieve.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        /// <returns>A instance of entity type {entityType} with primary key of entityId.</returns>
        public Entity Retrieve(ITxnContext txnContext, object appContext, Type entityType, object entityId, int maxDepth, int currentDepth)
        {
            IdentityMap identityMap;
            // A caller's IdentityMap is shared so a graph loaded in one call reuses instances;
            // anything else gets a fresh map for this call only.
            if (appContext is IdentityMap)
            {
                identityMap = (IdentityMap)appContext;
            }
            else
            {
                identityMap = new IdentityMap();
            }

            // An instance already in the map is returned as is, without a query or any child
            // loading.
            if (identityMap.ContainsKey(entityType, entityId))
            {
                return (Entity)identityMap.GetItem(entityType, entityId);
            }

            EntityStorageDefn entityDefn = EntityDefnCache.Get(entityType);
            Entity retrievedEntry;

            // The definition's factory builds the instance when there is one; otherwise a compiled
            // constructor call for entityType does.
            if (entityDefn.Factory == null)
                retrievedEntry = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(entityType).Invoke();
            else
                retrievedEntry = entityDefn.Factory.Build();



            // Id and the not-new flag are set before population, marking the entity as one that
            // exists in the store.
            retrievedEntry.SetId(entityId);
            retrievedEntry.SetIsNew(false);

            Dictionary<string, object> data = null;
            // The cache is asked only when caching is on and the type isn't marked
            // CachingBehavior.None; a miss leaves data null.
            if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
            {
                data = CacheManager.Instance.Get(entityType, entityId);
            }

            // A cache hit fills the entity from stored data, and no query runs.
            if (data != null)
            {
                entityDefn.PopulateEntity(data, retrievedEntry);
                TraceCacheHit(entityType, "Retrieve");
            }
            else
            {
                IDbCommand cmd = GetSelectCommand(txnContext.DataStore, entityDefn);
                SetCommandProperties(cmd, txnContext);

                // An array id supplies one value per key, in key order, to parameters 0 to n-1; a
                // scalar id fills parameter 0 only. For the id {7, "EU"} parameter 0 gets 7 and
                // parameter 1 gets "EU", each sized by its key's data type.
                if (entityId.GetType().IsArray)
                {
                    object[] id = (object[])entityId;
                    for (int x = 0; x < id.Length; x++)
                    {
                        IDbDataParameter param = (IDbDataParameter)cmd.Parameters[x];
                        SetParameterDataType(param, entityDefn.KeyDefns[x], id[x]);
                    }
                }
                else
                {
                    IDbDataParameter param = (IDbDataParameter)cmd.Parameters[0];
                    SetParameterDataType(param, entityDefn.KeyDefns[0], entityId);
                }

                // Tracing needs both the broker's flag and a build with the TRACE symbol.
                if (txnContext.Broker.TraceCommands) TraceCommand(entityType, "Retrieve", cmd);

                IDataReader reader = cmd.ExecuteReader();
                try
                {
                    // No row: null is returned, the new instance is dropped without entering the
                    // identity map or the cache, and the finally block still closes the reader.
                    if (!reader.Read()) return null;

                    // Fills the entity from the single row, passing the identity map along for
                    // nested loading.
                    entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, false, maxDepth, currentDepth, identityMap);
                }
                finally
                {
                    reader.Close();
                }
            }

            // add it to the identity map early (before we populate the children)
            // to avoid getting stuck in an infinite loop
            identityMap.AddItem(entityType, entityId, retrievedEntry);

            // Children are loaded after the reader is closed, so their queries run with no reader
            // of this command still open.
            RetrieveChildEntities(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);
            RetrieveChildCollections(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);

            // Written to the cache only when the entity's data didn't come from it.
            if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
            {
                if (!retrievedEntry.FromCache)
                {
                    CacheManager.Instance.Set(entityType, entityId, entityDefn.GetEntityData(retrievedEntry));
                }
            }
            return retrievedEntry;
        }

        /// <summary>
        /// Retrieves all the instances of the entity type described by the characteristics of the criteria object {criteria}.
        /// The entities will be populated with the amount of depth as specified in {maxDepth} and use {appContext} for the 
        /// current application context (defines the scope of pessimistic concurrency if being used).
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        public IEntitySet RetrieveMatches(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth)
        {
            // Runs the criteria query, builds one entity per row while reusing identity-map
            // instances, and loads children for all of them once the reader is closed. Returns an
            // IEntitySet of criteria.EntityType; no rows give an empty set.
            IdentityMap identityMap;
            if (appContext is IdentityMap)
            {
                identityMap = (IdentityMap)appContext;
            }
            else
            {
                identityMap = new IdentityMap();
            }

            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            // The builder creates the parameters; SetCommandParameters then gives the criteria
            // parameters their values.
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType, "RetrieveMatches", cmd);

            // Paging applies only for PageNumber above 0. Page 3 of size 20 gives startRow 60 - 20
            // + 1 = 41 and endRow 60, which the dialect's PrepareCommandForPaging turns into its
            // own syntax.
            if (criteria.PageNumber > 0)
            {
                int startRow = (criteria.PageNumber * criteria.PageSize) - criteria.PageSize + 1;
                int endRow = (criteria.PageNumber * criteria.PageSize);
                PrepareCommandForPaging(txnContext.DataStore, entityDefn, cmd, startRow, endRow);
            }

            IDataReader reader = null;
            IEntitySet retrievedEntities = BaseEntitySet.CreateInstance(criteria.EntityType);
            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    Entity retrievedEntry;
                    // Each row's key is read by column name and converted by the key's data type,
                    // so the SELECT must return the key columns under their own names.
                    object[] keyObj = new object[entityDefn.KeyDefns.Length];

                    for (int x = 0; x < keyObj.Length; x++)
                    {
                        keyObj[x] = entityDefn.KeyDefns[x].DataType.ConvertValue(reader[entityDefn.KeyDefns[x].ColumnName]);
                    }
                    
                    // A key already in the map reuses that instance without repopulating it, so
                    // its in-memory values win over the row.
                    if (identityMap.ContainsKey(criteria.EntityType, keyObj))
                    {
                        retrievedEntry = identityMap.GetItem(criteria.EntityType, keyObj);
                    }
                    else
                    {
                        if (entityDefn.Factory == null)
                            retrievedEntry = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(criteria.EntityType).Invoke();
                        else
                        {
                            retrievedEntry = entityDefn.Factory.Build();
                        }

                        retrievedEntry.SetId(keyObj);
                        retrievedEntry.SetIsNew(false);

                        // With caching on, cached data takes precedence over the row; only a miss
                        // populates from the reader.
                        if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                        {
                            Dictionary<string, object> data = CacheManager.Instance.Get(criteria.EntityType, keyObj);
                            if (data != null)
                            {
                                entityDefn.PopulateEntity(data, retrievedEntry);
                                TraceCacheHit(criteria.EntityType, "Retrieve");
                            }
                            else
                            {
                                entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                            }
                        }
                        else
                        {
                            entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                        }
                        // Added at once, so a later row or child reference with the same key
                        // reuses this instance.
                        identityMap.AddItem(criteria.EntityType, keyObj, retrievedEntry);
                    }
                    // The entity is added for every row read.
                    retrievedEntities.Add(retrievedEntry);
                }
            }
            finally
            {
                // Closed in finally even when population throws.
                if (reader != null) reader.Close();
            }

            // Child loading and cache writes happen only after the reader is closed.
            foreach (Entity retrievedEntry in retrievedEntities)
            {
                RetrieveChildEntities(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);
                RetrieveChildCollections(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);
                if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                {
                    if (!retrievedEntry.FromCache)
                    {
                        CacheManager.Instance.Set(criteria.EntityType, retrievedEntry.GetId(), entityDefn.GetEntityData(retrievedEntry));
                    }
                }
            }
            return retrievedEntities;
        }

        /// <summary>
        /// Retrieves all the instances of the entity type described by the characteristics of the criteria object {criteria}.
        /// The entities will be populated with the amount of depth as specified in {maxDepth} and use {appContext} for the 
        /// current application context (defines the scope of pessimistic concurrency if being used).
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        public IList<T> RetrieveMatches<T>(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth) where T : Entity
        {
            // Same flow as the untyped RetrieveMatches, returning IList<T> and without command
            // tracing; the casts throw unless T is the criteria's entity type or one of its bases.
            IdentityMap identityMap;
            if (appContext is IdentityMap)
            {
                identityMap = (IdentityMap)appContext;
            }
            else
            {
                identityMap = new IdentityMap();
            }

            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            if (criteria.PageNumber > 0)
            {
                int startRow = (criteria.PageNumber * criteria.PageSize) - criteria.PageSize + 1;
                int endRow = (criteria.PageNumber * criteria.PageSize);
                PrepareCommandForPaging(txnContext.DataStore, entityDefn, cmd, startRow, endRow);
            }

            IDataReader reader = null;
            IList<T> retrievedEntities = BaseEntitySet.CreateInstance<T>();
            T retrievedEntry;
            object[] keyObj;
            Dictionary<string, object> data;

            try
            {
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    keyObj = new object[entityDefn.KeyDefns.Length];

                    for (int x = 0; x < keyObj.Length; x++)
                    {
                        keyObj[x] = entityDefn.KeyDefns[x].DataType.ConvertValue(reader[entityDefn.KeyDefns[x].ColumnName]);
                    }

                    // Unlike the untyped version, an instance already in the map is populated
                    // again from this row, so its values are replaced by the stored ones.
                    if (identityMap.ContainsKey(criteria.EntityType, keyObj))
                    {
                        retrievedEntry = (T)identityMap.GetItem(criteria.EntityType, keyObj);
                        entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                    }
                    else
                    {
                        if (entityDefn.Factory == null)
                            retrievedEntry = (T)DynamicMethodCompiler.CreateInstantiateObjectHandler(criteria.EntityType).Invoke();
                        else
                        {
                            retrievedEntry = (T)entityDefn.Factory.Build();
                        }
                        retrievedEntry.SetId(keyObj);
                        retrievedEntry.SetIsNew(false);

                        if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                        {
                            data = CacheManager.Instance.Get(criteria.EntityType, keyObj);

                            if (data != null)
                            {
                                entityDefn.PopulateEntity(data, retrievedEntry);
                                TraceCacheHit(criteria.EntityType, "Retrieve");
                            }
                            else
                            {
                                entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                            }
                        }
                        else
                        {
                            entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                        }
                        identityMap.AddItem(criteria.EntityType, keyObj, retrievedEntry);
                    }
                    retrievedEntities.Add(retrievedEntry);
                }
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            Entity currEntry;
            // Viewed as Entity to call the shared child loaders.
            foreach (T entry in retrievedEntities)
            {
                currEntry = (Entity)entry;
                RetrieveChildEntities(txnContext, identityMap, entityDefn, currEntry, maxDepth, currentDepth);
                RetrieveChildCollections(txnContext, identityMap, entityDefn, currEntry, maxDepth, currentDepth);
                if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                {
                    if (!currEntry.FromCache)
                    {
                        CacheManager.Instance.Set(criteria.EntityType, currEntry.GetId(), entityDefn.GetEntityData(currEntry));
                    }
                }
            }
            return retrievedEntities;
        }

        /// <summary>
        /// Retrieves the primary key values for all the instances of the entity type described by the characteristics 
        /// of the criteria object {criteria}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        public ArrayList RetrieveKeyMatches(ITxnContext txnContext, object appContext, Criteria criteria)
        {
            // Runs the key-only variant of the matches query and returns one object[] per row in
            // reader order, even for a single-column key. No entities are built, and neither the
            // identity map nor the cache is involved.
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria, true);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            IDataReader reader = null;

            ArrayList retrievedKeys = new ArrayList();
            try
            {
                if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType,"RetrieveKeyMatches", cmd);
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    object[] keys = new object[entityDefn.KeyDefns.Length];

                    for (int x = 0; x < keys.Length; x++)
                    {
                        // Converted by the key's data type, as the entity-building methods do.
                        keys[x] = entityDefn.KeyDefns[x].DataType.ConvertValue(reader[entityDefn.KeyDefns[x].ColumnName]);
                    }

                    retrievedKeys.Add(keys);
                
                }
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return retrievedKeys;
        }

        /// <summary>
        /// Retrieves the number of instances of the entity type described by the characteristics of the criteria object {criteria}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        public long RetrieveMatchCount(ITxnContext txnContext, object appContext, Criteria criteria)
        {
            // Runs SELECT COUNT(*) with the criteria and returns the first column of the first row
            // as a long.
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCountCommand(txnContext.DataStore, entityDefn, criteria);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            long returnVal = 0;
            IDataReader reader = null;

            try
            {
                if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType, "RetrieveMatchCount", cmd);
                reader = cmd.ExecuteReader();

                // A result with no column is reported as a persistence error rather than read.
                if (reader.FieldCount < 1)
                {
                    throw new RetinaPersistenceException("Query returned no column.");
                }
                
                // No row leaves 0; Convert.ToInt64 accepts whatever numeric type the provider
                // returns for COUNT.
                if (reader.Read())
                {
                    returnVal = Convert.ToInt64(reader.GetValue(0));
                }
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            return returnVal;
        }

        /// <summary>
        /// Retrieves the first instance of the entity type described by the characteristics of the criteria object {criteria}.
        /// The instance will be populated with the amount of depth as specified in {maxDepth} and use {appContext} for the 
        /// current application context (defines the scope of pessimistic concurrency if being used).
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        public Entity RetrieveMatch(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth)
        {
            IdentityMap identityMap;

            if (appContext is IdentityMap)
            {
                identityMap = (IdentityMap)appContext;
            }
            else
            {
                identityMap = new IdentityMap();
            }


            // Same query as RetrieveMatches, but only the first row is used; a query with no rows
            // returns null.
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria);

            SetCommandProperties(cmd, txnContext);

            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            Entity retrievedEntry = null;
            IDataReader reader = null;

            try
            {
                if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType, "RetrieveMatch", cmd);
                reader = cmd.ExecuteReader();
                // Only the first row is read; the rest are discarded when the reader closes.
                if (reader.Read())
                {
                    object[] keyObj = new object[entityDefn.KeyDefns.Length];

                    for (int x = 0; x < keyObj.Length; x++)
                    {
                        keyObj[x] = entityDefn.KeyDefns[x].DataType.ConvertValue(reader[entityDefn.KeyDefns[x].ColumnName]);
                    }

                    if (identityMap.ContainsKey(criteria.EntityType, keyObj))
                    {
                        retrievedEntry = identityMap.GetItem(criteria.EntityType, keyObj);
                    }
                    else
                    {
                        if (entityDefn.Factory == null)
                            retrievedEntry = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(criteria.EntityType).Invoke();
                        else
                        {
                            retrievedEntry = entityDefn.Factory.Build();
                        }
                        retrievedEntry.SetId(keyObj);
                        retrievedEntry.SetIsNew(false);

                        if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                        {
                            Dictionary<string, object> data = CacheManager.Instance.Get(criteria.EntityType, keyObj);
                            if (data != null)
                            {
                                entityDefn.PopulateEntity(data, retrievedEntry);
                                TraceCacheHit(criteria.EntityType, "Retrieve");
                            }
                            else
                            {
                                entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                            }
                        }
                        else
                        {
                            entityDefn.PopulateEntity(reader, retrievedEntry, txnContext, true, maxDepth, currentDepth, identityMap);
                        }
                        identityMap.AddItem(criteria.EntityType, keyObj, retrievedEntry);
                    }
                }
            }
            finally
            {
                if (reader != null) reader.Close();
            }

            // Children and the cache write apply only to a found entity.
            if (retrievedEntry != null)
            {
                RetrieveChildEntities(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);
                RetrieveChildCollections(txnContext, identityMap, entityDefn, retrievedEntry, maxDepth, currentDepth);
                if (CacheManager.CachingEnabled && entityDefn.Cacheable != CachingBehavior.None)
                {
                    if (!retrievedEntry.FromCache)
                    {
                        CacheManager.Instance.Set(criteria.EntityType, retrievedEntry.GetId(), entityDefn.GetEntityData(retrievedEntry));
                    }
                }
            }
            return retrievedEntry;
        }

        /// <summary>
        /// Retrieves a boolean value that is true if a instance exists (in the data store) that have characteristics
        /// as specified by the criteria object {criteria}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        public bool RetrieveMatchExists(ITxnContext txnContext, object appContext, Criteria criteria)
        {
            // Uses the count query, so no entity is built; any count above 0 means true.
            return (RetrieveMatchCount(txnContext, appContext, criteria) > 0);
        }

        /// <summary>
        /// Retrieves a System.Data.DataSet that contains all the instances of the entity type described by the characteristics 
        /// of the criteria object {criteria}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        public DataSet RetrieveDataSet(ITxnContext txnContext, object appContext, Criteria criteria)
        {
            // Returns the raw rows of the matches query in a DataSet; no entities, identity map or
            // cache are involved.
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            // The adapter comes from the data store and wraps the prepared command.
            IDataAdapter adapter = txnContext.DataStore.GetDataAdapter(cmd);

            DataSet returnSet = new DataSet();
            
            if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType, "RetrieveDataSet", cmd);

            adapter.Fill(returnSet);
            // The first table is renamed to the entity type's full name, so consumers can find it
            // by type.
            returnSet.Tables[0].TableName = criteria.EntityType.FullName;
            
            return returnSet;
        }

        /// <summary>
        /// Retrieves a System.Data.IDataReader that contains all the instances of the entity type described by the characteristics 
        /// of the criteria object {criteria}.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for retrieval.</param>
        /// <param name="criteria">Defines the characteristics about the entity instances to retrieve.</param>
        public IDataReader RetrieveDataReader(ITxnContext txnContext, object appContext, Criteria criteria, CommandBehavior commandBehavior)
        {
            // Returns the open reader of the matches query, which the caller owns and must close;
            // commandBehavior, such as CloseConnection, is passed straight to ExecuteReader.
            EntityStorageDefn entityDefn = EntityDefnCache.Get(criteria.EntityType);
            IDbCommand cmd = GetSelectMatchesCommand(txnContext.DataStore, entityDefn, criteria);
            SetCommandProperties(cmd, txnContext);
            SetCommandParameters(txnContext.DataStore, cmd, criteria);

            if (txnContext.Broker.TraceCommands) TraceCommand(criteria.EntityType, "RetrieveDataReader", cmd);
            
            return cmd.ExecuteReader(commandBehavior);
        }

        /// <summary>
        /// Saves the state of the instance of the entity type, specifed by the Entity instance parameter, to the underlying datastore.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entity">The Entity object to save.</param>
        public void Persist(ITxnContext txnContext, object appContext, Entity entity)
        {
            // A null definition makes Persist look up the entity's runtime type and walk its
            // inheritance chain.
            Persist(txnContext, appContext, entity, null);
        }
            
        /// <summary>
        /// Deletes the instance specifed in the Entity instance parameter from the underlying data store.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entity">The Entity object to delete.</param>
        public void Delete(ITxnContext txnContext, object appContext, Entity entity)
        {
            // A null definition makes Delete start from the entity's runtime type.
            Delete(txnContext, appContext, entity, null);
        }

        /// <summary>
        /// This method retrieves the instances (Entities) of child collecions of the entity specified by the retrievedEntity
        /// instance parameter.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entityDefn">The entity definition metadata for the entity whose child collections are to be retrieved.</param>
        /// <param name="retrievedEntry">The instance of the entity of type entityDef whose child collections are to be retrieved.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey="0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
        public void RetrieveChildCollections(ITxnContext txnContext, object appContext, EntityStorageDefn entityDefn, Entity retrievedEntry, int maxDepth, int currentDepth)
        {
            // Fills every child collection member of retrievedEntry. Each collection is left
            // unloaded (depth reached or lazy), rebuilt from the identity map or the cache when
            // every child is found there, or queried. Its children then get their own children
            // loaded, and it is ordered by the position field when there is one. A non-IdentityMap
            // appContext makes identityMap null here.
            IdentityMap identityMap = appContext as IdentityMap;

            foreach (ChildCollectionDefn childCollDefn in entityDefn.ChildCollectionDefns)
            {
                // Rapid collections have their columns joined into the parent's SELECT, so a
                // separate query runs for them only when the parent came from the cache.
                if (childCollDefn.LoadBehavior == LoadBehavior.Rapid && !retrievedEntry.FromCache)
                    continue;

                // At or beyond the depth limit the member gets an empty, unloaded collection that
                // knows its parent but is given no broker.
                if (currentDepth >= maxDepth)
                {
                    BaseChildCollection childColl = BaseChildCollection.CreateInstance(childCollDefn);
                    childColl.SetIsLoaded(false);
                    childColl.SetParent(retrievedEntry);
                    childCollDefn.ParentMember.SetValue(retrievedEntry, childColl);
                    continue;
                }

                // Lazy collections get an unloaded collection holding the broker and the parent;
                // no query runs now.
                if (childCollDefn.LazyLoad == LazyLoadMode.On)
                {
                    BaseChildCollection lazyColl = BaseChildCollection.CreateInstance(childCollDefn);
                    lazyColl.SetIsLoaded(false);
                    lazyColl.SetBroker(txnContext.Broker);
                    lazyColl.SetParent(retrievedEntry);
                    childCollDefn.ParentMember.SetValue(retrievedEntry, lazyColl);
                    continue;
                }

                BaseChildCollection coll = null;
                // The parent's id, used as the collection key in the map and the cache.
                object parentKey = retrievedEntry.GetId();
                List<Entity> retrievedEntrys = new List<Entity>();
                bool finished = false;
                EntityStorageDefn childEntityDefn = EntityDefnCache.Get(childCollDefn.ChildType);

                #region check identity map for collection
                // A collection already recorded for this parent counts as loaded only if every one
                // of its child ids is still in the map; otherwise the cache and then the query are
                // tried.
                if (identityMap.ContainsCollectionKey(entityDefn.EntityType, childCollDefn, parentKey))
                {
                    Dictionary<object, Type> childIdsAndTypes = identityMap.GetCollection(entityDefn.EntityType, childCollDefn, parentKey);
                    foreach (KeyValuePair<object, Type> childIdAndType in childIdsAndTypes)
                    {
                        if (identityMap.ContainsKey(childIdAndType.Value, childIdAndType.Key))
                        {
                            retrievedEntrys.Add(identityMap.GetItem(childIdAndType.Value, childIdAndType.Key));
                        }
                    }
                    if (retrievedEntrys.Count == childIdsAndTypes.Count)
                    {
                        finished = true;
                    }
                }
                #endregion check identity map for collection

                #region check cache for collection
                // The cache is tried only if the identity map didn't supply the whole collection.
                if (childCollDefn.Cacheable != CachingBehavior.None && !finished && CacheManager.CachingEnabled)
                {
                    Dictionary<object, Type> childIdsAndTypes = CacheManager.Instance.GetCollection(childCollDefn, parentKey);
                    if (childIdsAndTypes != null)
                    {
                        TraceCacheHit(entityDefn.EntityType, "RetrieveCollection");
                        foreach (KeyValuePair<object, Type> childIdAndType in childIdsAndTypes)
                        {
                            // A child is built only when its cached data exists; the collection
                            // counts as loaded when the entries gathered match the cached id
                            // count.
                            if (CacheManager.Instance.Get(childIdAndType.Value, childIdAndType.Key) != null)
                            {
                                Entity retrievedEntry2;

                                if (childEntityDefn.Factory == null)
                                    retrievedEntry2 = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollDefn.ChildType).Invoke();
                                else
                                {
                                    retrievedEntry2 = childEntityDefn.Factory.Build();
                                }
                                retrievedEntry2.SetId(childIdAndType.Key);
                                retrievedEntry2.SetIsNew(false);
                                Dictionary<string, object> data = CacheManager.Instance.Get(childIdAndType.Value, childIdAndType.Key);
                                if (data != null)
                                {
                                    childEntityDefn.PopulateEntity(data, retrievedEntry2);
                                    retrievedEntrys.Add(retrievedEntry2);
                                } 
                            }
                        }
                        if (retrievedEntrys.Count == childIdsAndTypes.Count)
                        {
                            finished = true;
                        }

                    }
                }
                #endregion check cache for collection

                // Depth handed to the children: a reference collection passes maxDepth as their
                // current depth, so their own collections stay unloaded, while an owned collection
                // passes the parent's currentDepth. With maxDepth 2 and currentDepth 0, reference
                // children continue at 2 and owned children at 0.
                int newMaxDepth = childCollDefn.IsReference ? maxDepth : currentDepth;

                if (!finished)
                {
                    // Children partly gathered from the map or cache are dropped, so the query
                    // result stands alone.
                    retrievedEntrys.Clear();
                    IDbCommand cmd = GetChildCollectionCommand(txnContext.DataStore, childCollDefn, retrievedEntry);
                    SetCommandProperties(cmd, txnContext);

                    if (txnContext.Broker.TraceCommands) TraceCommand(childCollDefn.ChildType, "RetrieveChildCollection",cmd);

                    // The reader is closed only after the loop, and no child loading happens while
                    // it is open.
                    IDataReader reader = cmd.ExecuteReader();

                    // Ids of every row, in reader order, recorded below for the map and the cache.
                    Dictionary<object, Type> childIdsAndTypes = new Dictionary<object, Type>();
                    object[] childKeyObj;
                    Entity childEntity;
                    while (reader.Read())
                    {
                        childKeyObj = new object[childEntityDefn.KeyDefns.Length];

                        for (int x = 0; x < childKeyObj.Length; x++)
                        {
                            // Child keys are read by column name and converted, as in the other
                            // readers.
                            childKeyObj[x] = childEntityDefn.KeyDefns[x].DataType.ConvertValue(reader[childEntityDefn.KeyDefns[x].ColumnName]);
                        }

                        // An instance already in the map is repopulated from the row; a new one is
                        // built, populated, added to the map and, when its type is cacheable,
                        // cached.
                        if (identityMap != null && identityMap.ContainsKey(childCollDefn.ChildType, childKeyObj))
                        {
                            childEntity = identityMap.GetItem(childCollDefn.ChildType, childKeyObj);
                            childEntityDefn.PopulateEntity(reader, childEntity, txnContext, true, maxDepth, currentDepth, identityMap, true);
                        }
                        else
                        {
                            if (childEntityDefn.Factory == null)
                                childEntity = (Entity)DynamicMethodCompiler.CreateInstantiateObjectHandler(childCollDefn.ChildType).Invoke();
                            else
                            {
                                childEntity = childEntityDefn.Factory.Build();
                            }
                            childEntity.SetId(childKeyObj);
                            childEntity.SetIsNew(false);
                            childEntityDefn.PopulateEntity(reader, childEntity, txnContext, true, maxDepth, currentDepth, identityMap, true);
                            identityMap.AddItem(childCollDefn.ChildType, childKeyObj, childEntity);
                            if (CacheManager.CachingEnabled && childEntityDefn.Cacheable != CachingBehavior.None)
                            {
                                CacheManager.Instance.Set(childCollDefn.ChildType, childKeyObj, childEntityDefn.GetEntityData(childEntity));
                            }
                        }
                        // Every child, new or already in the identity map, is recorded in the
                        // collection and in the ids that the map and the cache keep for it.
                        childIdsAndTypes.Add(childKeyObj, childCollDefn.ChildType);
                        retrievedEntrys.Add(childEntity);
                    }
                    reader.Close();

                    // The parent key is read again as the collection key for the map and the
                    // cache.
                    object cachedParentKey = retrievedEntry.GetId();

                    // Recording the ids lets a later load of the same parent's collection be
                    // served from the map.
                    identityMap.AddCollection(entityDefn.EntityType, childCollDefn, cachedParentKey, childIdsAndTypes);
                    if (CacheManager.CachingEnabled && childCollDefn.Cacheable != CachingBehavior.None)
                    {
                        CacheManager.Instance.SetCollection(childCollDefn, cachedParentKey, childIdsAndTypes);
                    }
                }

                // Children of every child are loaded, whichever source supplied them, at the depth
                // chosen above.
                foreach (Entity childEntry in retrievedEntrys)
                {
                    RetrieveChildEntities(txnContext, identityMap, childEntityDefn, childEntry, maxDepth, newMaxDepth);
                    RetrieveChildCollections(txnContext, identityMap, childEntityDefn, childEntry, maxDepth, newMaxDepth);
                }

                #region if there is a child position field -- populate it
                // With a position field, each child's position is its index in the result, so
                // positions must be distinct and lie in 0 to Count-1. Children A, B, C with
                // positions 2, 0, 1 give [B, C, A]; a repeated position throws
                // InvalidOperationException, and one outside the range throws from the array
                // index.
                if (childCollDefn.ChildPositionFieldDefn != null)
                {
                    Entity[] orderedEntries = new Entity[retrievedEntrys.Count];
                    foreach (Entity childEntry in retrievedEntrys)
                    {
                        // The position member is cast straight to int, so it must hold a boxed
                        // int.
                        int position = (int)childCollDefn.ChildPositionFieldDefn.Member.GetValue(childEntry);
                        if (orderedEntries[position] != null)
                        {
                            throw new InvalidOperationException(string.Format("ChildPosition Field {0} on entity {1} has duplicated values.", childCollDefn.ChildPositionFieldDefn.Member.Name, retrievedEntry.GetType().Name));
                        }
                        orderedEntries[position] = childEntry;
                    }

                    coll = BaseChildCollection.CreateInstance(childCollDefn, orderedEntries);
                }
                else
                {
                    // Without a position field the collection keeps reader or cache order.
                    coll = BaseChildCollection.CreateInstance(childCollDefn, retrievedEntrys.ToArray());
                }
                #endregion
                // The collection's parent is set before the collection is stored on the parent
                // member.
                coll.SetParent(retrievedEntry);
                childCollDefn.ParentMember.SetValue(retrievedEntry, coll);
            }
        }

        /// <summary>
        /// This recursive method retrieves any child Entity instances that are related to the entity specified by the retrievedEntry
        /// instance parameter.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entityDefn">The entity definition metadata for the entity whose child collections are to be retrieved.</param>
        /// <param name="retrievedEntry">The instance of the entity of type entityDef whose child entities are to be retrieved.</param>
        /// <param name="maxDepth">The max depth of child objects.</param>
        /// <param name="currentDepth">The current depth of child objects.</param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, PublicKey="0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
        public void RetrieveChildEntities(ITxnContext txnContext, object appContext, EntityStorageDefn entityDefn, Entity retrievedEntry, int maxDepth, int currentDepth)
        {
            // Fills each child entity member of retrievedEntry from its foreign key values. A null
            // key gives null, an identity-map hit gives that instance, a lazy child gets a proxy,
            // and otherwise the child is retrieved one level deeper. Nothing is loaded once
            // currentDepth exceeds maxDepth.
            if (currentDepth > maxDepth)
                return;

            // null when appContext isn't an IdentityMap.
            IdentityMap identityMap = appContext as IdentityMap;

            foreach (ChildEntityDefn childEntDefn in entityDefn.ChildEntityDefns)
            {
                // Rapid children arrive through the parent's outer joins, so a separate load
                // happens here only for a parent that came from the cache.
                if (childEntDefn.LoadBehavior == LoadBehavior.Rapid && !retrievedEntry.FromCache)
                    continue;

                EntityStorageDefn childEntityDefn = EntityDefnCache.Get(childEntDefn.ChildType);
                
                // parentKey holds the parent's raw member values and key their storage form, which
                // is what the map and the query use. For a CustomerId member holding 12, both
                // arrays hold 12 unless the data type converts it.
                object[] parentKey = new object[childEntDefn.ForeignKeyParentFieldDefns.Length];
                object[] key = new object[childEntDefn.ForeignKeyParentFieldDefns.Length];
                for (int x = 0; x < childEntDefn.ForeignKeyChildFieldDefns.Length; x++)
                {
                    parentKey[x] = childEntDefn.ForeignKeyParentFieldDefns[x].Member.GetValue(retrievedEntry);
                    key[x] = childEntDefn.ForeignKeyParentFieldDefns[x].DataType.GetStorageValue(parentKey[x]);
                    
                }

                // The child retrieved below starts one level deeper than its parent.
                int newMaxDepth = currentDepth + 1;
                object childEntry = null;

                // A null foreign key, as DataUtils judges it, leaves childEntry null, which is
                // then written to the member and clears any earlier value.
                if (!DataUtils.IsNullValue(key))
                {
                    if (identityMap != null && identityMap.ContainsKey(childEntDefn.ChildType, key))
                    {
                        childEntry = identityMap.GetItem(childEntDefn.ChildType, key);
                    }
                    else
                    {
                        if (childEntDefn.LazyLoad == LazyLoadMode.On)
                        {
                            // The proxy type falls back to the member's declared type when the
                            // definition names none; the proxy receives the child type, the key
                            // and the broker.
                            Type proxyType = childEntDefn.ProxyType;
                            if (proxyType == null)
                            {
                                proxyType = childEntDefn.ParentMember.MemberType;
                            }
                            childEntry = Proxy.RetinaProxyGenerator.GetProxy(childEntDefn.ChildType, proxyType, key, txnContext.Broker);
                        }
                        else
                        {
                            // Retrieved through the data store's persister, typed by the member's
                            // declared type and sharing this call's identity map.
                            childEntry = txnContext.DataStore.GetPersister().Retrieve(txnContext, appContext, childEntDefn.ParentMember.MemberType, key, maxDepth, newMaxDepth);
                            identityMap.AddItem(childEntDefn.ChildType, key, childEntry as Entity);
                        }
                    }
                }

                // Written whatever the outcome, null included.
                childEntDefn.ParentMember.SetValue(retrievedEntry, childEntry);
            }
        }

        /// <summary>
        /// This method persists the instance of the entity type, specifed by the Entity instance parameter, to the underlying datastore.  The
        /// entityDefn metadata object contains info about the entity, so it won't need to ask the original EntityDefn for the Entity
        /// when dealing with inheritance (and parents).
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entity">The entity to persist</param>
        /// <param name="entityDefn">The entity defn to use.</param>
        private void Persist(ITxnContext txnContext, object appContext, Entity entity, EntityStorageDefn entityDefn)
        {
            // Persists one level of the entity's inheritance chain per call; the definition
            // defaults to that of the runtime type.
            if (entityDefn == null) entityDefn = EntityDefnCache.Get(entity.GetType());

            // Ancestors are persisted first, so the base table row exists, and on insert has its
            // generated key, before this level's row is written.
            if (entityDefn.ParentEntityStorageDefn != null)
            {
                Persist(txnContext, appContext, entity, entityDefn.ParentEntityStorageDefn);
            }

            // action is reported to the audit at the end.
            PersistenceAction action = PersistenceAction.Insert;
            IDbCommand cmd;

            if (entity.IsNew)
            {
                cmd = GetInsertCommand(txnContext.DataStore, entityDefn);
            }
            else
            {
                cmd = GetUpdateCommand(txnContext.DataStore, entityDefn);
                action = PersistenceAction.Update;
            }

            // paramIndex walks cmd.Parameters in the order the builder added them. currParamIndex
            // stays 0 on insert and marks the first key parameter on update, for
            // GetTimestampSelectString.
            int paramIndex = 0;
            int currParamIndex = 0;
            bool hasIdentityKeys = false;
            bool hasIdentityFields = false;

            string identitySelectText = string.Empty;
            string rowGuidSelectText = string.Empty;
            string timestampSelectTxt = string.Empty;

            int rowsAffected = 0;

            // These three features decide how generated values come back: through output
            // parameters, through extra SELECTs placed before or after the write in the same
            // command text, or through separate commands run after it.
            bool supportsOutputParams = txnContext.DataStore.Supports(DataStoreFeature.OutputParameters);
            bool supportsBatchQueries = txnContext.DataStore.Supports(DataStoreFeature.BatchQueryExecution);
            bool supportsAutoTimestamps = txnContext.DataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns);

            // Member names of generated keys and fields; the batch and separate-command paths read
            // the generated values from result columns named after these members.
            ArrayList identityKeys = new ArrayList();
            ArrayList identityFields = new ArrayList();

            if (entity.IsNew)
            {
                foreach (FieldDefn field in entityDefn.KeyDefns)
                {
                    // Key parameters occupy positions 0 to n-1, as GetInsertCommand added them.
                    IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];

                    if (field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository)
                    {
                        hasIdentityKeys = true;
		                identityKeys.Add(field.Member.Name);											
                        // With output parameters, the key's value goes in and the generated one
                        // comes back out through the same parameter.
                        if (supportsOutputParams) param.Direction = ParameterDirection.InputOutput;

                        if (!supportsOutputParams)
                        {

                            // move this parameter into the text
                            if (supportsBatchQueries && !supportsAutoTimestamps)
                            {
                                // The parameter, which has no placeholder in the INSERT, is
                                // removed. The decrement here and the increment after the value is
                                // set cancel out, so the next key reads the parameter that slid
                                // into this position: with keys Id (removed) and Region, Region is
                                // read from position 0.
                                cmd.Parameters.Remove(param);
                                paramIndex--;
                            }

                        }

                        if (field.DataType.GetType() == typeof(GuidDataType))
                        {
                            // Size 32 for the GUID; SetParameterDataType below replaces it when
                            // the field's data type has a positive StorageLength.
                            param.Size = 32;
                            identitySelectText = this.GetRowGuidSelectString(txnContext.DataStore, param.ParameterName, field);
                            // In batch mode the select text goes before or after the INSERT, as
                            // the store's execution order says; otherwise it is kept for a
                            // separate command after the insert.
                            if (supportsBatchQueries && identitySelectText.Length > 0)
                            {
                                if (txnContext.DataStore.GetRowGuidExecutionOrder() == ExecutionOrder.BeforeInsert)
                                {
                                    cmd.CommandText = identitySelectText + cmd.CommandText;
                                }
                                else
                                {
                                    cmd.CommandText = cmd.CommandText + txnContext.DataStore.GetQuerySeparator() + identitySelectText;
                                }
                            }
                        }
                        else
                        {
                            // Non-GUID identity keys use the dialect's identity select, placed the
                            // same way.
                            identitySelectText = GetIdentitySelectString(txnContext.DataStore, param.ParameterName, field);
                            if (supportsBatchQueries && identitySelectText.Length > 0)
                            {
                                if (txnContext.DataStore.GetIdentityExecutionOrder() == ExecutionOrder.BeforeInsert)
                                {
                                    cmd.CommandText = identitySelectText + cmd.CommandText;
                                }
                                else
                                {
                                    cmd.CommandText = cmd.CommandText + txnContext.DataStore.GetQuerySeparator() + identitySelectText;
                                }
                            }
                        }

                    }

                    // The member value is converted to storage form before being set, even for an
                    // InputOutput or removed parameter.
                    object objVal = field.Member.GetValue(entity);
                    object storageValue = field.DataType.GetStorageValue(objVal);
                    SetParameterDataType(param, field, storageValue);
                    paramIndex++;
                }
            }

            // Saved fields are filled in FieldDefns order with the same filters GetInsertCommand
            // and GetUpdateCommand used, so each field meets its own parameter.
            foreach (FieldDefn field in entityDefn.FieldDefns)
            {
                if (field.IsSaved)
                {
                    if ((entityDefn.Inheritance != EntityInheritance.OneTablePerType || entityDefn.EntityType == field.DeclaringType) &&
                        (!(field.DataType is StreamDataType) || !txnContext.DataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns)))
                    {
                        object val = field.Member.GetValue(entity);
                        IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];
                        // Conversion or assignment errors are rethrown naming the entity and
                        // member, with the caught exception as the inner one.
                        try
                        {
                            object storageValue = field.DataType.GetStorageValue(val);
                            SetParameterDataType(param, field, storageValue);
                            paramIndex++;
                        }
                        catch (Exception ex)
                        {
                            string msg = string.Format("Error setting value for field {1} in entity {0}.", entityDefn.EntityType.FullName, field.Member.Name);
                            throw new RetinaPersistenceException(msg, ex);
                        }
                    }
                }
                else if (entity.IsNew && field.IsLoaded && field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository)
                {
                    hasIdentityFields = true;
                    identityFields.Add(field.Member.Name);

                    IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];
                    // Output only, since no value needs to go in.
                    if (supportsOutputParams) param.Direction = ParameterDirection.Output;

                    if (!supportsOutputParams)
                    {
                        if (supportsBatchQueries)
                        {
                            // Removed in batch mode, as it has no placeholder; the decrement
                            // cancels the increment below.
                            cmd.Parameters.Remove(param);
                            paramIndex--;
                        }
                    }


                    object val = field.Member.GetValue(entity);
                    // The identity select text for such fields is kept in rowGuidSelectText and
                    // placed before or after the INSERT in batch mode, or run separately
                    // afterwards.
                    rowGuidSelectText = GetIdentitySelectString(txnContext.DataStore, param.ParameterName, field);
                    if (supportsBatchQueries && rowGuidSelectText.Length > 0)
                    {
                        if (txnContext.DataStore.GetIdentityExecutionOrder() == ExecutionOrder.BeforeInsert)
                        {
                            cmd.CommandText = rowGuidSelectText + cmd.CommandText;
                        }
                        else
                        {
                            cmd.CommandText = cmd.CommandText + txnContext.DataStore.GetQuerySeparator() + rowGuidSelectText;
                        }
                    }

                    try
                    {
                        object storageValue = field.DataType.GetStorageValue(val);
                        SetParameterDataType(param, field, storageValue);
                        paramIndex++;
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format("Error setting value for field {1} in entity {0}.", entityDefn.EntityType.FullName, field.Member.Name);
                        throw new RetinaPersistenceException(msg, ex);
                    }
                }
            }

            // On update, keys follow the saved columns and version fields follow the keys, as the
            // update builder laid them out.
            if (!entity.IsNew)
            {
                // Position of the first key parameter, handed to GetTimestampSelectString.
                currParamIndex = paramIndex;
                foreach (FieldDefn field in entityDefn.KeyDefns)
                {
                    object val = field.Member.GetValue(entity);
                    IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];

                    object storageValue = field.DataType.GetStorageValue(val);
                    SetParameterDataType(param, field, storageValue);
                    paramIndex++;
                }
                // Field versioning compares against the values read earlier, not the current ones,
                // so a row changed by another writer since then matches nothing.
                if (entityDefn.VersionControl == EntityVersionControl.AllFields || entityDefn.VersionControl == EntityVersionControl.SomeFields)
                {
                    foreach (FieldDefn field in entityDefn.VersionFieldDefns)
                    {
                        object val = entity.GetOriginalValue(field);
                        IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];

                        object storageValue = field.DataType.GetStorageValue(val);
                        SetParameterDataType(param, field, storageValue);
                        paramIndex++;
                    }
                }
            }

            // Timestamp versioning: a fresh parameter for the version column replaces any existing
            // one with the same name.
            if (entityDefn.VersionControl == EntityVersionControl.Timestamp)
            {
                FieldDefn verField = entityDefn.VersionFieldDefns[0];
                IDbDataParameter param = cmd.CreateParameter();
                param.ParameterName = txnContext.DataStore.GetParameterText(verField.ColumnName, paramIndex++);
                // With output parameters, new rows only receive a timestamp, while updated rows
                // send the old one for the check and receive the new one; without them it is input
                // only.
                if (supportsOutputParams)
                {
                    if (entity.IsNew)
                    {
                        param.Direction = ParameterDirection.Output;
                    }
                    else
                    {
                        param.Direction = ParameterDirection.InputOutput;
                    }
                }
                else
                {
                    param.Direction = ParameterDirection.Input;
                }
                object val = verField.Member.GetValue(entity);

                object storageValue = verField.DataType.GetStorageValue(val);
                SetParameterDataType(param, verField, storageValue);
                string paramName = param.ParameterName;

                if (cmd.Parameters.Contains(paramName))
                {
                    cmd.Parameters.Remove(cmd.Parameters[paramName]);
                }
                // On insert without output parameters the column is filled by the timestamp
                // function, so no parameter is added.
                if (!entity.IsNew || supportsOutputParams)
                {
                    cmd.Parameters.Add(param);
                }
                // currParamIndex is 0 on insert and the first key position on update.
                timestampSelectTxt = GetTimestampSelectString(txnContext.DataStore, paramName, verField, entityDefn, currParamIndex);

                // Appended last in batch mode, after any identity select.
                if (supportsBatchQueries && timestampSelectTxt.Length > 0)
                {
                    cmd.CommandText = cmd.CommandText + txnContext.DataStore.GetQuerySeparator() + timestampSelectTxt;
                }
            }

            // Same binding as SetCommandProperties: connection always, transaction only when
            // present.
            cmd.Connection = txnContext.Connection;
            if (txnContext.Transaction != null)
            {
                cmd.Transaction = txnContext.Transaction;
            }

            if (txnContext.Broker.TraceCommands) TraceCommand(entity.GetType(), "Persist", cmd);
            // Three execution paths follow: batch reader, separate commands, or output parameters.
            if (!supportsOutputParams)
            {
                #region batch mode
                if (supportsBatchQueries)
                {
                    // One reader returns the INSERT or UPDATE together with the batched selects;
                    // its RecordsAffected carries the write's row count.
                    IDataReader reader = cmd.ExecuteReader();

                    // Zero affected rows on an update means the key or version check matched
                    // nothing, so another writer changed the row. On an insert it means the row
                    // was not saved. A count the provider can't give (-1, as for a procedure
                    // called through a SELECT) is no such report.
                    if (reader.RecordsAffected == 0)
                    {
                        if (entity.IsNew)
                        {
                            throw new EntityNotSavedException(entityDefn.EntityType);
                        }
                        else
                        {
                            throw new ConcurrencyException(entityDefn.EntityType);
                        }
                    }

                    // Generated keys are read from the first result set with columns, each from a
                    // column named after its member.
                    if (entity.IsNew)
                    {
                        if (hasIdentityKeys)
                        {
                            // jump to include text in the command
                            while (reader.FieldCount < 1)
                                reader.NextResult();

                            if (reader.Read())
                            {
                                foreach (string fieldKey in identityKeys)
                                {
                                    FieldDefn field = entityDefn.KeyDefns[fieldKey];
                                    field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(reader[fieldKey]));
                                }
                            }
                        }
                    }

                    // Generated non-key fields are read the same way, from columns named after
                    // their members.
                    if (entity.IsNew)
                    {
                        if (hasIdentityFields)
                        {
                            // jump to include text in the command
                            while (reader.FieldCount < 1)
                                reader.NextResult();

                            if (reader.Read())
                            {
                                foreach (string fieldKey in identityFields)
                                {
                                    FieldDefn field = entityDefn.FieldDefns[fieldKey];
                                    field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(reader[fieldKey]));
                                }
                            }
                        }
                    }

                    if (entityDefn.VersionControl == EntityVersionControl.Timestamp)
                    {
                        // An identity SELECT already read is skipped first; then empty results,
                        // such as that of the INSERT or UPDATE where the provider returns one, are
                        // skipped up to the timestamp SELECT appended last.
                        if (entity.IsNew && (hasIdentityKeys || hasIdentityFields))
                            reader.NextResult();
                        while (reader.FieldCount < 1)
                            reader.NextResult();

                        if (reader.Read())
                        {
                            FieldDefn verField = entityDefn.VersionFieldDefns[0];
                            // The new timestamp is read from a column named after the version
                            // column, not after the member.
                            verField.Member.SetValue(entity, verField.Member.GetDataType().ConvertValue(reader[verField.ColumnName]));
                        }
                    }
                    reader.Close();
                }
                #endregion
                #region not batch mode
                else
                {

                    // Neither output parameters nor batching: the write runs alone, and each
                    // generated value is fetched afterwards by a separate command.
                    rowsAffected = cmd.ExecuteNonQuery();

                    if (rowsAffected == 0)
                    {
                        if (entity.IsNew)
                        {
                            throw new EntityNotSavedException(entityDefn.EntityType);
                        }
                        else
                        {
                            throw new ConcurrencyException(entityDefn.EntityType);
                        }
                    }

                    if (entity.IsNew)
                    {
                        if (hasIdentityKeys)
                        {

                            // execute the extra query
                            if (!string.IsNullOrEmpty(identitySelectText))
                            {
                                // The identity select runs as its own command, with no parameters,
                                // on the same connection and transaction right after the insert.
                                IDbCommand identityCommand = txnContext.DataStore.GetCommand(identitySelectText);
                                identityCommand.Connection = txnContext.Connection;
                                if (txnContext.Transaction != null)
                                    identityCommand.Transaction = txnContext.Transaction;

                                IDataReader reader = identityCommand.ExecuteReader();

                                // jump to include text in the command
                                while (reader.FieldCount < 1)
                                    reader.NextResult();

                                if (reader.Read())
                                {
                                    foreach (string fieldKey in identityKeys)
                                    {
                                        FieldDefn field = entityDefn.KeyDefns[fieldKey];
                                        field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(reader[fieldKey]));
                                    }
                                }
                                reader.Close();
                            }
                        }
                    }

                    if (entity.IsNew)
                    {
                        if (hasIdentityFields)
                        {

                            // execute the extra query
                            if (!string.IsNullOrEmpty(rowGuidSelectText))
                            {
                                // Same for the select that returns generated identity fields.
                                IDbCommand rowGuidCommand = txnContext.DataStore.GetCommand(rowGuidSelectText);
                                rowGuidCommand.Connection = txnContext.Connection;
                                if (txnContext.Transaction != null)
                                    rowGuidCommand.Transaction = txnContext.Transaction;

                                IDataReader reader = rowGuidCommand.ExecuteReader();

                                // jump to include text in the command
                                while (reader.FieldCount < 1)
                                    reader.NextResult();

                                if (reader.Read())
                                {
                                    foreach (string fieldKey in identityFields)
                                    {
                                        FieldDefn field = entityDefn.FieldDefns[fieldKey];
                                        field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(reader[fieldKey]));
                                    }
                                }

                                reader.Close();
                            }
                        }
                    }

                    // The timestamp select is given only key parameters, named from the index set
                    // below.
                    if (entityDefn.VersionControl == EntityVersionControl.Timestamp)
                    {
                        // execute the extra query (timestamp)
                        IDbCommand timestampCommand = txnContext.DataStore.GetCommand(timestampSelectTxt);
                        if (entity.IsNew)
                        {
                            // 1 param for key, 1 param for concurrency
                            paramIndex = 0;
                        }
                        else
                        {
                            // PK, concurrency, concurrency guid
                            paramIndex = cmd.Parameters.Count - 2;
                        }

                        // One parameter per key from the entity's current key values, which on
                        // insert already include generated keys read above.
                        foreach (FieldDefn field in entityDefn.KeyDefns)
                        {
                            object val = field.Member.GetValue(entity);
                            IDbDataParameter param = timestampCommand.CreateParameter();
                            param.ParameterName = txnContext.DataStore.GetParameterText(field.ColumnName, paramIndex++);

                            object storageValue = field.DataType.GetStorageValue(val);
                            SetParameterDataType(param, field, storageValue);
                            timestampCommand.Parameters.Add(param);
                        }
                        timestampCommand.Connection = txnContext.Connection;
                        if (txnContext.Transaction != null)
                            timestampCommand.Transaction = txnContext.Transaction;

                        IDataReader reader = timestampCommand.ExecuteReader();

                        // jump to include text in the command
                        while (reader.FieldCount < 1)
                            reader.NextResult();
                        // The new timestamp is stored on the version member.
                        if (reader.Read())
                        {
                            FieldDefn field = entityDefn.VersionFieldDefns[0];
                            field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(reader[field.ColumnName]));
                        }

                        reader.Close();

                    }
                }
                #endregion
            }
            else
            {
                // With output parameters the write runs once, and all generated values are read
                // from parameters afterwards.
                rowsAffected = cmd.ExecuteNonQuery();

                if (rowsAffected == 0)
                {
                    if (entity.IsNew)
                    {
                        throw new EntityNotSavedException(entityDefn.EntityType);
                    }
                    else
                    {
                        throw new ConcurrencyException(entityDefn.EntityType);
                    }
                }
            }

            if (supportsOutputParams)
            {
                if (entity.IsNew && hasIdentityKeys)
                {
                    // Keys sit at positions 0 to n-1; only repository-generated identities are
                    // copied back.
                    paramIndex = 0;
                    foreach (FieldDefn field in entityDefn.KeyDefns)
                    {
                        IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];
                        if (field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository)
                        {
                            field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(param.Value));
                        }
                        paramIndex++;
                    }
                }

                // Fields continue from the position after the keys, one position per definition in
                // FieldDefns.
                if (entity.IsNew && hasIdentityFields)
                {
                    foreach (FieldDefn field in entityDefn.FieldDefns)
                    {
                        IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex];
                        if (field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository)
                        {
                            field.Member.SetValue(entity, field.Member.GetDataType().ConvertValue(param.Value));
                        }
                        paramIndex++;
                    }
                }

                if (entityDefn.VersionControl == EntityVersionControl.Timestamp)
                {
                    FieldDefn verField = entityDefn.VersionFieldDefns[0];
                    // The timestamp parameter was added last, so it is read from the final
                    // position.
                    IDbDataParameter param = (IDbDataParameter)cmd.Parameters[cmd.Parameters.Count - 1];
                    verField.Member.SetValue(entity, verField.Member.GetDataType().ConvertValue(param.Value));
                }
            }

            // Stream fields are uploaded only after the row exists, through the dialect's
            // UploadBinaryColumnStream; null passes only for nullable types, and any other value
            // must be a Stream.
            foreach (FieldDefn field in entityDefn.FieldDefns)
            {
                if (field.IsSaved && (entityDefn.Inheritance != EntityInheritance.OneTablePerType || entityDefn.EntityType == field.DeclaringType) &&
                   field.DataType is StreamDataType && txnContext.DataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                {
                    object val = field.Member.GetValue(entity);
                    if (val == null && !field.DataType.IsNullable)
                    {
                        throw new RetinaPersistenceException(string.Format("Field {0}.{1} is not nullable.", entityDefn.EntityType.Name, field.Member.Name));
                    }
                    else if (val != null)
                    {
                        Stream stream = val as Stream;
                        if (stream == null)
                        {
                            throw new RetinaPersistenceException(string.Format("Field {0}.{1} is not a Stream instance.", entityDefn.EntityType.Name, field.Member.Name));
                        }
                        UploadBinaryColumnStream(stream, entity, field, entityDefn, txnContext);
                    }
                }
            }

            // Only ReadWrite caching writes the saved data back; other cache modes leave the cache
            // as it was.
            if (CacheManager.CachingEnabled && entityDefn.Cacheable == CachingBehavior.ReadWrite)
            {
                CacheManager.Instance.Set(entityDefn.EntityType, entity.GetId(), entityDefn.GetEntityData(entity));
            }
            // Each level publishes its own audit entry, with its own definition and the command it
            // ran.
            AuditManager.PublishAudit(entityDefn, entity, action, txnContext.Id, cmd);

        }

        /// <summary>
        /// This method deletes the instance specifed in the Entity instance parameter from the underlying data store.
        /// </summary>
        /// <param name="txnContext">The ITxnContext for the current transaction.</param>
        /// <param name="appContext">Context to use for persisting.</param>
        /// <param name="entity">The entity to delete</param>
        /// <param name="entityDefn">The entity defn to use.</param>
        private void Delete(ITxnContext txnContext, object appContext, Entity entity, EntityStorageDefn entityDefn)
        {
            // Deletes this level's row, then the ancestors' rows through recursion.
            if (entityDefn == null) entityDefn = EntityDefnCache.Get(entity.GetType());

            IDbCommand cmd = GetDeleteCommand(txnContext.DataStore, entityDefn);
            SetCommandProperties(cmd, txnContext);

            int paramIndex = 0;
            // Key parameters are filled by position 0 to n-1; the selector value was already set
            // by GetDeleteCommand.
            foreach (FieldDefn field in entityDefn.KeyDefns)
            {
                object val = field.Member.GetValue(entity);
                IDbDataParameter param = (IDbDataParameter)cmd.Parameters[paramIndex++];

                object storageValue = field.DataType.GetStorageValue(val);
                SetParameterDataType(param, field, storageValue);
            }

            if (txnContext.Broker.TraceCommands) TraceCommand(entity.GetType(), "Delete", cmd);

            cmd.ExecuteNonQuery();

            // ReadWrite caching drops the entity's entry.
            if (CacheManager.CachingEnabled && entityDefn.Cacheable == CachingBehavior.ReadWrite)
            {
                CacheManager.Instance.Remove(entityDefn.EntityType, entity.GetId());
            }
            AuditManager.PublishAudit(entityDefn, entity, PersistenceAction.Delete, txnContext.Id, cmd);

            // Parent rows are deleted after the subtype row, in the reverse order of Persist, so
            // a subtype table that references its parent's is never left pointing at a gone row.
            if (entityDefn.ParentEntityStorageDefn != null)
            {
                Delete(txnContext, appContext, entity, entityDefn.ParentEntityStorageDefn);
            }
        }

        #endregion

        /// <summary>
        /// Builds AND criteria matching this entity's key values and hands the column name, broker
        /// and criteria to a DataReaderStream; no data is read in this method. Virtual, so a
        /// dialect can supply the column another way.
        /// </summary>
        public virtual Stream GetBinaryColumnDownloadStream(Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            Conjunction conj = new Conjunction(entityDefn.EntityType, CriteriaConjunction.And);
            foreach (FieldDefn keyField in entityDefn.KeyDefns)
            {
                conj.Add(new Expression(
                                        new Argument(keyField),
                                        CriteriaOperator.Equal,
                                        new Argument(keyField.Member.GetValue(entity))
                                       )
                );
            }

            return new DataReaderStream(fieldDefn.ColumnName, txnContext.Broker, conj);
        }

        /// <summary>
        /// This method uploads a stream to the column specified by the fieldDefn.
        /// </summary>
        /// <param name="data">The stream of binary data to upload.</param>
        /// <param name="entity">The entity that initiated the upload.</param>
        /// <param name="fieldDefn">The field defn for the column that the data is being uploaded to.</param>
        /// <param name="entityDefn">The entity defn for this stream upload.</param>
        /// <param name="txnContext">The current transaction context.</param>
        public abstract void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext);

        /// <summary>
        /// Callers built without the TRACE symbol skip these calls entirely. Writes the command
        /// kind, entity name, SQL text and each parameter's name and value under the Retina
        /// category.
        /// </summary>
        [Conditional("TRACE")]
        internal void TraceCommand(Type entityType, string cmdType, IDbCommand cmd)
        {
            string msg = string.Format("{0} for '{1}'", cmdType, entityType.Name);
            Trace.WriteLine(msg, "Retina");
            
            msg = string.Format("SQL: '{0}'", cmd.CommandText);
            Trace.WriteLine(msg, "Retina");

            foreach (IDbDataParameter param in cmd.Parameters)
            {
                msg = string.Format("Param '{0}' : '{1}'", param.ParameterName, param.Value);
                Trace.WriteLine(msg, "Retina");
            }
        }

        /// <summary>
        /// Same TRACE condition; writes one line per cache hit, naming the operation and the
        /// entity.
        /// </summary>
        [Conditional("TRACE")]
        internal void TraceCacheHit(Type entityType, string cmdType)
        {
            string msg = string.Format("Cache hit: {0} for '{1}'", cmdType, entityType.Name);
            Trace.WriteLine(msg, "Retina");
        }
    }
}
