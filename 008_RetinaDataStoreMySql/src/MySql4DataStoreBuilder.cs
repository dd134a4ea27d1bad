using System;
using System.Collections;
using System.Text;

using Retina;

using MySql.Data.MySqlClient;

namespace Retina.DataStore.MySql
{
	public partial class MySql4DataStoreBuilder : BaseDataStoreBuilder
	{
		/// <summary>
		/// Primary-key column names, collected by GetPkColumnDdl and read by GetTableDdl to write
		/// the PRIMARY KEY clause.
		/// </summary>
		private ArrayList _pks;

		internal MySql4DataStoreBuilder(IDataStore dataStore) : base(dataStore)
		{
		}

		/// <summary>
		/// Drops the database only when asked and only if it exists, then creates it if it is
		/// absent.
		/// </summary>
		public override void Create(bool delete)
		{			
			if (delete && ExistsDB(DataStore.DatabaseName))
				DropDB(DataStore.DatabaseName);

			if (!ExistsDB(DataStore.DatabaseName))
				CreateDB(DataStore.DatabaseName);
		}

		public new MySql4DataStore DataStore { get { return (MySql4DataStore)base.DataStore; } }

		public override void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			// Reset for each table so keys from the previous table do not end up in this table's
			// PRIMARY KEY clause.
			this._pks = new ArrayList();

			string tableName = GetTableName(entityType);

			if (isTableToBeDropped)
			{
				try
				{
					ExecuteDdl(GetTableDropScript(tableName));
				}
				catch(Exception e)
				{
					Console.WriteLine("Drop Script failed: " + e.Message);
					// The rethrow keeps the original exception and stack after logging.
					throw;
				}
			}

			try
			{
				ExecuteDdl(GetTableCreateScript(entityType, isTableToBeDropped));
			}
			catch(Exception e)
			{
				System.Console.WriteLine("Create Script failed: " + e.Message);
				throw;
			}
		}

		public string GetTableDropScript(string tableName)
		{
			StringBuilder builder = new StringBuilder();
			
			builder.AppendFormat("DROP TABLE IF EXISTS {0};", DataStore.GetQualifiedName(tableName));
			
			return builder.ToString();
		}

		#region Schema Scripting Methods

		private bool ExistsDB(string db)
		{
			// Runs against the "mysql" database. SHOW DATABASES returns the name when the database
			// exists and no row otherwise. The name is escaped because it is inlined, and LIKE
			// wildcards are escaped so only the exact name matches.
			object result = ExecuteScalar(string.Format("SHOW DATABASES LIKE '{0}';", MySql4DataStore.EscapeLiteral(db).Replace("_", "\\_").Replace("%", "\\%")), "mysql");
			return (result != null && result != DBNull.Value);
		}

		private void CreateDB(string db)
		{
			StringBuilder builder = new StringBuilder();
			
			builder.AppendFormat("CREATE DATABASE IF NOT EXISTS {0};",
				DataStore.GetQualifiedName(db));
			
			ExecuteScalar(builder.ToString(), "mysql");
		}

		private void DropDB(string db)
		{
			ExecuteScalar(string.Format("DROP DATABASE IF EXISTS {0};",
				DataStore.GetQualifiedName(db)), "mysql");
		}

		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
		{
			if (tableName == null || tableName.Length == 0)
				throw new ArgumentNullException("tableName");

			// At least one key column is required, because the column list starts with
			// pkcolumnDdls[0] with no leading comma.
			if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
				throw new ArgumentException("Cannot build an entity with no primary keys.");

			StringBuilder builder = new StringBuilder();

			builder.AppendFormat("CREATE TABLE {0} (", DataStore.GetQualifiedName(tableName));
			
			builder.AppendFormat("{0} ", pkcolumnDdls[0]);

			for( int i = 1; i < pkcolumnDdls.Length; i++ )
			{
				builder.AppendFormat(",{0} ", pkcolumnDdls[i]);
			}
			
			foreach(string columnDll in columnDdls)
			{
				builder.AppendFormat(",{0} ", columnDll);
			}

			if (_pks.Count > 0)
			{
				builder.Append(", PRIMARY KEY (");
				builder.AppendFormat("{0} ", DataStore.GetQualifiedName(_pks[0].ToString()));
				for (int i = 1; i < _pks.Count; i++)
				{
					builder.AppendFormat(",{0} ", DataStore.GetQualifiedName(_pks[i].ToString()));
				}
				builder.Append(") ");
			}
			
			// InnoDB is the engine that gives the foreign keys and transactions reported by
			// Supports. ENGINE is the syntax MySQL has taken since 4.0 and MariaDB takes alone.
			builder.Append(") ENGINE = InnoDB;");

			return builder.ToString();
		}

		protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			StringBuilder builder = new StringBuilder();

			// GetColumnTypeDdl may change storageLength through ref, so the length is written only
			// if it is still positive after that call.
			int storageLength = fieldDefn.DataType.StorageLength;
			builder.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref storageLength));

			if (storageLength > 0)
				// If it has a storageLength; it is a fixed width data type.
				builder.AppendFormat("({0})", storageLength);

			if (fieldDefn.DataType.IsNullable)
				builder.Append(" NULL");
			else
				// Override with "Not Null".
				builder.Append(" NOT NULL");

			return builder.ToString();
		}

		/// <summary>
		/// Key columns are always NOT NULL, whatever the data type's nullability.
		/// </summary>
		protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			_pks.Add(fieldDefn.ColumnName);
			StringBuilder builder = new StringBuilder();
			
			int storageLength = fieldDefn.DataType.StorageLength;
			builder.AppendFormat("{0} {1}", DataStore.GetQualifiedName(fieldDefn.ColumnName), GetColumnTypeDdl(fieldDefn.DataType, ref storageLength));
			
			if (storageLength > 0)
				// If it has a storageLength; it is a fixed width data type.
				builder.AppendFormat(" ({0})", storageLength);
			
			builder.Append(" NOT NULL ");
			
			// AUTO_INCREMENT is added only when the identity is generated by the database.
			if (fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation ==
				IdentityGenerationLocation.Repository)
				// Set the autoincrement.
				builder.Append(" AUTO_INCREMENT");

			return builder.ToString();
		}

		#endregion

	}
}
