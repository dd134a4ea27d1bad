/*
 * Creates and deletes the SQL Server Compact database file and generates the DDL for entity
 * tables. CreateTable clears the key list, drops an existing table with its own statement, and
 * lets the base class build the CREATE TABLE text from GetTableDdl, GetPkColumnDdl and
 * GetColumnDdl. GetPkColumnDdl records each key column name in _pks as it is generated.
 * AlterTableForPks then reads that list to add the primary key as a separate ALTER TABLE
 * statement. So the key columns must be generated before the constraint is built, and _pks is
 * shared state that each table build reuses.
 */
namespace Retina.DataStore.MsSql
{
    using System;
    using System.IO;
    using System.Text;
    using System.Collections;
    using System.Data;
    using System.Data.SqlServerCe;


    /// <summary>
    /// Builds Compact Sql Server database objects using a CompactSqlDataStore.
    /// </summary>
	public class CompactSqlDataStoreBuilder : BaseDataStoreBuilder
    {
        /// <summary>
        /// Key column names, in the order GetPkColumnDdl produced them; AlterTableForPks reads this
        /// to build the primary key constraint.
        /// </summary>
        ArrayList _pks;

        internal CompactSqlDataStoreBuilder(IDataStore dataStore) : base(dataStore)
        {
            _pks = new ArrayList();
        }
        /// <summary>
        /// If delete is true, then this method deletes any the database.  Then, if it doesn't already exist, creates the database.
        /// </summary>
        public override void Create(bool delete)
        {
            // With delete set, an existing file is removed and a new empty database is created;
            // without it, an existing file is kept as is and only a missing file is created.
            if (delete && ExistsDB())
                DropDB();
            if (!ExistsDB())
                CreateDB();
        }
        /// <summary>
        /// Typed access to the underlying DataStore object reference.
        /// </summary>
        public CompactSqlDataStore DataStore
        {
            get 
            {
                return (CompactSqlDataStore) base.DataStore;
            }
        }


        /// <summary>
        /// Creates a new table in the database for the specified entityType.
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="isTableToBeDropped">If true, the table will be dropped if it already exists.</param>
        public override void CreateTable(Type entityType, bool isTableToBeDropped)
        {
            // Cleared so key columns recorded for a previously built table do not end up in this
            // table's constraint.
            _pks = new ArrayList();
            // CE runs one statement per command, so an existing table is dropped on its own first.
            string tableName = base.GetTableName(entityType);
            if (isTableToBeDropped && this.ExistTable(tableName))
                base.ExecuteDdl(string.Format("drop table {0}", this.DataStore.GetQualifiedName(tableName)));
            // Passes false because any drop was already done above, so the generated DDL holds
            // only the CREATE TABLE statement.
            base.CreateTable(entityType, false);

            // Runs after the table exists and after the key column DDL has filled _pks, adding the
            // key constraint as a second statement.
            base.ExecuteDdl(this.AlterTableForPks(entityType));
        }

        /// <summary>
        /// For table Order with keys Id and Line this yields ALTER TABLE &lt;Order&gt; ADD
        /// CONSTRAINT "PK_Order" PRIMARY KEY (&lt;Id&gt;, &lt;Line&gt;), with names qualified by
        /// the store; with no recorded keys, _pks[0] throws.
        /// </summary>
        private string AlterTableForPks(Type entityType)
        {
            StringBuilder sb = new StringBuilder();
            string tableName = base.GetTableName(entityType);
            
            // alter the table with what we have
            sb.AppendFormat("ALTER TABLE {0} ADD", this.DataStore.GetQualifiedName(tableName));
            sb.AppendFormat("\n\tCONSTRAINT \"PK_{0}\" PRIMARY KEY ", tableName);

            // add the column/key list
            sb.Append("\n\t(");
            sb.AppendFormat("\n\t\t{0} ", this.DataStore.GetQualifiedName(_pks[0].ToString()));
            for (int i = 1; i < _pks.Count; i++)
            {
                sb.AppendFormat("\n\t\t,{0} ", this.DataStore.GetQualifiedName(_pks[i].ToString()));
            }
            sb.Append("\n)");

            return sb.ToString();
        }

        #region Database Helper Methods
        /// <summary>
        /// Goes only by the file path kept by the store; a store built from a full connection
        /// string has no stored path, and File.Exists then returns false.
        /// </summary>
        private bool ExistsDB()
        {
            //Checks whether the database file exists.
            if (File.Exists(this.DataStore.DatabaseFileName))
                return true;
            return false;
        }
        /// <summary>
        /// The engine was created from the store's connection string, so the new file gets its data
        /// source, LCID and password settings.
        /// </summary>
        private void CreateDB()
        {
            this.DataStore.SqlCompactEngine.CreateDatabase();
        }
        /// <summary>
        /// Deletes the file directly rather than through the engine.
        /// </summary>
        private void DropDB()
        {
            if (File.Exists(this.DataStore.DatabaseFileName))
                File.Delete(this.DataStore.DatabaseFileName);
        }
        #endregion

        #region  DDL Builders
        /// <summary>
        /// Key columns come first, then the other columns, all comma separated; an empty name or no
        /// key columns throws before any text is built.
        /// </summary>
        protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
        {
            if ((tableName == null) || (tableName.Length == 0))
                throw new ArgumentNullException("tableName");
            if ((pkcolumnDdls == null) || (pkcolumnDdls.Length == 0))
                throw new ArgumentException("Cannot build an entity with no primary keys.");

            StringBuilder ddl = new StringBuilder();
            // When the drop is requested and the table exists, the drop statement is placed in the
            // same text ahead of CREATE TABLE.
            if (isTableToBeDropped && this.ExistTable(tableName))
            {
                ddl.AppendFormat("drop table {0}\n", this.DataStore.GetQualifiedName(tableName));
                ddl.Append("\n");
            }
            ddl.AppendFormat("CREATE TABLE {0} (", this.DataStore.GetQualifiedName(tableName));

            ddl.AppendFormat(" \n\t{0} ", pkcolumnDdls[0]);
            for (int i = 1; i < pkcolumnDdls.Length; i++)
                ddl.AppendFormat(" ,\n\t{0} ", pkcolumnDdls[i]);
            foreach (string columnDdl in columnDdls)
                ddl.AppendFormat(" ,\n\t{0} ", columnDdl);

            ddl.Append("\n)");

            return ddl.ToString();
        }

        /// <summary>
        /// Looks the name up in INFORMATION_SCHEMA.TABLES through a parameter, on a connection of
        /// its own that is closed in the finally block even if the query fails.
        /// </summary>
        private bool ExistTable(string tableName)
        {
            string sql = "Select Information_Schema.Tables.Table_Name from Information_Schema.Tables" +
                " WHERE Information_Schema.Tables.Table_Name = @tableName";

            DataSet dataSet = new DataSet();

            IDbConnection conn = this.DataStore.GetConnection();
            conn.Open();
            try
            {
                IDbCommand dbc = this.DataStore.GetCommand(sql);
                dbc.Connection = conn;
                IDbDataParameter param = dbc.CreateParameter();
                param.ParameterName = "@tableName";
                param.Value = tableName;
                dbc.Parameters.Add(param);
                IDataAdapter da = this.DataStore.GetDataAdapter(dbc);
                da.Fill(dataSet);

                // Any returned row means the table exists.
                if ((dataSet.Tables.Count > 0) && (dataSet.Tables[0].Rows.Count > 0))
                    return true;
                else
                    return false;
            }
            finally
            {
                conn.Close();
            }
        }
        /// <summary>
        /// Length starts as the type's storage length; GetColumnTypeDdl may set it to 0 for ntext
        /// or image, which suppresses the size suffix, so a 50-length string becomes &lt;Name&gt;
        /// nvarchar (50) NOT NULL.
        /// </summary>
        protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
        {
            //<filename> <data type> [ NULL | NOT NULL ]
            StringBuilder ddl = new StringBuilder();
            
            int length = fieldDefn.DataType.StorageLength;
            ddl.AppendFormat("{0} {1}", this.DataStore.GetQualifiedName(fieldDefn.ColumnName),
                this.GetColumnTypeDdl(fieldDefn.DataType, ref length));
            
            if (length > 0)
                ddl.AppendFormat(" ({0})", length);

            if (fieldDefn.DataType.IsNullable)
                ddl.Append(" NULL");
            else
                ddl.Append(" NOT NULL");

            return ddl.ToString();
        }

        /// <summary>
        /// Records the column in _pks as a side effect, and key columns are always NOT NULL
        /// whatever the data type says.
        /// </summary>
        protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
        {
            this._pks.Add(fieldDefn.ColumnName);
            //<filename> <data type> [ NULL | NOT NULL ]
            StringBuilder ddl = new StringBuilder();
            
            int length = fieldDefn.DataType.StorageLength;
            ddl.AppendFormat("{0} {1}", this.DataStore.GetQualifiedName(fieldDefn.ColumnName), 
                this.GetColumnTypeDdl(fieldDefn.DataType, ref length));
            
            if (length > 0)
                ddl.AppendFormat(" ({0})", length);

            bool hasDefault = false;
            // Only keys generated by the repository get a generator: a Guid key gets ROWGUIDCOL
            // plus a DF_<table>_<column> default of newid(), and any other type gets IDENTITY.
            if (fieldDefn.IsIdentity
                && (IdentityGenerationLocation.Repository == fieldDefn.IdGenerationLocation))
            {
                if (fieldDefn.DataType is GuidDataType) {
                    ddl.Append(" ROWGUIDCOL");
                    hasDefault = true;
                }
                else {
                    ddl.Append(" IDENTITY");
                }
            }
            ddl.Append(" NOT NULL");
            if (hasDefault)
                ddl.AppendFormat(" CONSTRAINT \"DF_{0}_{1}\" DEFAULT (newid())",
                    tableName, fieldDefn.ColumnName);

            return ddl.ToString();
        }


        /// <summary>
        /// Returns the string SQL datatype corresponding to the schema data type
        /// Returns the default length from the storageType that would allow for all
        /// values of storageType to be stored safely for all values of schemaType.
        /// For most types, the altered value is the same as that passed in storageType
        /// </summary>
        public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
        {
            // Unsigned types map to the next wider signed type so their whole range fits: UInt16
            // up to 65535 exceeds smallint's 32767, so it becomes int, and UInt64's largest value
            // has 20 digits, hence numeric(20).
            switch (storageType.BaseTypeName)
            {
                case "Boolean": return "bit";

                case "Int16": return "smallint";
                case "UInt16": return "int";
                case "Int32": return "int";
                case "UInt32": return "bigint";
                case "Int64": return "bigint";
                case "UInt64": return "numeric(20)";

                case "Double": return "float";
                case "Single": return "float";

                case "String":
                    // Both the plain and the nullable string types can be long text; ntext takes
                    // no length, so the caller's length is zeroed.
                    if ((storageType is StringDataType && ((StringDataType)storageType).IsLongText)
                        || (storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsLongText))
                    {
                        storageLength = 0;
                        return "ntext";
                    }
                    else
                    {
                        return "nvarchar";
                    }

                case "Guid": return "uniqueidentifier";
                case "DateTime": return "datetime";
                case "TimeSpan": return "bigint";

                case "Byte": return "tinyint";
                case "Char": return "nchar";
                case "Decimal": return "money";

                case "Stream":
                case "Object":
                case "Byte[]":
                    // Binary and object data go to image, which also takes no length.
                    storageLength = 0;
                    return "image";

                case "Timestamp":
                    return "timestamp";
                default:
                    // Any type name not listed here stops table creation with an exception.
                    throw new Exception("Could not map " + storageType + " to a Compact Sql type");
            }
        }
        #endregion




    }
}
