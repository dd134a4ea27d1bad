/*
 * Creates or drops the PostgreSQL database named by the data store and writes the CREATE TABLE
 * scripts for entity types. Database checks, creation and drops run as SQL against template1,
 * because the target may not exist yet or cannot be dropped while connected to. Table scripts
 * share the _pks list: GetPkColumnDdl adds each key column's name to it and GetTableDdl reads it
 * for the PRIMARY KEY clause, so key columns must be rendered before the table DDL is assembled.
 * CreateTable clears the list at the start of each table.
 */
using System;
using System.Collections;
using System.Text;
using System.Data.Common;
using Npgsql;

namespace Retina.DataStore.Postgre
{
    /// <summary>
    /// Builds a PostgreSql instance
    /// </summary>
    public class Postgre7DataStoreBuilder : BaseDataStoreBuilder
    {
        /// <summary>
        /// Key column names in the order GetPkColumnDdl received them; a name added twice appears
        /// twice in the PRIMARY KEY clause.
        /// </summary>
        ArrayList _pks;

        internal Postgre7DataStoreBuilder(IDataStore dataStore)
            : base(dataStore)
        {
            _pks = new ArrayList();
        }

        /// <summary>
        /// With delete true an existing database is dropped and then created anew; with false an
        /// existing database is left as it is and only a missing one is created.
        /// </summary>
        public override void Create(Boolean delete)
        {
            if (delete && ExistsDB(DataStore.DatabaseName))
                DropDB(DataStore.DatabaseName);
            if (!ExistsDB(DataStore.DatabaseName))
                CreateDB(DataStore.DatabaseName);
        }


        /// <summary>
        /// Hides the base property with the concrete type so the internal DatabaseName can be read;
        /// the cast throws InvalidCastException if the builder was given another kind of store.
        /// </summary>
        public new Postgre7DataStore DataStore
        {
            get { return (Postgre7DataStore)base.DataStore; }
        }

        private Boolean ExistsDB(String db)
        {
            // Single quotes are doubled so the name stays inside the SQL string literal, e.g. a'b
            // becomes a''b.
            String escapedDb = db == null ? db : db.Replace("'", "''");
            // Runs in template1 because the target database may not exist yet; PostgreSQL's
            // COUNT(*) is bigint, which arrives as Int64 and makes the cast valid.
            Int64 count = (Int64)base.ExecuteScalar(String.Format("SELECT COUNT(*) FROM pg_database where datname = '{0}'", escapedDb), "template1");
            return (count > 0);
        }

        private void CreateDB(String db)
        {
            StringBuilder sb = new StringBuilder();
            // UNICODE is PostgreSQL's alias for UTF8; both statements go to template1 in one
            // command, and the grant names the user read from the connection string.
            sb.AppendFormat("CREATE DATABASE {0} WITH ENCODING = 'UNICODE';", DataStore.GetQualifiedName(db));
            sb.AppendFormat("GRANT ALL ON DATABASE {0} TO {1};", DataStore.GetQualifiedName(db), GetUser());
            base.ExecuteScalar(sb.ToString(), "template1");
        }

        private void DropDB(String db)
        {
            // Idle pooled connections to the database would block the drop, so the pools are
            // cleared first. Any failure while dropping is passed on to the caller.
            NpgsqlConnection.ClearAllPools();
            // Runs in template1 because PostgreSQL refuses to drop the database the session is
            // connected to.
            base.ExecuteScalar(String.Format("DROP DATABASE {0};", DataStore.GetQualifiedName(db)), "template1");
        }

        private string GetUser()
        {
            try
            {
                string strCon = DataStore.ConnectionString;
                // The user key is read case-insensitively under its common spellings. For example,
                // "User ID=app;Password=x;" yields "app". If anything throws, an empty string is returned.
                DbConnectionStringBuilder csb = new DbConnectionStringBuilder();
                csb.ConnectionString = strCon;
                object user;
                // Keys are tried in this order and the first one present wins.
                if (csb.TryGetValue("User ID", out user) || csb.TryGetValue("UserName", out user)
                    || csb.TryGetValue("User Name", out user) || csb.TryGetValue("UID", out user))
                    return user.ToString();
                return String.Empty;
            }
            catch { return String.Empty; }
        }

        public override void CreateTable(Type entityType, Boolean isTableToBeDropped)
        {
            // Cleared before any DDL is built so the keys of the previous table don't end up in
            // this table's PRIMARY KEY clause.
            _pks = new ArrayList();
            if (isTableToBeDropped)
            {
                try
                {
                    // Drop failures from Npgsql, such as a table that does not exist yet, are
                    // swallowed so the create still runs; only one with an empty message is
                    // written to the console.
                    base.ExecuteDdl(GetTableDropScript(GetTableName(entityType)));
                }
                catch (NpgsqlException e)
                {
                    if (e.Message == "")
                        Console.WriteLine("Exception: {0}", e.ToString());
                }
            }
            base.ExecuteDdl(GetTableCreateScript(entityType, isTableToBeDropped));
        }

        public string GetTableDropScript(string tableName)
        {
            StringBuilder sbTableDdl = new StringBuilder();

            sbTableDdl.AppendFormat("DROP TABLE {0};\n", DataStore.GetQualifiedName(tableName));
            sbTableDdl.Append("\n");
            return sbTableDdl.ToString();
        }

        protected override String GetTableDdl(
            Boolean isTableToBeDropped,
            String tableName,
            String[] pkcolumnDdls,
            String[] columnDdls)
        {
            // The table name must be non-empty and at least one key column DDL must be given; _pks
            // must also hold at least one name, else _pks[0] throws ArgumentOutOfRangeException.
            if (tableName == null || tableName.Length == 0)
            {
                throw new ArgumentNullException("tableName");
            }
            if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
            {
                throw new ArgumentException("Cannot build an entity with no primary keys.");
            }

            StringBuilder sbTableDdl = new StringBuilder();

            // With key DDL K, columns C1 and C2 and _pks holding Id, the result reads CREATE TABLE
            // T (K ,C1 ,C2 , PRIMARY KEY (Id ));, where T and Id are the qualified names.
            sbTableDdl.AppendFormat("CREATE TABLE {0} (", DataStore.GetQualifiedName(tableName));
            sbTableDdl.AppendFormat("{0} ", pkcolumnDdls[0]);
            for (int i = 1; i < pkcolumnDdls.Length; ++i)
            {
                sbTableDdl.AppendFormat(",{0} ", pkcolumnDdls[i]);
            }
            foreach (String columnDdl in columnDdls)
            {
                sbTableDdl.AppendFormat(",{0} ", columnDdl);
            }

            sbTableDdl.Append(", PRIMARY KEY (");
            sbTableDdl.AppendFormat("{0} ", DataStore.GetQualifiedName(_pks[0].ToString()));
            for (int i = 1; i < _pks.Count; ++i)
            {
                sbTableDdl.AppendFormat(",{0} ", DataStore.GetQualifiedName(_pks[i].ToString()));
            }

            sbTableDdl.Append("));");

            return sbTableDdl.ToString();
        }

        protected override String GetColumnDdl(String tableName, FieldDefn fieldDefn)
        {
            StringBuilder sbColDdl = new StringBuilder();

            Int32 theLength = fieldDefn.DataType.StorageLength;

            // The type mapper may set theLength to zero, and a length is written only when above
            // zero: a String of length 50 gives varchar (50), long text gives text.
            sbColDdl.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref theLength));
            if (theLength > 0) sbColDdl.AppendFormat(" ({0})", theLength);

            // The constraint is named from the raw table and column names followed by _n.
            if (!fieldDefn.DataType.IsNullable)
                sbColDdl.AppendFormat(" CONSTRAINT \"{0}_{1}_n\" NOT NULL", tableName, fieldDefn.ColumnName);

            return sbColDdl.ToString();
        }

        protected override String GetPkColumnDdl(String tableName, FieldDefn fieldDefn)
        {
            _pks.Add(fieldDefn.ColumnName);
            StringBuilder sbColDdl = new StringBuilder();

            Int32 theLength = fieldDefn.DataType.StorageLength;

            if (fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository)
            {
                // A serial type makes PostgreSQL create a sequence named table_column_seq, which
                // the persister's currval query reads back; no length is written.
                sbColDdl.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetIdentityColumnTypeDdl(fieldDefn.DataType.BaseType));
            }
            else
            {
                sbColDdl.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref theLength));
                if (theLength > 0) sbColDdl.AppendFormat(" ({0})", theLength);
            }

            sbColDdl.Append(" NOT NULL");
            return sbColDdl.ToString();
        }

        public override String GetColumnTypeDdl(BaseDataType storageType, ref Int32 storageLength)
        {
            // A length is written after the type only where it is kept; long text, Guids (32 hex
            // digits, as the persister sends them) and binary data take none.
            switch (storageType.BaseTypeName)
            {
                case "Boolean":
                    return "boolean";
                case "Byte":
                case "Int16":
                    return "smallint";
                case "Int32":
                    return "integer";
                case "Int64":
                case "TimeSpan":
                    return "bigint";
                case "Single":
                    return "real";
                case "Double":
                    return "double precision";
                case "Decimal":
                    return "numeric";
                case "Char":
                    return "char";
                case "String":
                    if (storageType.IsLongText)
                    {
                        storageLength = 0;
                        return "text";
                    }
                    return "varchar";
                case "Guid":
                    storageLength = 0;
                    return "char (32)";
                case "DateTime":
                case "Timestamp":
                    return "timestamp";
                case "DateTimeOffset":
                    return "timestamptz";
                case "Stream":
                case "Object":
                case "Byte[]":
                    storageLength = 0;
                    return "bytea";
                default:
                    throw new Exception("Could not map " + storageType.BaseTypeName + " to a PostgreSql type");
            }
        }

        private String GetIdentityColumnTypeDdl(Type storageType)
        {
            switch (storageType.Name)
            {
                case "Int16":
                case "UInt16":
                case "Int32":
                    return "serial";
                // UInt32 needs bigserial because its top value 4294967295 is above integer's
                // 2147483647.
                case "UInt32":
                case "Int64":
                case "UInt64":
                    return "bigserial";
                default:
                    throw new Exception("Could not map " + storageType + " to an Identity PostgreSql type");
            }
        }
    }
}
