/*
 * Writes SQL Server DDL for the data store and creates or drops its database. Create asks
 * sysdatabases whether the database named in the store's DatabaseName exists; it optionally drops
 * it and then creates it if absent. For tables, CreateTable empties _pks before calling the base
 * implementation. GetPkColumnDdl records each key column name in _pks, and GetTableDdl reads those
 * names to write the clustered primary key constraint. For this reason, the key column pieces must
 * be built after the last CreateTable reset and before the table text. GetColumnTypeDdl maps each
 * data type name to a SQL type and decides whether a length follows it.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Text;

namespace Retina.DataStore.MsSql {
    public class Sql2008DataStoreBuilder : BaseDataStoreBuilder {
        /// <summary>
        /// Holds key column names in the order GetPkColumnDdl received them, for the table
        /// currently being built.
        /// </summary>
        private ArrayList _pks;

        internal Sql2008DataStoreBuilder(IDataStore dataStore) : base(dataStore) {
            _pks = new ArrayList();
        }

        public override void Create(bool delete) {
            // With delete true, an existing database is dropped and then recreated. With delete
            // false, an existing database is kept and is only created if absent. Each check is a
            // separate query.
            if(delete && ExistsDB(DataStore.DatabaseName)) {
                DropDB(DataStore.DatabaseName);
            }

            if(!ExistsDB(DataStore.DatabaseName)) {
                CreateDB(DataStore.DatabaseName);
            }
        }

        public Sql2008DataStore DataStore {
            get { return (Sql2008DataStore)base.DataStore; }
        }

        public override void CreateTable(Type entityType, bool isTableToBeDropped) {
            // Starts an empty list so that keys from a previously built table do not end up in
            // this table's constraint.
            _pks = new ArrayList();
            base.CreateTable(entityType, isTableToBeDropped);
        }

        private static string EscapeLiteral(string value) {
            // Doubles single quotes so the value can sit inside an N'...' literal, for example
            // O'Neil becomes O''Neil. Null stays null, which String.Format writes as nothing.
            return value == null ? null : value.Replace("'", "''");
        }

        private bool ExistsDB(string db) {
            // COUNT(*) returns an int, so the cast holds. db_id gives NULL for an unknown name,
            // which matches no row and yields 0.
            int count = (int)ExecuteScalar(
                String.Format("select COUNT(*) from dbo.sysdatabases where dbid = db_id(N'{0}')", EscapeLiteral(db)),
                "MASTER");

            return (count > 0);
        }

        private void CreateDB(string db) {
            // CREATE DATABASE takes no parameters, so the name is written into the statement text.
            ExecuteScalar(String.Format("create database {0}", DataStore.GetQualifiedName(db)), "MASTER");
        }

        private void DropDB(string db) {
            string qualifiedName = DataStore.GetQualifiedName(db);
            // Idle pooled connections to the database would block the drop.
            SqlConnection.ClearAllPools();

            // The bracketed name is the drop target; the plain name, escaped, is the lookup text
            // passed to db_id.
            ExecuteScalar(String.Format(
                "if exists (select * from dbo.sysdatabases where dbid = db_id(N'{1}'))\n  drop database {0}", qualifiedName, EscapeLiteral(db)),
                "MASTER");
        }

        protected override string GetTableDdl(bool isTableToBeDropped,
            string tableName, string[] pkcolumnDdls, string[] columnDdls) {
            // An empty name is rejected with ArgumentNullException, the same as null.
            if((tableName == null) || (tableName.Length == 0)) {
                throw new ArgumentNullException("tableName");
            }

            // At least one key is required, because the text below indexes the first key column
            // piece and the first recorded key name.
            if((pkcolumnDdls == null) || (pkcolumnDdls.Length == 0)) {
                throw new ArgumentException("Cannot build an entity with no primary keys.");
            }

            StringBuilder sb = new StringBuilder();

            if(isTableToBeDropped) {
                string qualifiedName = DataStore.GetQualifiedName(tableName);

                // Only a user table is dropped. The lookup text is the escaped qualified name, so
                // it names the same object as the drop.
                sb.AppendFormat("if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].{1}') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\n  drop table [dbo].{0}\n",
                    qualifiedName, EscapeLiteral(qualifiedName));
                sb.Append("\n");
            }

            // Key columns come first and then the other columns. Each goes on its own line, with a
            // leading comma from the second column on, so keys A, B and column C are listed as A,
            // B, C.
            sb.AppendFormat("CREATE TABLE [dbo].{0} (",
                DataStore.GetQualifiedName(tableName)); // Owner - dbo
            sb.AppendFormat(" \n\t{0} ", pkcolumnDdls[0]);
            for(int i = 1; i < pkcolumnDdls.Length; i++) {
                sb.AppendFormat(" ,\n\t{0} ", pkcolumnDdls[i]);
            }
            // An empty columnDdls gives a table with key columns only.
            foreach(string columnDdl in columnDdls) {
                sb.AppendFormat(" ,\n\t{0} ", columnDdl);
            }
            // The constraint name uses the raw table name, so table Order gives [PK_Order].
            sb.AppendFormat("\n\tCONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED", tableName);
            sb.Append("\n\t(");
            // Key names come from _pks, not from pkcolumnDdls. _pks[0] throws if GetPkColumnDdl
            // has not run since the last reset.
            sb.AppendFormat("\n\t\t{0} ", DataStore.GetQualifiedName(_pks[0].ToString()));
            for(int i = 1; i < _pks.Count; i++) {
                sb.AppendFormat("\n\t\t,{0} ", DataStore.GetQualifiedName(_pks[i].ToString()));
            }
            // Both the key index and the table are placed on the PRIMARY filegroup.
            sb.Append("\n\t)  ON [PRIMARY]");
            sb.Append("\n) ON [PRIMARY]");
            sb.Append("\n");

            return sb.ToString();
        }

        protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn) {
            StringBuilder sb = new StringBuilder();
            // storageLength is passed by ref. GetColumnTypeDdl sets it to zero for fixed-size and
            // long types, so only short strings and char keep a length. For example, nvarchar with
            // 50 gives "nvarchar (50)", while int with 4 gives "int".
            int storageLength = fieldDefn.DataType.StorageLength;

            sb.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName),
                GetColumnTypeDdl(fieldDefn.DataType, ref storageLength));

            if(storageLength > 0) {
                sb.AppendFormat(" ({0})", storageLength);
            }

            bool columnAdded = false;

            // Only identities generated in the repository get server-side generation: GUIDs get
            // ROWGUIDCOL plus a newid() default, and other types get IDENTITY.
            if(fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository) {
                if(fieldDefn.DataType is GuidDataType) {
                    sb.Append(" ROWGUIDCOL");
                    columnAdded = true;
                } else {
                    sb.Append(" IDENTITY");
                }
            }

            // For a non-key column, nullability comes from the data type.
            if(fieldDefn.DataType.IsNullable) {
                sb.Append(" NULL");
            } else {
                sb.Append(" NOT NULL");
            }

            if(columnAdded) {
                sb.AppendFormat(" CONSTRAINT [DF_{0}_{1}] DEFAULT (newid())",
                    tableName, fieldDefn.ColumnName);
            }

            // A stream column defaults to an empty binary value, so a row inserted without the
            // column holds 0x rather than NULL.
            if(fieldDefn.DataType is StreamDataType) {
                sb.AppendFormat(" CONSTRAINT [DF_{0}_{1}] DEFAULT (0x)", 
                    tableName, fieldDefn.ColumnName);
            }

            return sb.ToString();
        }

        protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn) {
            // The name is recorded before the text is built, and GetTableDdl reads it later.
            // Calling this twice for one column records that column twice.
            _pks.Add(fieldDefn.ColumnName);

            StringBuilder sb = new StringBuilder();
            int storageLength = fieldDefn.DataType.StorageLength;

            sb.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName),
                GetColumnTypeDdl(fieldDefn.DataType, ref storageLength));

            if(storageLength > 0) {
                sb.AppendFormat(" ({0})", storageLength);
            }

            bool columnAdded = false;

            if(fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository) {
                if(fieldDefn.DataType is GuidDataType) {
                    sb.Append(" ROWGUIDCOL");
                    columnAdded = true;
                } else {
                    sb.Append(" IDENTITY");
                }
            }

            // Key columns are always NOT NULL, whatever the type's nullability. They also get no
            // 0x stream default.
            sb.Append(" NOT NULL");

            if(columnAdded) {
                sb.AppendFormat(" CONSTRAINT [DF_{0}_{1}] DEFAULT (newid())",
                    tableName, fieldDefn.ColumnName);
            }

            return sb.ToString();
        }

        public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength) {
            // Mapping is by BaseTypeName. Unsigned types are widened so their full range fits:
            // UInt16 becomes int, UInt32 becomes bigint and UInt64 becomes numeric(20).
            switch(storageType.BaseTypeName) {
                case "Boolean":
                    storageLength = 0; return "bit";
                case "Int16":
                    storageLength = 0; return "smallint";
                case "UInt16":
                case "Int32":
                    storageLength = 0; return "int";
                case "UInt32":
                case "Int64":
                    storageLength = 0; return "bigint";
                case "UInt64":
                    storageLength = 0; return "numeric(20)";
                case "Double":
                case "Single":
                    storageLength = 0; return "float";
                case "String":
                    // Long text is checked on both string type classes and maps to text or ntext,
                    // with no length.
                    if((storageType is StringDataType && ((StringDataType)storageType).IsLongText) ||
                        (storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsLongText)) {
                        storageLength = 0;

                        if((storageType is StringDataType && ((StringDataType)storageType).IsUnicode) ||
                            (storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsUnicode)) {
                            return "ntext";
                        }

                        return "text";
                    }

                    // Short strings keep the caller's length. A length of zero or less gives a
                    // bare nvarchar or varchar, which SQL Server reads as length 1 in a column
                    // definition.
                    if((storageType is StringDataType && ((StringDataType)storageType).IsUnicode) ||
                        (storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsUnicode)) {
                        return "nvarchar";
                    }

                    return "varchar";
                case "Guid":
                    storageLength = 0; return "uniqueidentifier";
                case "DateTime":
                    storageLength = 0;

                    // The DateTime subclass decides the type: date, time, or datetime2 for any
                    // other subclass.
                    if(storageType is DateDataType) {
                        return "date";
                    }

                    if(storageType is TimeDataType) {
                        return "time";
                    }

                    return "datetime2";
                case "DateTimeOffset":
                    storageLength = 0; return "datetimeoffset";
                case "TimeSpan":
                    storageLength = 0; return "bigint";
                case "Byte":
                    storageLength = 0; return "tinyint";
                case "Char":
                    // Char leaves storageLength untouched, so a length of 10 gives "char (10)".
                    return "char";
                case "Decimal":
                    storageLength = 0; return "money";
                case "Stream":
                    storageLength = 0; return "varbinary(max) FILESTREAM";
                case "Object":
                case "Byte[]":
                    storageLength = 0; return "varbinary(max)";
                case "Timestamp":
                    storageLength = 0; return "binary(8)";
            }

            // Any type name not listed throws, and the message includes the data type's ToString
            // text.
            throw new Exception("Could not map " + storageType + " to a SQL type");
        }
    }
}
