using System;
using System.Collections;
using System.Data.Hsql;
using System.Text;
using System.IO;
using Retina;

namespace Retina.DataStore.SharpHsql {
	/// <summary>
	/// Builds DataStores of type SharpHsqlDataStore.
	/// </summary>
	public class SharpHsqlDataStoreBuilder : BaseDataStoreBuilder {

		/// <summary>
		/// Holds the key column names recorded by GetPkColumnDdl while the base builds the table,
		/// in the order they were seen. GetTablePKScript reads them back, and they are reset for
		/// each table.
		/// </summary>
		private ArrayList _pks;

		/// <summary>
		/// Default constructor.
		/// </summary>
		/// <param name="dataStore"></param>
		internal SharpHsqlDataStoreBuilder(IDataStore dataStore) : base(dataStore) {
			_pks = new ArrayList();
		}

		/// <summary>
		/// Creates the schema, deleting the existing database first if requested.
		/// </summary>
		/// <param name="delete">Whether the existing database should be deleted.</param>
		public override void Create(bool delete) {	

			// Delete the database...
			if(delete && File.Exists(DataStore.DatabaseFile + ".data")) {

				// No nice, easy way to delete a database from SharpHsql/2.0, so manually delete the files...
				File.Delete(DataStore.DatabaseFile + ".data");
				// Only the .data file gates the deletion. File.Delete does not throw for a missing
				// file, so an absent .log, .cfg or .backup is tolerated.
				File.Delete(DataStore.DatabaseFile + ".log");
				File.Delete(DataStore.DatabaseFile + ".cfg");
				File.Delete(DataStore.DatabaseFile + ".backup");
			}
		}

		/// <summary>
		/// The datastore
		/// </summary>
		public SharpHsqlDataStore DataStore {
			get {
				// The cast throws if the builder was given a store of another type. Its
				// constructor is internal, and SharpHsqlDataStore passes itself.
				return (SharpHsqlDataStore) base.DataStore;
			}
		}

		/// <summary>
		/// Creates the table for the underlying entity.
		/// </summary>
		/// <param name="entityType">The entity type for which a table should be generated.</param>
		/// <param name="isTableToBeDropped">Whether the table should be dropped before being created.</param>
		public override void CreateTable(Type entityType, bool isTableToBeDropped) {

			// Clear the primary key columns...
			_pks = new ArrayList();

			// Create the table...
			base.CreateTable(entityType, isTableToBeDropped);

			// Get the table name...
			string tableName = GetTableName(entityType);

			// Create the primary key...
			ExecuteDdl(GetTablePKScript(tableName));
		}

		/// <summary>
		/// Returns the script used to create the primary key.
		/// </summary>
		/// <param name="tableName"></param>
		/// <returns></returns>
		private string GetTablePKScript(string tableName) {

			StringBuilder fullScript = new StringBuilder();
			// A table Orders with key columns OrderId and LineNo gets a unique index named
			// Orders_PK over both columns, in that order.
			fullScript.AppendFormat("CREATE UNIQUE INDEX \"{0}_PK\" ON {1} (", tableName, DataStore.GetQualifiedName(tableName));
			// _pks[0] needs at least one key column to have been recorded for this table.
			fullScript.AppendFormat("{0} ", DataStore.GetQualifiedName(_pks[0].ToString()));
			for(int i = 1; i < _pks.Count; i++) {
				fullScript.AppendFormat(",{0} ", DataStore.GetQualifiedName(_pks[i].ToString()));
			}
			fullScript.Append(");");
			return fullScript.ToString();
		}

		/// <summary>
		/// Returns the DDL used to create tables.
		/// </summary>
		/// <param name="pkcolumnDdls">The DDL for the primary key columns.</param>		
		/// <param name="columnDdls">The DDL for the non primary key columns.</param>
		/// <param name="isTableToBeDropped">Whether the table should be dropped before being created.</param>
		/// <param name="tableName">The table name.</param>
		/// <returns></returns>
		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls) {

			// Check the parameters...
			if(tableName == null || tableName.Length == 0) {
				throw new System.ArgumentNullException("tableName");
			}
			// At least one key is required because the primary key index is built over these
			// columns.
			if(pkcolumnDdls == null || pkcolumnDdls.Length == 0) {
				throw new System.ArgumentException("Cannot build an entity with no primary keys.");
			}

			// Build the raw table script...
			StringBuilder fullScript = new StringBuilder();
			if(isTableToBeDropped) {
				fullScript.AppendFormat("DROP TABLE {0} IF EXISTS;\n", DataStore.GetQualifiedName(tableName));
			}
			fullScript.AppendFormat("CREATE CACHED TABLE {0} (", DataStore.GetQualifiedName(tableName));
			// The first key column has no leading comma and every later column has one. columnDdls
			// must not be null.
			fullScript.AppendFormat(" {0} ", pkcolumnDdls[0]);
			for(int i = 1; i < pkcolumnDdls.Length; i++) {
				fullScript.AppendFormat(",{0} ", pkcolumnDdls[i]);
			}
			foreach(string column in columnDdls) {
				fullScript.AppendFormat(" ,{0} ", column);
			}
			fullScript.Append(");");

			return fullScript.ToString();
		}

		/// <summary>
		/// Returns the DDL used to create columns.
		/// </summary>
		/// <param name="fieldDefn">The field definition for which DDL must be built.</param>
		/// <param name="tableName">The table name.</param>
		/// <returns></returns>
		protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn) {

			StringBuilder colScript = new System.Text.StringBuilder();
			int length = fieldDefn.DataType.StorageLength;
			// length is passed by ref because GetColumnTypeDdl may change it, and the size clause
			// below prints the returned value.
			colScript.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref length));
			// For ordinary columns the length returned by GetColumnTypeDdl decides whether a size
			// clause is added.
			if(length > 0) {
				colScript.AppendFormat(" ({0})", length);
 			}
			// Add nullability...
			if (fieldDefn.DataType.IsNullable) {
				colScript.Append(" NULL");
			} else {
				colScript.Append(" NOT NULL");
			}
			return colScript.ToString();
		}

		/// <summary>
		/// Returns the DDL used to create primary key columns.
		/// </summary>
		/// <param name="fieldDefn">The field definition for which DDL must be built.</param>
		/// <param name="tableName">The table name.</param>
		/// <returns></returns>
		protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn) {

			// Keep track of the pks, so we can create the pk script later  :)
			_pks.Add(fieldDefn.ColumnName);

			StringBuilder colScript = new StringBuilder();
			int length = fieldDefn.DataType.StorageLength;
			colScript.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref length));
			// For key columns the length returned by GetColumnTypeDdl decides whether a size
			// clause is added.
			if(length > 0) {
				colScript.AppendFormat(" ({0})", length);
			}
			// Key columns are always NOT NULL, whatever IsNullable says.
			colScript.Append(" NOT NULL");
			// IDENTITY is added only when the datastore generates the value. Ids generated
			// elsewhere get a plain column.
			if (fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository) {
				colScript.Append(" IDENTITY");
			}


			return colScript.ToString();
		}

		/// <summary>
		/// Returns the HSQLDB type of a column; long text and binary data take no length.
		/// </summary>
		/// <param name="storageType"></param>
		/// <param name="storageLength"></param>
		/// <returns></returns>
		public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength) {

			switch(storageType.BaseTypeName) {
				case "Boolean":
					return "BIT";
				case "Byte":
					return "TINYINT";
				case "Int16":
					return "SMALLINT";
				case "Int32":
					return "INTEGER";
				case "Int64":
				case "TimeSpan":
					return "BIGINT";
				case "Single":
					return "REAL";
				case "Double":
					return "DOUBLE";
				case "Decimal":
					return "DECIMAL";
				case "Char":
					return "CHAR";
				case "String":
					if(storageType.IsLongText) {
						storageLength = 0;
						return "LONGVARCHAR";
					}
					return "VARCHAR";
				case "Guid":
					storageLength = 0;
					return "UNIQUEIDENTIFIER";
				case "DateTime":
				case "Timestamp":
					return "TIMESTAMP";
				case "Stream":
				case "Object":
				case "Byte[]":
					storageLength = 0;
					return "LONGVARBINARY";
				default:
					throw new Exception("Could not map " + storageType.BaseTypeName + " to a SharpHsql type");
			}
		}
	}
}
