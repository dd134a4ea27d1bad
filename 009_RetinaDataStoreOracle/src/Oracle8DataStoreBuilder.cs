using System;
using System.Collections;
using System.Text;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// Builds tables in an Oracle 8 schema: as the Oracle 9 builder, with a sequence and a BEFORE INSERT
	/// trigger for keys the database generates, and DATE columns where Oracle 9 has TIMESTAMP.
	/// </summary>
	public class Oracle8DataStoreBuilder : BaseDataStoreBuilder
	{
		/// <summary>
		/// The key column names recorded by GetPkColumnDdl for the table being built.
		/// </summary>
		private ArrayList _pks = new ArrayList();

		internal Oracle8DataStoreBuilder(IDataStore dataStore)
			: base(dataStore)
		{
		}

		public Oracle8DataStore DataStore
		{
			get { return (Oracle8DataStore)base.DataStore; }
		}

		/// <summary>
		/// Makes the tablespace named after the database, dropping it first if asked; either fails
		/// quietly where the user may not do it or it is already so.
		/// </summary>
		public override void Create(bool delete)
		{
			if (delete)
			{
				TryDdl("DROP TABLESPACE " + DataStore.GetQualifiedName(DataStore.DatabaseName));
			}
			TryDdl("CREATE TABLESPACE " + DataStore.GetQualifiedName(DataStore.DatabaseName));
		}

		private void TryDdl(string ddl)
		{
			try
			{
				ExecuteDdl(ddl);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Creates the table; a key the database generates gets the sequence T_seq, which the trigger
		/// T_bir reads on each insert.
		/// </summary>
		public override void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			_pks = new ArrayList();
			string tableName = GetTableName(entityType);
			string sequence = DataStore.GetQualifiedName(tableName + "_seq");
			string trigger = DataStore.GetQualifiedName(tableName + "_bir");
			EntityStorageDefn defn = EntityDefnCache.Get(entityType);
			if (isTableToBeDropped)
			{
				if (defn.HasRepositoryGeneratedKeys)
				{
					TryDdl("DROP TRIGGER " + trigger);
					TryDdl("DROP SEQUENCE " + sequence);
				}
				TryDdl("DROP TABLE " + DataStore.GetQualifiedName(tableName));
			}
			base.CreateTable(entityType, false);
			if (defn.HasRepositoryGeneratedKeys)
			{
				string key = string.Empty;
				foreach (FieldDefn field in (ArrayList)defn.KeyDefns)
				{
					if (field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository)
					{
						key = field.ColumnName;
						break;
					}
				}
				ExecuteDdl("CREATE SEQUENCE " + sequence);
				ExecuteDdl(string.Format("CREATE OR REPLACE TRIGGER {0} BEFORE INSERT ON {1} FOR EACH ROW BEGIN " +
					" IF :new.{2} IS NOT NULL THEN   RAISE_APPLICATION_ERROR(-20000, 'Cannot insert an Identity column.'); " +
					"ELSE   SELECT {3}.NEXTVAL INTO :new.{2} FROM dual; END IF; END;",
					trigger, DataStore.GetQualifiedName(tableName), DataStore.GetQualifiedName(key), sequence));
			}
		}

		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
		{
			if (tableName == null || tableName.Length == 0)
			{
				throw new ArgumentNullException("tableName");
			}
			if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
			{
				throw new InvalidOperationException("Cannot build an entity with no primary keys.");
			}
			StringBuilder create = new StringBuilder();
			create.Append("CREATE TABLE " + DataStore.GetQualifiedName(DataStore.DatabaseName, tableName) + " (");
			create.Append(string.Join(",", pkcolumnDdls));
			foreach (string columnDdl in columnDdls)
			{
				create.Append("," + columnDdl);
			}
			create.Append(", PRIMARY KEY(");
			for (int i = 0; i < _pks.Count; i++)
			{
				create.Append((i == 0 ? "" : ",") + DataStore.GetQualifiedName(_pks[i].ToString()));
			}
			create.Append("))");
			return create.ToString();
		}

		protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			return GetColumnTypedDdl(fieldDefn) + (fieldDefn.DataType.IsNullable ? " NULL" : " NOT NULL");
		}

		protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			_pks.Add(fieldDefn.ColumnName);
			return GetColumnTypedDdl(fieldDefn) + " NOT NULL";
		}

		/// <summary>
		/// The column's name and type, with the length where the type keeps one.
		/// </summary>
		private string GetColumnTypedDdl(FieldDefn fieldDefn)
		{
			int length = fieldDefn.DataType.StorageLength;
			string type = GetColumnTypeDdl(fieldDefn.DataType, ref length);
			return DataStore.GetQualifiedName(fieldDefn.ColumnName) + " " + type + (length > 0 ? "(" + length + ")" : "");
		}

		public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
		{
			switch (storageType.BaseTypeName)
			{
				case "Boolean":
				case "Byte":
				case "Int16":
					return "SMALLINT";
				case "Int32":
					return "INT";
				case "Char":
					return "CHAR";
				case "String":
					if (storageType.IsLongText)
					{
						storageLength = 0;
						return storageType.IsUnicode ? "NCLOB" : "CLOB";
					}
					return storageType.IsUnicode ? "NVARCHAR2" : "VARCHAR2";
			}
			storageLength = 0;
			switch (storageType.BaseTypeName)
			{
				case "UInt16":
					return "NUMBER(5)";
				case "UInt32":
					return "NUMBER(10)";
				case "Int64":
				case "TimeSpan":
					return "NUMBER(19)";
				case "UInt64":
					return "NUMBER(20)";
				case "Single":
				case "Double":
				case "Decimal":
					return "NUMBER";
				case "Guid":
					return "CHAR(32)";
				case "DateTime":
					return "DATE";
				case "Stream":
				case "Object":
				case "Byte[]":
					return "LONG RAW";
				case "Timestamp":
					return "DATE DEFAULT SYSDATE";
				default:
					throw new Exception("Could not map " + storageType.BaseTypeName + " to an Oracle 8 type");
			}
		}
	}
}
