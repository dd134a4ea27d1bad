using System;
using System.Collections.Specialized;
using System.Data;

namespace Retina.DataStore.VistaDB3
{
	/// <summary>
	/// This EntityPersister is used with data stored in VistaDB 3.x databases.
	/// </summary>
	public class VistaDB3EntityPersister : BaseEntityPersister
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="VistaDB3EntityPersister"/> class.
		/// </summary>
		public VistaDB3EntityPersister()
		{
		}

		/// <summary>
		/// Initializes a new instance from configuration parameters.
		/// </summary>
		/// <param name="parameters">The parameters.</param>
		public VistaDB3EntityPersister(NameValueCollection parameters)
			: base(parameters)
		{
		}
		#endregion

		#region Binary Column Methods

		/// <summary>
		/// Uploads the binary column stream.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="fieldDefn">The field defn.</param>
		/// <param name="entityDefn">The entity defn.</param>
		/// <param name="txnContext">The TXN context.</param>
		public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			// Streaming binary data into a column always throws for this store, so binary columns
			// need another way to be written.
			throw new NotSupportedException();
		}

		#endregion

		#region SQL Statement Generation methods

		/// <summary>
		/// Numbers the rows of the query in its order (by default the key) and keeps startRow to endRow.
		/// </summary>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow)
		{
			string command = queryCommand.CommandText;
			int fromPos = command.ToUpper().IndexOf(" FROM ");
			int orderByPos = command.ToUpper().IndexOf(" ORDER BY ");
			string orderBy;
			if (orderByPos < 0)
			{
				orderByPos = command.Length;
				orderBy = dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
				for (int k = 1; k < entityDefn.KeyDefns.Length; k++)
					orderBy += ", " + dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[k].ColumnName);
			}
			else
			{
				orderBy = command.Substring(orderByPos + " ORDER BY ".Length);
			}
			queryCommand.CommandText = string.Format("WITH PagingSet AS ( {0}, ROW_NUMBER() OVER ( ORDER BY {1} ) AS RowNumber {2} ) SELECT * FROM PagingSet WHERE RowNumber BETWEEN {3} AND {4}",
				command.Substring(0, fromPos), orderBy, command.Substring(fromPos, orderByPos - fromPos), startRow, endRow);
		}

		/// <summary>
		/// Returns the query of the identity the last insert generated, named after the member.
		/// </summary>
		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Format("SELECT @@IDENTITY AS {0}{1}{2}", dataStore.GetObjectPreffix(), field.Member.Name, dataStore.GetObjectSuffix());
		}

		/// <summary>
		/// Generated Guids are not read back.
		/// </summary>
		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Empty;
		}

		/// <summary>
		/// Returns the query of the row's timestamp, by its key parameters numbered from paramIndex.
		/// </summary>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			string result = string.Format("SELECT {0} FROM {1} WHERE ", dataStore.GetQualifiedName(field.ColumnName), dataStore.GetQualifiedName(entityDefn.TableName));
			for (int i = 0; i < entityDefn.KeyDefns.Length; i++)
			{
				result += string.Format(i == 0 ? "{0} = {1}" : " AND {0} = {1}", dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName, paramIndex++));
			}
			return result;
		}

		/// <summary>
		/// Timestamp columns are set by the database.
		/// </summary>
		public override string GetTimestampFunction()
		{
			return string.Empty;
		}

		/// <summary>
		/// Sends a timestamp as its stored bytes.
		/// </summary>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
		{
			if (dataType.BaseTypeName == "Timestamp")
			{
				param.DbType = DbType.Binary;
				param.Value = ((Timestamp)data).StorageValue;
				return;
			}
			base.SetParameterDataType(param, dataType, data);
		}

		#endregion
	}
}
