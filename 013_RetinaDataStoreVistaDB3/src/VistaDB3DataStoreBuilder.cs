using System;
using System.Collections;
using System.IO;
using System.Text;
using VistaDB.Provider;

namespace Retina.DataStore.VistaDB3
{
	/// <summary>
	/// This builder is used to create VistaDB 3.x databases.
	/// </summary>
	public class VistaDB3DataStoreBuilder : BaseDataStoreBuilder
	{
		/// <summary>
		/// The key column names recorded by GetPkColumnDdl for the table being built.
		/// </summary>
		private ArrayList _pks = new ArrayList();

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="VistaDB3DataStoreBuilder"/> class.
		/// </summary>
		/// <param name="dataStore">The data store.</param>
		public VistaDB3DataStoreBuilder(IDataStore dataStore)
			: base(dataStore)
		{
		}
		#endregion

		#region Create Methods
		/// <summary>
		/// Creates the database file, deleting an existing one first if requested.
		/// </summary>
		/// <param name="delete">Whether the existing database should be deleted.</param>
		public override void Create(bool delete)
		{
			string file = ((VistaDBConnection)DataStore.GetConnection()).DataSource;
			if (delete && File.Exists(file))
				File.Delete(file);
			if (!File.Exists(file))
				ExecuteScalar(string.Format("CREATE DATABASE '{0}'", file), null);
		}

		/// <summary>
		/// Creates the table for an entity type. An existing table is dropped on its own first, and
		/// a failed drop (no such table) is ignored.
		/// </summary>
		/// <param name="entityType">The entity type.</param>
		/// <param name="isTableToBeDropped">Whether the table should be dropped before being created.</param>
		public override void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			_pks = new ArrayList();
			if (isTableToBeDropped)
			{
				try
				{
					ExecuteDdl(string.Format("DROP TABLE {0}", DataStore.GetQualifiedName(GetTableName(entityType))));
				}
				catch
				{
				}
			}
			base.CreateTable(entityType, false);
		}
		#endregion

		#region DDL Builders
		/// <summary>
		/// Returns the CREATE TABLE statement, with the key columns as its primary key.
		/// </summary>
		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
		{
			if (tableName == null || tableName.Length == 0)
				throw new ArgumentNullException("tableName");
			if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
				throw new ArgumentException("Cannot build an entity with no primary keys.");

			StringBuilder ddl = new StringBuilder();
			ddl.AppendFormat("CREATE TABLE {0} ({1}", DataStore.GetQualifiedName(tableName), string.Join(", ", pkcolumnDdls));
			foreach (string columnDdl in columnDdls)
				ddl.AppendFormat(", {0}", columnDdl);
			ddl.AppendFormat(", CONSTRAINT [PK_{0}] PRIMARY KEY (", tableName);
			for (int i = 0; i < _pks.Count; i++)
				ddl.AppendFormat(i == 0 ? "{0}" : ", {0}", DataStore.GetQualifiedName(_pks[i].ToString()));
			ddl.Append("))");
			return ddl.ToString();
		}

		/// <summary>
		/// Returns the DDL of a column.
		/// </summary>
		protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			return GetColumnTypedDdl(fieldDefn) + (fieldDefn.DataType.IsNullable ? " NULL" : " NOT NULL");
		}

		/// <summary>
		/// Returns the DDL of a key column; keys the database generates are IDENTITY columns.
		/// </summary>
		protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			_pks.Add(fieldDefn.ColumnName);
			string ddl = GetColumnTypedDdl(fieldDefn) + " NOT NULL";
			if (fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository && !(fieldDefn.DataType is GuidDataType))
				ddl += " IDENTITY (1, 1)";
			return ddl;
		}

		/// <summary>
		/// The column's name and type, with the length where the type keeps one.
		/// </summary>
		private string GetColumnTypedDdl(FieldDefn fieldDefn)
		{
			int length = fieldDefn.DataType.StorageLength;
			string type = GetColumnTypeDdl(fieldDefn.DataType, ref length);
			return DataStore.GetQualifiedName(fieldDefn.ColumnName) + " " + type + (length > 0 ? " (" + length + ")" : "");
		}

		/// <summary>
		/// Returns the VistaDB type of a column; long text, Guids, timestamps and binary data take no length.
		/// </summary>
		public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
		{
			switch (storageType.BaseTypeName)
			{
				case "Boolean": return "bit";
				case "Byte": return "tinyint";
				case "Int16": return "smallint";
				case "Int32": return "int";
				case "Int64":
				case "TimeSpan": return "bigint";
				case "Single": return "real";
				case "Double": return "float";
				case "Decimal": return "decimal";
				case "Char": return "nchar";
				case "String":
					if (storageType.IsLongText)
					{
						storageLength = 0;
						return "ntext";
					}
					return "nvarchar";
			}
			storageLength = 0;
			switch (storageType.BaseTypeName)
			{
				case "Guid": return "uniqueidentifier";
				case "DateTime": return "datetime";
				case "Timestamp": return "timestamp";
				case "Stream":
				case "Object":
				case "Byte[]": return "image";
				default:
					throw new Exception("Could not map " + storageType.BaseTypeName + " to a VistaDB type");
			}
		}
		#endregion
	}
}
