using System;
using System.Data;
using System.Data.Hsql;
using System.Collections.Specialized;
using Retina;

namespace Retina.DataStore.SharpHsql {
	/// <summary>
	/// EntityPersister for SharpHsql datastores
	/// </summary>
	public class SharpHsqlEntityPersister : BaseEntityPersister {
		
		/// <summary>
		/// Parameterless constructor.
		/// </summary>
		public SharpHsqlEntityPersister() {}

		/// <summary>
		/// Constructor. Allows this to be cretaed through Reflection etc.
		/// </summary>
		/// <param name="parameters"></param>
		public SharpHsqlEntityPersister(NameValueCollection parameters) : base(parameters) {}

		/// <summary>
		/// Prepares the query command for result paging.
		/// </summary>
		/// <param name="dataStore">The datastore.</param>
		/// <param name="entityDefn">The entity being retrieved.</param>
		/// <param name="queryCommand">The query command.</param>
		/// <param name="startRow">The row to begin retrieval.</param>
		/// <param name="endRow">The row to end retrieval.</param>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow) {

			// Get query command text...
			string commandText = queryCommand.CommandText;

			// Get paging statement...
			string pagingStatement = "SELECT LIMIT {0} {1} {2}";

			// Get limit data...
			int limit = (endRow - startRow) + 1;
			// This drops the first six characters, which are expected to be SELECT, and throws on
			// shorter text. With startRow 11 and endRow 20 the query "SELECT a FROM T" becomes
			// "SELECT LIMIT 10 10 a FROM T": a zero-based offset of 10 and a count of 10.
			string fields = commandText.Substring(6);

			// Set new query command text...
			queryCommand.CommandText = string.Format(pagingStatement, startRow - 1, limit, fields);
		}

		/// <summary>
		/// Returns the SQL to use for fetching an identity key.
		/// </summary>
		/// <returns></returns>
		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field) {
			
			// Don't need to tell the identity field, since it'll be the last set for this connection...
			return string.Format("SET {0} = IDENTITY();", paramName);
		}

		/// <summary>
		/// Returns the SQL to use for fetching a rowguid key.
		/// </summary>
		/// <returns></returns>
		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field) {

			return string.Empty;
		}

		/// <summary>
		/// Returns the SQL to use for fetching a timestamp from newly inserted record.
		/// </summary>
		/// <returns></returns>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex) {

			// Re-fetch the row defined by the primary keys :)
			string commandText = "SELECT {0} = {1} FROM {2} WHERE {3} = {4}";
			// This needs at least one key definition. paramIndex is incremented per key column, so
			// each key parameter takes the next index, starting at the one passed in.
			string script = string.Format(commandText, paramName, dataStore.GetQualifiedName(field.ColumnName), dataStore.GetQualifiedName(entityDefn.TableName), dataStore.GetQualifiedName(entityDefn.KeyDefns[0].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[0].ColumnName, paramIndex++));
			if(entityDefn.KeyDefns.Length > 1) {
				for(int i = 1; i < entityDefn.KeyDefns.Length; i++) {
					// The second and later key columns are added as AND conditions in KeyDefns
					// order.
					script += string.Format(" AND {0} = {1}", dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName, paramIndex++));
				}
			}
			return script + ";";
		}

		/// <summary>
		/// Returns any function necessary to retrieve a timestamp value.
		/// </summary>
		/// <returns></returns>
		public override string GetTimestampFunction() {
			
			return "CURRENT_TIMESTAMP";
		}

		/// <summary>
		/// Binary columns are written with the row.
		/// </summary>
		public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Set the Timestamp data type.
		/// </summary>
		/// <param name="param"></param>
		/// <param name="dataType"></param>
		/// <param name="data"></param>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data) {

			// set the underlying type...
			SharpHsqlParameter sqlParam = (SharpHsqlParameter) param;

			// The match is on the type's simple Name, so any base type named Timestamp takes this
			// branch.
			switch(dataType.BaseType.Name) {
				case "Timestamp" :
					sqlParam.DbType = System.Data.DbType.DateTime;
					// data must be a Timestamp here. Null or any other type throws.
					Timestamp ts = (Timestamp) data;
					// The parameter is sent as DateTime holding the timestamp's StorageValue.
					param.Value = ts.StorageValue;
					break;
				default :
					// NOTE : Data types are set within the Data Type definition...
					base.SetParameterDataType(param, dataType, data);
					break;
			}
		}
	}
}
