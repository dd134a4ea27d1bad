namespace Retina.DataStore
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Reflection;

	/// <summary>
	///		Provides a base class for data store builder implementations.
	/// </summary>
	public abstract class BaseDataStoreBuilder : IDataStoreBuilder
	{
		/// <summary>
		///		Containing data store.
		/// </summary>
		protected IDataStore DataStore;

		/// <summary>
		///		Initializes the builder with a containing data store.
		/// </summary>
		/// <param name="dataStore"></param>
		public BaseDataStoreBuilder(IDataStore dataStore)
		{
			// The builder gets its connections and commands from this store; a null store fails
			// only when DDL runs.
			this.DataStore = dataStore;
		}

		/// <summary>
		///		Gets a data type definition (DDL) string that represent column data type.
		/// </summary>
		/// <param name="p_StorageType">Data type.</param>
		/// <returns>A DDL string that represents the column's data type.</returns>
		/// <remarks>
		///		The resulting string should include size information (for string columns) as well.
		///		This method simply calls the overriden version with a 0 size.
		/// </remarks>
		protected string GetColumnTypeDdl(BaseDataType p_StorageType)
		{
			// The size is passed by reference, but any value the overload writes back is
			// discarded; 0 means no size is given.
			int size = 0;
			return this.GetColumnTypeDdl(p_StorageType, ref size);
		}

		/// <summary>
		///		Returns a database specific table DDL.
		/// </summary>
		/// <param name="isTableToBeDropped">A boolean value indicating whether the 
		///		table should be dropped if it already exists.</param>
		/// <param name="tableName">Table name.</param>
		/// <param name="pKColumnDdls">Array of primary key column defintions.</param>
		/// <param name="columnDdls">Array of table columns.</param>
		/// <returns>Database specific table DDL.</returns>
		/// <example>
		///		<code>
		///		<![CDATA[
		///		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] keyColumns, string[] columns)
		///		{
		///			string prefix;
		///			if (isTableToBeDropped)
		///			{
		///				prefix = string.Concat("DECLARE @output int IF EXISTS (SELECT NAME FROM SYSOBJECTS WHERE NAME = '", tableName, "') BEGIN DROP TABLE ", tableName, " END");
		///			}
		///			else
		///			{
		///				prefix = string.Concat("DECLARE @run bit SELECT @run = 1 IF EXISTS (SELECT NAME FROM SYSOBJECTS WHERE NAME = '", tableName, "') BEGIN SELECT @run = 0 END IF (@run = 1) BEGIN");
		///			}
		///			string table = string.Concat("CREATE TABLE ", tableName, " (", string.Join(",", columns), " )");
		///			string keyDeclarations = string.Join(",", keyColumns);
		///			string suffix;
		///			if (keyDeclarations == null)
		///			{
		///				suffix = string.Empty;
		///			}
		///			else
		///			{
		///				suffix = string.Concat(",CONSTRAINT PK_", tableName, " PRIMARY KEY (", keyDeclarations, ")");
		///			}
		///			return string.Concat(prefix, "; ", table, string.Empty 
		///				, suffix, "; ", (isTableToBeDropped) ? string.Empty : "end");
		///		}
		///		]]>
		///		</code>
		/// </example>
		protected abstract string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pKColumnDdls, string[] columnDdls);

		/// <summary>
		///		Returns a database specific column DDL.
		/// </summary>
		/// <param name="tableName">Table name.</param>
		/// <param name="fieldDefn">Field definition corresponding to the column.</param>
		/// <returns>Database specific column DDL.</returns>
		protected abstract string GetColumnDdl(string tableName, FieldDefn fieldDefn);

		/// <summary>
		///		Returns a database specific primary key column DDL.
		/// </summary>
		/// <param name="tableName">Table name.</param>
		/// <param name="fieldDefn">Field definition corresponding to the column.</param>
		/// <returns>Database specific primary key column DDL.</returns>
		protected abstract string GetPkColumnDdl(string tableName, FieldDefn fieldDefn);

		/// <summary>
		///		Returns the data type definition (DDL) string that represent column data type.
		/// </summary>
		/// <param name="p_StorageType">Data type.</param>
		/// <param name="p_StorageLength">Column size.</param>
		/// <returns>A DDL string that represents the column's data type.</returns>
		/// <remarks>The resulting string should include size information (for string columns) as well.</remarks>
		public abstract string GetColumnTypeDdl(BaseDataType p_StorageType, ref int p_StorageLength);

		/// <summary>
		///		Executes a given DDL.
		/// </summary>
		/// <param name="ddl">DDL to execute against the underlying data store.</param>
		protected void ExecuteDdl(string ddl)
		{
			IDbConnection connection = this.DataStore.GetConnection();
			// Open is outside the try, so a failed open leaves nothing to close; once the
			// connection is open, finally closes it even when the DDL fails.
			connection.Open();
			try
			{
				IDbCommand command = this.DataStore.GetCommand(ddl);
				command.Connection = connection;
				command.ExecuteNonQuery();
			}
			finally
			{
				connection.Close();
			}			
		}

		/// <summary>
		///		Executes a scalra query.
		/// </summary>
		/// <param name="query">Query to execute.</param>
		/// <param name="database">Database to connect to.</param>
		/// <returns>A scalar value containing result set.</returns>
		protected object ExecuteScalar(string query, string database)
		{
			// Unlike ExecuteDdl, this connects to a named database.
			IDbConnection connection = this.DataStore.GetConnection(database);
			connection.Open();
			try
			{
				IDbCommand command = this.DataStore.GetCommand(query);
				command.Connection = connection;
				// The scalar is read before finally closes the connection.
				return command.ExecuteScalar();
			}
			finally
			{
				connection.Close();
			}			
		}

		/// <summary>
		///		Creates the specified data store.
		/// </summary>
		/// <param name="delete">If True, all data store objects will be deleted.</param>
		public abstract void Create(bool delete);

		/// <summary>
		///		Creates a table for the specified entity.
		/// </summary>
		/// <param name="entityType">Entity type.</param>
		/// <param name="isTableToBeDropped">If True, the table will be dropped
		///		if it already exists.</param>
		public virtual void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			this.ExecuteDdl(this.GetTableCreateScript(entityType, isTableToBeDropped));
		}

		/// <summary>
		///		Returns the table name to use for the specified entity type.
		/// </summary>
		/// <param name="p_EntityType">Entity type.</param>
		/// <returns>Table name.</returns>
		protected string GetTableName(Type p_EntityType)
		{
			string realTableName = p_EntityType.Name;
			TypeStorageAttribute tsa = (TypeStorageAttribute)Attribute.GetCustomAttribute(p_EntityType, typeof(TypeStorageAttribute));
			// The attribute's TableName overrides the type name, and an attribute without a
			// TableName falls back to the class name.
			if (tsa != null && tsa.TableName != null)
			{
				realTableName = tsa.TableName;
			}
			return realTableName;
		}

		/// <summary>
		///		Returns a database specific table creation script for an entity.
		/// </summary>
		/// <param name="entityType">Entity type.</param>
		/// <param name="isTableToBeDropped">A boolean value indicating whether existing
		///		tables of the same name should be dropped.</param>
		/// <returns>Database specific table creation script.</returns>
		public string GetTableCreateScript(Type entityType, bool isTableToBeDropped)
		{
			string realTableName = this.GetTableName(entityType);

			ArrayList columns = new ArrayList();
			ArrayList keyColumns = new ArrayList();

			EntityStorageDefn defn = EntityDefnCache.Get(entityType, entityType.IsAbstract);


			// Key column DDL is collected apart from ordinary columns and passed to GetTableDdl as
			// its own array.
			foreach (FieldDefn f in defn.KeyDefns)
			{
				keyColumns.Add(this.GetPkColumnDdl(realTableName, f));
			}

			foreach (FieldDefn f in defn.FieldDefns)
			{
				if (defn.Inheritance != EntityInheritance.OneTablePerType)
				{
					Type current;
					// In a shared-table hierarchy, a field gets a column if it is declared on this
					// type or on any ancestor below Entity. A field declared elsewhere runs the
					// loop up to Entity and adds nothing.
					for (current = entityType; current != typeof(Entity); current = current.BaseType)
					{
						if (current == f.DeclaringType)
						{
							// Fields that are neither loaded nor saved get no column.
							if (!f.IsLoaded && !f.IsSaved)
							{
								break;
							}
							columns.Add(this.GetColumnDdl(realTableName, f));
							break;
						}
					}
				}
				else
				{
					// With one table per type, only fields declared on this exact type get a
					// column here.
					if (entityType == f.DeclaringType)
					{
						if (f.IsLoaded || f.IsSaved)
						{
							columns.Add(this.GetColumnDdl(realTableName, f));
						}
					}
				}
			}

			string[] p_columns = (string[])columns.ToArray(typeof(string));
			string[] p_keyColumns = (string[])keyColumns.ToArray(typeof(string));
			// Column and key order follow defn.FieldDefns and defn.KeyDefns.
			string ddl = this.GetTableDdl(isTableToBeDropped, realTableName, p_keyColumns, p_columns);
			return ddl;
		}
	}
}
