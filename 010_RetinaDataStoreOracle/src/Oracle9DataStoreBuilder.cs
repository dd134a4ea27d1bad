/*
 * Generates and runs Oracle DDL for the data store: it creates and drops tablespaces and creates
 * tables. For entities with repository-generated keys, it also creates a sequence and a
 * before-insert trigger that fills the key. CreateTable resets the key list and, when asked, drops
 * the trigger, sequence and table before deferring to the base class. The overrides
 * GetPkColumnDdl, GetColumnDdl and GetTableDdl supply column and table text; GetPkColumnDdl
 * records key names in _pks, and GetTableDdl reads them for the PRIMARY KEY clause.
 * GetColumnTypeDdl maps framework type names to Oracle column types.
 */
using System;
using System.Collections;
using System.Data.OracleClient;
using System.Text;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// An Oracle9DataStoreBuilder helps when creating data stores in Oracle 9.
	/// </summary>
	public class Oracle9DataStoreBuilder : BaseDataStoreBuilder
	{
		/// <summary>
		/// Key column names in the order GetPkColumnDdl received them; replaced by a new list at
		/// the start of each CreateTable.
		/// </summary>
		ArrayList _pks;

		internal Oracle9DataStoreBuilder(IDataStore dataStore)
			: base(dataStore)
		{
			_pks = new ArrayList();
		}

		/// <summary>
		/// The drop runs only when delete is set; creation then runs only if ExistsDB reports that
		/// the tablespace is absent.
		/// </summary>
		public override void Create(bool delete)
		{
			if (delete && ExistsDB(this.DataStore.DatabaseName))
			{
				DropDB(this.DataStore.DatabaseName);
			}
			if (!ExistsDB(this.DataStore.DatabaseName))
			{
				CreateDB(this.DataStore.DatabaseName);
			}
		}

		public Oracle9DataStore DataStore
		{
			get
			{
				return (Oracle9DataStore)base.DataStore;
			}
		}

		/// <summary>
		/// Returns true for every name without querying the database.
		/// </summary>
		private bool ExistsDB(string db)
		{
			return true;
		}

		private void CreateDB(string db)
		{
			StringBuilder Create = new StringBuilder();
			// The database name is used as the tablespace name; any exception from the DDL is
			// swallowed, so Create carries on whatever the outcome.
			Create.AppendFormat("CREATE TABLESPACE {0}{1}", this.DataStore.GetQualifiedName(db), this.DataStore.GetQuerySeparator());
			try
			{
				base.ExecuteDdl(Create.ToString());
			}
			catch
			{
			}
		}

		private void DropDB(string db)
		{
			try
			{
				// Errors are swallowed here too, so dropping a tablespace that is absent does not
				// throw.
				base.ExecuteDdl("DROP TABLESPACE " + this.DataStore.GetQualifiedName(db) + this.DataStore.GetQuerySeparator());
			}
			catch
			{
			}
		}

		public override void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			// A new list keeps key names from a previously created table out of this table's
			// PRIMARY KEY clause.
			_pks = new ArrayList();
			string tableName = base.GetTableName(entityType);
			// Sequence and trigger names are derived from the table name; table Orders gives
			// Orders_seq and Orders_bir. Oracle9EntityPersister reads CURRVAL from the same _seq
			// name.
			string seqName = this.DataStore.GetQualifiedName(tableName + "_seq");
			string trgrName = this.DataStore.GetQualifiedName(tableName + "_bir");

			EntityStorageDefn Defn = EntityDefnCache.Get(entityType);

			// Deal with the recreation of the trigger and sequence if we are to remove the table.
			if (isTableToBeDropped)
			{
				// Each drop has its own empty catch, so a missing trigger, sequence or table does
				// not stop the remaining drops or the recreation.
				if (Defn.HasRepositoryGeneratedKeys)
				{
					try
					{
						base.ExecuteDdl("DROP TRIGGER " + trgrName);
					}
					catch
					{
					}
					try
					{
						base.ExecuteDdl("DROP SEQUENCE " + seqName);
					}
					catch
					{
					}
				}
				try
				{
					base.ExecuteDdl(this.GetTableDropScript(tableName));
				}
				catch
				{
				}
			}

			// Create the table using the base
			base.CreateTable(entityType, isTableToBeDropped);

			// Now we just need to add sequence generation of the primary key
			if (Defn.HasRepositoryGeneratedKeys)
			{
				string sPKName = String.Empty;
				// Takes the first key field that is an identity generated in the repository; if
				// none matches, sPKName stays empty.
				foreach (FieldDefn field in (ArrayList)Defn.KeyDefns)
				{
					if ((field.IsIdentity) && (field.IdGenerationLocation == IdentityGenerationLocation.Repository))
					{
						sPKName = field.ColumnName;
						break;
					}
				}

				// The sequence is created with Oracle's default start and increment.
				base.ExecuteDdl("CREATE SEQUENCE " + seqName);

				// The trigger rejects any insert that supplies the key and otherwise fills it from
				// NEXTVAL. That NEXTVAL call is what makes CURRVAL readable in the same session
				// for GetIdentitySelectString.
				string strigSQL = "CREATE OR REPLACE TRIGGER {0} BEFORE INSERT ON {1} " +
					"FOR EACH ROW BEGIN " +
					" IF :new.{2} IS NOT NULL THEN" +
					"   RAISE_APPLICATION_ERROR(-20000, 'Cannot insert an Identity column.'); " +
					"ELSE" +
					"   SELECT {3}.NEXTVAL INTO :new.{2} FROM dual; " +
					"END IF; " +
					"END;";
				base.ExecuteDdl(String.Format(strigSQL,
					trgrName,
					this.DataStore.GetQualifiedName(tableName),
					this.DataStore.GetQualifiedName(sPKName),
					seqName
					));
			}
		}

		private string GetTableDropScript(string tableName)
		{
			StringBuilder Create = new StringBuilder();
			Create.AppendFormat("DROP TABLE {0}", this.DataStore.GetQualifiedName(tableName));
			return Create.ToString();
		}

		protected override string GetTableDdl(bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls)
		{
			// An empty name is rejected as well as null.
			if (tableName == null || tableName.Length == 0)
			{
				throw new ArgumentNullException("tableName");
			}
			if (pkcolumnDdls == null || pkcolumnDdls.Length == 0)
			{
				throw new InvalidOperationException("Cannot build an entity with no primary keys.");
			}

			StringBuilder Create = new StringBuilder();
			string sDBName = this.DataStore.DatabaseName;
			// The table name is also qualified with DatabaseName.
			Create.Append("CREATE TABLE " + this.DataStore.GetQualifiedName(sDBName, tableName) + " (");
			Create.Append(pkcolumnDdls[0]);
			for (int i = 1; i < pkcolumnDdls.Length; i++)
			{
				Create.Append("," + pkcolumnDdls[i]);
			}
			foreach (string columnDdl in columnDdls)
			{
				Create.Append("," + columnDdl);
			}
			// Key names come from _pks rather than from pkcolumnDdls, so the key DDLs must have
			// been produced through GetPkColumnDdl during this same CreateTable call. Each name is
			// followed by a space before the next comma.
			Create.Append(", PRIMARY KEY(");
			Create.Append(this.DataStore.GetQualifiedName(_pks[0].ToString()) + " ");
			for (int i = 1; i < _pks.Count; i++)
			{
				Create.Append("," + this.DataStore.GetQualifiedName(_pks[i].ToString()) + " ");
			}
			Create.Append("))");
			return Create.ToString();
		}

		protected override string GetColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			StringBuilder sb = new StringBuilder();
			// The type mapper can set length to 0 to suppress the size. For example, a nullable
			// String of length 50 on column Name gives Name VARCHAR2(50) NULL, with the name
			// qualified by the data store.
			int length = fieldDefn.DataType.StorageLength;
			sb.AppendFormat("{0} {1}",
				this.DataStore.GetQualifiedName(fieldDefn.ColumnName),
				GetColumnTypeDdl(fieldDefn.DataType, ref length));
			if (length > 0)
			{
				sb.AppendFormat("({0})", length);
			}
			if (fieldDefn.DataType.IsNullable)
			{
				sb.Append(" NULL");
			}
			else
			{
				sb.Append(" NOT NULL");
			}
			return sb.ToString();
		}

		protected override string GetPkColumnDdl(string tableName, FieldDefn fieldDefn)
		{
			// Recording the name here is what feeds the PRIMARY KEY clause built in GetTableDdl.
			_pks.Add(fieldDefn.ColumnName);

			StringBuilder sb = new StringBuilder();
			int length = fieldDefn.DataType.StorageLength;
			sb.AppendFormat("{0} {1}",
				this.DataStore.GetQualifiedName(fieldDefn.ColumnName),
				GetColumnTypeDdl(fieldDefn.DataType, ref length));
			if (length > 0)
			{
				sb.AppendFormat("({0})", length);
			}
			// Key columns are always NOT NULL, whatever the data type's nullability says.
			sb.Append(" NOT NULL");
			return sb.ToString();
		}

		/// <summary>
		/// Switches on the type's base name, and names not listed throw. Only the long-text and
		/// binary branches clear storageLength; every other branch leaves it as passed, so a
		/// positive StorageLength is written as a size after the returned type.
		/// </summary>
		public override string GetColumnTypeDdl(BaseDataType storageType, ref int storageLength)
		{
			switch (storageType.BaseTypeName)
			{
				case "Boolean":
					return "SMALLINT";
				case "Int16":
					return "SMALLINT";
				case "UInt16":
					return "NUMBER(5)";
				case "Int32":
					return "INT";
				case "UInt32":
					return "NUMBER(10)";
				case "Int64":
				case "TimeSpan":
					return "NUMERIC(19)";
				case "UInt64":
					return "NUMERIC(20)";
				case "Single":
				case "Double":
					return "NUMBER";
				case "String":
					// Long text drops the length and becomes NCLOB or CLOB depending on Unicode;
					// other text becomes NVARCHAR2 or VARCHAR2, and the caller appends the length.
					if (storageType is StringDataType && (((StringDataType)storageType).IsLongText)
						|| storageType is NullableStringDataType && (((NullableStringDataType)storageType).IsLongText))
					{
						storageLength = 0;
						if (storageType is StringDataType && (((StringDataType)storageType).IsUnicode) ||
							storageType is NullableStringDataType && (((NullableStringDataType)storageType).IsUnicode))
						{
							return "NCLOB";
						}
						return "CLOB";
					}
					if (storageType is StringDataType && (((StringDataType)storageType).IsUnicode) ||
						storageType is NullableStringDataType && (((NullableStringDataType)storageType).IsUnicode))
					{
						return "NVARCHAR2";
					}
					return "VARCHAR2";
				case "Guid":
					// Guids are stored as 32 characters, matching the hyphen-free "N" format that
					// the persisters bind.
					return "CHAR(32)";
				case "DateTime":
					return "DATE";
				case "Byte":
					return "SMALLINT";
				case "Char":
					return "CHAR";
				case "Decimal":
					return "NUMERIC";
				case "Stream":
				case "Object":
				case "Byte[]":
					storageLength = 0;
					// Binary and object data go to LONG RAW, with no size.
					return "LONG RAW";
				case "Timestamp":
					// The column default fills the timestamp on insert from the database clock.
					return "TIMESTAMP DEFAULT SYSTIMESTAMP";
				default:
					throw new Exception("Could not map " + storageType + " to a Oracle type");
			}
		}
	}
}
