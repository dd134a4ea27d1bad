/*
 * Adapts entity persistence to Oracle. It wraps queries for row-number paging and produces
 * follow-up selects that read back a sequence-generated key or a timestamp after a write. It also
 * sets OracleClient parameter types and converted values for framework data types. The identity
 * select relies on the per-table sequence and trigger created by Oracle9DataStoreBuilder, and the
 * Guid binding matches the builder's CHAR(32) column. Types not handled in SetParameterDataType go
 * to the base implementation, and binary stream upload throws NotSupportedException.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Data.OracleClient;
using System.IO;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// An IPersister implementation which allows persistence with Oracle 9.
	/// </summary>
	public class Oracle9EntityPersister : BaseEntityPersister
	{
		public Oracle9EntityPersister()
			: base()
		{ }

		public Oracle9EntityPersister(NameValueCollection parameters)
			: base(parameters)
		{ }

		public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Adjust the command's text to have paging support (i.e. modify the select statement)
		/// </summary>
		/// <param name="queryCommand"></param>
		/// <param name="startRow"></param>
		/// <param name="endRow"></param>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn,
			IDbCommand queryCommand, int startRow, int endRow)
		{
			// The original query is wrapped twice. The inner level numbers rows and keeps those up
			// to endRow; the outer level keeps those above startRow - 1. Oracle's rownum cannot
			// take a lower bound at the same level. Example: startRow 11 and endRow 20 give rownum
			// <= 20 and row_num > 10, which is rows 11 to 20, counted from 1 and inclusive.
			// Results carry an extra row_num column.
			string statement = queryCommand.CommandText;

			string sqlPaging = "SELECT t2.* FROM " +
				"( SELECT t1.*, rownum AS row_num FROM " +
				"( {0} ) t1 WHERE rownum <= {1} ) t2 WHERE row_num > {2}";

			statement = string.Format(sqlPaging, statement, endRow, startRow - 1);

			queryCommand.CommandText = statement;
		}

		/// <summary>
		/// Reads the session's CURRVAL of the table's sequence, aliased to the member name rather
		/// than the column name. Example: table Orders and member Id give SELECT
		/// "Orders_seq".CURRVAL AS "Id" FROM dual.
		/// </summary>
		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			EntityStorageDefn defn = EntityDefnCache.Get(field.DeclaringType);
			const string sql = "SELECT {1}{0}_seq{3}.CURRVAL AS {1}{2}{3} FROM dual";
			return string.Format(sql, defn.TableName, dataStore.GetObjectPreffix(), field.Member.Name, dataStore.GetObjectSuffix());
		}

		/// <summary>
		/// Returns an empty string for every field.
		/// </summary>
		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return String.Empty;
		}

		/// <summary>
		/// Selects the timestamp column, matching every key column to a parameter numbered upward
		/// from paramIndex. Example: keys A and B with paramIndex 1 give WHERE A = :A1 AND B = :B2,
		/// with names qualified by the data store. The increments stay local because paramIndex is
		/// passed by value.
		/// </summary>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			string statement = "SELECT {0} FROM {1} WHERE {2} = {3}";
			string sql = string.Format(statement,
				dataStore.GetQualifiedName(field.ColumnName),
				dataStore.GetQualifiedName(entityDefn.TableName),
				dataStore.GetQualifiedName(entityDefn.KeyDefns[0].ColumnName),
				dataStore.GetParameterText(entityDefn.KeyDefns[0].ColumnName, paramIndex++));
			if (entityDefn.KeyDefns.Length > 1)
			{
				for (int i = 1; i < entityDefn.KeyDefns.Length; i++)
				{
					sql += string.Format(" AND {0} = {1}",
						dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName),
						dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName, paramIndex++));
				}
			}
			return sql;
		}

		public override string GetTimestampFunction()
		{
			// Inserts and updates set the timestamp column to the database's time.
			return "SYSTIMESTAMP";
		}

		/// <summary>
		/// Sets OracleType and binds a value converted into a form OracleClient accepts. In the
		/// numeric and Char cases, values that DataUtils.IsNullValue reports as null are bound
		/// unchanged.
		/// </summary>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
		{
			switch (dataType.BaseTypeName)
			{
				case "DateTime":
					((OracleParameter)param).OracleType = OracleType.DateTime;
					param.Value = data;
					break;
				case "Guid":
					((OracleParameter)param).OracleType = OracleType.VarChar;
					// Only real Guid values become 32 hex digits without hyphens; any other value
					// is bound as it is.
					if (data is Guid)
					{
						param.Value = ((Guid)data).ToString("N");
						param.Size = 32;
					}
					else
					{
						param.Value = data;
					}
					break;
				case "String":
					StringDataType unicodeString = dataType as StringDataType;
					NullableStringDataType nullString = dataType as NullableStringDataType;
					// StringDataType and NullableStringDataType are handled alike. Long text binds
					// as Clob or NClob without a size; other text binds as VarChar or NVarChar,
					// with Size set only when StorageLength is positive. Any other string type
					// keeps the parameter's current type.
					if (unicodeString != null)
					{
						if (unicodeString.IsUnicode)
						{
							if (unicodeString.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.NClob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.NVarChar;
								if (dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
						else
						{
							if (unicodeString.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.Clob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.VarChar;
								if (dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
					}
					else if (nullString != null)
					{
						if (nullString.IsUnicode)
						{
							if (nullString.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.NClob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.NVarChar;
								if (dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
						else
						{
							if (nullString.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.Clob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.VarChar;
								if (dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
					}
					param.Value = data;
					break;
				// UInt64 values can exceed the range of long, so they are bound as decimal
				// numbers.
				case "UInt64":
					((OracleParameter)param).OracleType = OracleType.Number;
					if (!Retina.Utility.DataUtils.IsNullValue(data))
					{
						param.Value = Convert.ToDecimal(data);
					}
					else
					{
						param.Value = data;
					}
					break;
				case "UInt32":
					((OracleParameter)param).OracleType = OracleType.UInt32;
					// Widened to Int64, which holds every UInt32 value.
					if (!Retina.Utility.DataUtils.IsNullValue(data))
					{
						param.Value = Convert.ToInt64(data);
					}
					else
					{
						param.Value = data;
					}
					break;
				case "UInt16":
					((OracleParameter)param).OracleType = OracleType.UInt16;
					if (!Retina.Utility.DataUtils.IsNullValue(data))
					{
						// Widened to Int32, which holds every UInt16 value.
						param.Value = Convert.ToInt32(data);
					}
					else
					{
						param.Value = data;
					}
					break;
				case "Char":
					((OracleParameter)param).OracleType = OracleType.Char;
					if (!Retina.Utility.DataUtils.IsNullValue(data))
					{
						param.Value = Convert.ToChar(data);
					}
					else
					{
						param.Value = data;
					}
					break;
				case "Stream":
				case "Object":
				case "Byte[]":
					((OracleParameter)param).OracleType = OracleType.Raw;
					// Size is taken from the array's length; non-array values are bound without
					// setting a size.
					if (data is byte[])
					{
						byte[] byteData = (byte[])data;
						param.Value = byteData;
						param.Size = byteData.Length;
					}
					else
					{
						param.Value = data;
					}
					break;
				case "Timestamp":
					((OracleParameter)param).OracleType = OracleType.Timestamp;
					// data is cast straight to Timestamp, and its StorageValue is what gets bound.
					Timestamp ts = (Timestamp)data;
					param.Value = ts.StorageValue;
					break;
				default:
					base.SetParameterDataType(param, dataType, data);
					break;
			}
		}
	}
}
