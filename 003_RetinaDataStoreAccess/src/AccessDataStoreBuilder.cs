using System;
using System.Text;
using System.IO;
using System.Data.OleDb;
using System.Collections;
using Retina;
using System.Reflection;

namespace Retina.DataStore.Access
{
	/// <summary>Provides database schema management methods for <see cref="T:Retina.DataStore.Access.AccessDataStore" />.
	/// <para>After using one of the methods that has any effect on the contents of the database, your <see cref="P:Retina.DataStore.Access.AccessDataStoreBuilder.DataStore" /> instance will need to be recreated to pick up the changes.</para> 
	/// </summary>
	public class AccessDataStoreBuilder : BaseDataStoreBuilder
	{
        /// <summary>
        /// Primary key column names, in the order GetPkColumnDdl receives them. GetTablePKScript
        /// reads this list, so it must be filled before that script is built.
        /// </summary>
        private ArrayList _pks;

		internal AccessDataStoreBuilder (IDataStore dataStore)
            : base(dataStore) { _pks = new ArrayList(); }
		/// <summary>Gets a typed reference to the data store for this instance of the builder.</summary>
        /// <value>The data store for this instance of the builder.</value>
        public new AccessDataStore DataStore
		{
			get
			{
				return (AccessDataStore) base.DataStore;
			}
		}
		/// <summary>Creates the database if it is missing.</summary>
		/// <param name="delete">If true, deletes the database if it exists.</param>	
        public override void Create(bool delete) 
        {
            // With delete set, an existing file is removed first, so the check below creates it
            // again empty.
            if (delete && File.Exists(DataStore.DatabaseFile))
            {
                File.Delete(DataStore.DatabaseFile);
            }

            if (!File.Exists(DataStore.DatabaseFile))
            {
                Object objADOX =
                    Activator.CreateInstance(Type.GetTypeFromProgID("ADOX.Catalog"));
                // This is the same late-bound ADOX Catalog.Create as in AccessDataStore. It uses
                // the store's full connection string, so the file appears at its data source.
                objADOX.GetType().InvokeMember("Create", BindingFlags.InvokeMethod, null, objADOX, new object[] { DataStore.ConnectionString });
            }
		}        

        /// <summary>Creates a database table and indices according to the specified entity definition.</summary>
        /// <param name="entityType">Entity type.</param>
		/// <param name="isTableToBeDropped">If true, generates a delete table script.</param>
        public override void CreateTable(Type entityType, bool isTableToBeDropped)
        {
            // Reset for each table so key columns from an earlier table do not end up in this
            // table's index.
            _pks = new ArrayList();
            string table = GetTableName(entityType);
            // Drop failures are ignored, so dropping a table that does not exist still lets
            // creation go ahead.
            try
            {
                if (isTableToBeDropped)
                {
                    ExecuteDdl(GetTableDropScript(table));
                }

            }
            catch
            {
            }
            
            ExecuteDdl(GetTableCreateScript(entityType, isTableToBeDropped));
            // Run this only after GetPkColumnDdl has filled _pks for this table. An empty list
            // throws ArgumentOutOfRangeException at _pks[0].
            ExecuteDdl(GetTablePKScript(table));
        }

        /// <summary>Gets the script to drop a table.</summary>
        /// <param name="tableName">Table name.</param>
        /// <returns>Table drop ddl script.</returns>
        private string GetTableDropScript(string tableName)
        {
            StringBuilder result = new StringBuilder();
            result.AppendFormat("DROP TABLE {0};\n", DataStore.GetQualifiedName(tableName));
            result.Append("\n");
            return result.ToString();
        }

        /// <summary>Gets the script to create a primary key on a table.</summary>
        /// <param name="tableName">Table name.</param>
        /// <returns>Table primary key ddl script.</returns>
        private string GetTablePKScript(string tableName)
        {
            StringBuilder result = new StringBuilder();

        // The index is named PK_ plus the table name, e.g. PK_Orders. WITH PRIMARY makes it the
        // table's primary key.
        result.AppendFormat("CREATE INDEX [PK_{0}] ON {1} (", tableName, DataStore.GetQualifiedName(tableName));
            result.AppendFormat("{0} ", DataStore.GetQualifiedName(_pks[0].ToString()));
            for (int i=1;i<_pks.Count;i++)
            {
                result.AppendFormat(",{0} ", DataStore.GetQualifiedName(_pks[i].ToString()));
            }

            result.Append(")  WITH PRIMARY;\n");

            return result.ToString();
        }

        /// <summary>Gets the DDL for the table.</summary>
        /// <param name="tableName">Table name.</param>
        /// <param name="pkcolumnDdls">Array of primary key column DDLs.</param>
        /// <param name="columnDdls">Array of column DDLs</param>
        /// <returns>Table DDL.</returns>
        protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
		{

			// An empty name is rejected the same way as null.
			if (tableName == null || tableName.Length == 0)
			{
				throw new ArgumentNullException("tableName");
			}

			// At least one key column is needed, because the first key is written without a
			// leading comma.
			if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
			{
				throw new ArgumentException("Cannot build an entity with no primary keys.");
			}

			StringBuilder sql = new StringBuilder();

			sql.AppendFormat("CREATE TABLE {0} (", DataStore.GetQualifiedName(tableName));
			// Only the first key has no leading comma. Each later key and every other column adds
			// one, giving e.g. (Id, Code, Name).
			sql.AppendFormat("\n {0} ", pkcolumnDdls[0]);

			for(int i = 1; i < pkcolumnDdls.Length; i++)
			{
				sql.AppendFormat(",\n {0} ", pkcolumnDdls[i]);
			}

			foreach(string columnDdl in columnDdls)
			{
				sql.AppendFormat(" ,\n  {0} ", columnDdl );
			}
			sql.Append("\n);\n");

			return sql.ToString();
		}		

        /// <summary>Gets the DDL text used to create columns in a table.</summary>
        /// <param name="tableName">Table name.</param>
        /// <param name="fieldDefn">Field definition.</param>
        /// <returns>Column DDL.</returns>
        protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			StringBuilder sql = new StringBuilder();
            int length = fieldDefn.DataType.StorageLength;
            sql.AppendFormat("{0} {1}",
			                 DataStore.GetQualifiedName(fieldDefn.ColumnName),
                             GetColumnTypeDdl(fieldDefn.DataType, ref length)
                             );
			
			// GetColumnTypeDdl takes length by ref and may change it. Zero or less means no "(n)"
			// is written; a length of 50 gives " (50)".
			if (length > 0)
			{
				sql.AppendFormat(" ({0})", length); 
			}

			if (!fieldDefn.DataType.IsNullable)
			{
				// The constraint is named table_column, e.g. Orders_Name.
				sql.AppendFormat(" CONSTRAINT [{0}_{1}] NOT NULL", tableName, fieldDefn.ColumnName);
			}
			return sql.ToString();
		}

        /// <summary>Gets the DDL text used to create a column in a table.</summary>
        /// <param name="tableName">Table name.</param>
        /// <param name="fieldDefn">Field definition.</param>
        /// <returns>Column DDL.</returns>
        protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
		{
            // Adding names in call order fixes the column order of the primary key index.
            _pks.Add(fieldDefn.ColumnName);
			StringBuilder sql = new StringBuilder();

            int length = fieldDefn.DataType.StorageLength;
            sql.AppendFormat("{0} {1}",
                             DataStore.GetQualifiedName(fieldDefn.ColumnName),
                             GetColumnTypeDdl(fieldDefn.DataType, ref length)
                             );

			if (length > 0)
			{
				sql.AppendFormat(" ({0})", length); 
			}

			// Only keys generated by the data store get an auto-value clause: Guid keys get
			// ROWGUIDCOL, and the rest get IDENTITY starting at 1 with step 1.
			if (fieldDefn.IsIdentity && (fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository))
			{
                if (fieldDefn.DataType.BaseType == typeof(Guid))
				{
					sql.Append(" ROWGUIDCOL");
				}
				else
				{
					sql.Append(" IDENTITY (1, 1)");
				}
			}
            // Key columns are always NOT NULL, whatever the data type's nullability.
            sql.AppendFormat(" CONSTRAINT [{0}_{1}] NOT NULL", tableName, fieldDefn.ColumnName);
			return sql.ToString();
		}

        /// <summary>Gets the Jet type of a column; memo, Guid, date and binary columns take no length.</summary>
        /// <param name="storageType">Data type.</param>
        /// <param name="storageLength">Column size.</param>
        /// <returns>Column type DDL.</returns>
        public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
        {
            switch (storageType.BaseTypeName)
            {
                case "Boolean": return "BIT";
                case "Byte": return "BYTE";
                case "Int16": return "SHORT";
                case "Int32": return "LONG";
                case "Single": return "REAL";
                case "Double": return "FLOAT";
                case "Char": return "CHAR";
                case "String":
                    if (storageType.IsLongText)
                    {
                        storageLength = 0;
                        return "MEMO";
                    }
                    return "TEXT";
            }
            storageLength = 0;
            switch (storageType.BaseTypeName)
            {
                case "Int64":
                case "TimeSpan": return "DECIMAL (19, 0)";
                case "Decimal": return "CURRENCY";
                case "Guid": return "GUID";
                case "DateTime":
                case "Timestamp": return "DATETIME";
                case "Stream":
                case "Object":
                case "Byte[]": return "LONGBINARY";
                default:
                    throw new Exception("Could not map " + storageType.BaseTypeName + " to a Jet type");
            }
        }
	}
}
