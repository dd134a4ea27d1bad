/*
 * Adapts entity persistence to MySQL: paging, reading back generated identity and timestamp
 * values, and mapping framework data types onto typed connector parameters. Paging rewrites an
 * already built select command in place. The select-string methods return SQL text that callers
 * run after an insert or update. SetParameterDataType casts each parameter to MySqlParameter and
 * sets the connector type and value for each base type name, deferring unknown names to the base
 * class.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.IO;

using MySql.Data.MySqlClient;

using Retina;

using DataUtils = Retina.Utility.DataUtils;

namespace Retina.DataStore.MySql
{
	public class MySql4EntityPersister : BaseEntityPersister
	{
		public MySql4EntityPersister() : base () {}

		public MySql4EntityPersister(NameValueCollection parameters) : base (parameters) {}

		public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn,
			EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			throw new NotSupportedException();
		}
		
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow,
			int endRow)
		{
			// MySQL does paging differently from MS sql..
			string selectCommandText = queryCommand.CommandText;

			// strip any ';' char they may be at end..
			if (selectCommandText.EndsWith(";"))
			{
				// Only one trailing semicolon is removed, so the LIMIT clause becomes part of the
				// same statement.
				selectCommandText = selectCommandText.Substring(0, selectCommandText.Length - 1);
			}
			string mySql = "{0} LIMIT {1}, {2};";

			// Rows are 1-based and both ends are inclusive. LIMIT takes a 0-based offset and a
			// count. Example: startRow 11 and endRow 20 give LIMIT 10, 10.
			selectCommandText = string.Format(mySql, selectCommandText, startRow -1, endRow - startRow +1);
			queryCommand.CommandText = selectCommandText;
		}
		
		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			// LAST_INSERT_ID returns the AUTO_INCREMENT value generated on the same connection. It
			// must run on the connection that did the insert. The alias is the member name in
			// backticks, so the result column matches the field.
			return string.Format("SELECT LAST_INSERT_ID() AS {0}{1}{2}",
				dataStore.GetObjectPreffix(), field.Member.Name, dataStore.GetObjectSuffix());
		}

		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			// An empty string means no row-GUID readback query is issued.
			return string.Empty;
		}

		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			string cmd = "SELECT {0} FROM {1} WHERE {2} = {3}";

			// The first key column is placed in the WHERE clause. Any other key columns are joined
			// with AND below, each taking the next parameter index. paramIndex is a value
			// parameter, so the caller's index does not advance.
			string fieldNames = String.Format(
				cmd,
				dataStore.GetQualifiedName(field.ColumnName),
				dataStore.GetQualifiedName(entityDefn.TableName),
				dataStore.GetQualifiedName(entityDefn.KeyDefns[0].ColumnName),
				dataStore.GetParameterText(entityDefn.KeyDefns[0].ColumnName,
				paramIndex++));

			if (entityDefn.KeyDefns.Length > 1)
			{
				for( int i = 1; i < entityDefn.KeyDefns.Length; i++ )
				{
					fieldNames += string.Format(" AND {0} = {1}",
						dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName),
						dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName,
						paramIndex++));
				}
			}

			return fieldNames;
		}

		public override string GetTimestampFunction()
		{
			// No timestamp function is returned. The server fills TIMESTAMP columns itself.
			return string.Empty;
		}

		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data )
		{
			MySqlParameter parm = (MySqlParameter)param;
			// Unsigned integer types use the unsigned MySqlDbType values. Boolean is sent as an
			// unsigned byte.
			switch (dataType.BaseTypeName)
			{
				case "Byte":
					parm.MySqlDbType = MySqlDbType.UByte;
					parm.Value = data;
					break;
				case "Boolean":
					parm.MySqlDbType = MySqlDbType.UByte;
					parm.Value = data;
					break;
				case "Decimal":
					parm.MySqlDbType = MySqlDbType.Decimal;
					parm.Value = data;
					break;
				case "Double":
					parm.MySqlDbType = MySqlDbType.Double;
					parm.Value = data;
					break;
				case "Single":
					parm.MySqlDbType = MySqlDbType.Float;
					parm.Value = data;
					break;
				case "Int16":
					parm.MySqlDbType = MySqlDbType.Int16;
					parm.Value = data;
					break;
				case "UInt16":
					parm.MySqlDbType = MySqlDbType.UInt16;
					parm.Value = data;
					break;
				case "Int32":
					parm.MySqlDbType = MySqlDbType.Int32;
					parm.Value = data;
					break;
				case "UInt32":
					parm.MySqlDbType = MySqlDbType.UInt32;
					parm.Value = data;
					break;
				case "Int64":
					parm.MySqlDbType = MySqlDbType.Int64;
					parm.Value = data;
					break;
				case "UInt64":
					parm.MySqlDbType = MySqlDbType.UInt64;
					parm.Value = data;
					break;
				case "String":
				case "Char":
					parm.MySqlDbType = MySqlDbType.VarChar;
					parm.Value = data;
					break;
				case "DateTime":
					parm.MySqlDbType = MySqlDbType.DateTime;
					parm.Value = data;
					break;
				case "Stream":
				case "Object":
				case "Byte[]":
					parm.MySqlDbType = MySqlDbType.LongBlob;
					// Byte arrays also set Size to their length, so the whole array is sent.
					// Streams and other objects are passed as they stand.
					if (data is byte[])
					{
						byte[] bytes = (byte[])data;
						parm.Value = bytes;
						parm.Size = bytes.Length;
						break;
					}
					parm.Value = data;
					break;				
				case "TimeSpan":
					parm.MySqlDbType = MySqlDbType.UInt64;
					// The null check comes before the cast, so null values pass through without an
					// invalid cast. Other values are stored as their tick count.
					if (!Retina.Utility.DataUtils.IsNullValue(data))
						parm.Value = ((TimeSpan)data).Ticks;
					else
						parm.Value = data;
					break;
				case "Guid":
					parm.MySqlDbType = MySqlDbType.VarChar;
					if (data is Guid)
					{
						// Format "N" gives 32 hex digits without hyphens, which matches the size
						// set next. Values that are not a Guid pass through unchanged.
						parm.Value = ((Guid)data).ToString("N");
						parm.Size = 32;
					}
					else
						parm.Value = data;
					break;
				case "Timestamp":
					parm.MySqlDbType = MySqlDbType.Timestamp;
					// The cast throws if data is not a Timestamp, including null. Only its
					// StorageValue is sent.
					Timestamp ts = (Timestamp) data;
					parm.Value = ts.StorageValue;
					break;
				default:
					base.SetParameterDataType(param, dataType, data);
					break;
			}

		}
	}
}
