/*
 * Reads and writes entities in PostgreSQL through plain SQL: it pages a query by appending OFFSET
 * and LIMIT, reads back a repository-generated identity with currval on the column's serial
 * sequence, takes timestamps from CURRENT_TIMESTAMP and sets Npgsql parameter types where a value
 * needs other handling than the base gives. Row guids are read back by no query, and binary
 * columns cannot be uploaded as a stream.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using Npgsql;
using NpgsqlTypes;
using Retina.Utility;

namespace Retina.DataStore.Postgre
{
    public delegate void SetPostgre7ParameterDataType(NpgsqlParameter param, BaseDataType dataType, Object data);
    public class Postgre7EntityPersister : BaseEntityPersister
    {
        public Postgre7EntityPersister()
            : base()
        {
        }
        public Postgre7EntityPersister(NameValueCollection parameters)
            : base(parameters)
        {
        }
        public override void UploadBinaryColumnStream(
            Stream data,
            Entity entity,
            FieldDefn fieldDefn,
            EntityStorageDefn entityDefn,
            ITxnContext txnContext)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// Rows are 1-based and inclusive: startRow 11 and endRow 20 give OFFSET 10 LIMIT 10. One
        /// trailing semicolon is removed first so the clauses end up inside the statement.
        /// </summary>
        public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, Int32 startRow, Int32 endRow)
        {
            String sqlCommand = queryCommand.CommandText;
            if (sqlCommand.EndsWith(";"))
            {
                sqlCommand = sqlCommand.Substring(0, sqlCommand.Length - 1);
            }
            String sql = "{0} OFFSET {1} LIMIT {2};";
            sqlCommand = String.Format(sql, sqlCommand, startRow - 1, endRow - startRow + 1);
            queryCommand.CommandText = sqlCommand;
        }


        public override string GetIdentitySelectString(IDataStore dataStore, String paramName, FieldDefn field)
        {
            EntityStorageDefn entityDefn = EntityDefnCache.Get(field.DeclaringType);
            // currval returns the value the sequence last gave in this session, so this must run
            // on the same connection after the insert; the sequence name matches the
            // table_column_seq that serial columns from the builder get.
            return String.Format("select currval('\"{0}_{1}_seq\"') AS {2}{3}{4};",
                entityDefn.TableName, /* Name of TABLE in Postgre*/
                field.ColumnName, /*Name of PK in PostgreSQL - Returns default Name as provided while creating PK */
                dataStore.GetObjectPreffix(), field.Member.Name, dataStore.GetObjectSuffix());
        }

        public override string GetRowGuidSelectString(IDataStore dataStore, String paramName, FieldDefn field)
        {
            return String.Empty;
        }

        public override String GetTimestampSelectString(IDataStore dataStore, String paramName, FieldDefn field, EntityStorageDefn entityDefn, Int32 paramIndex)
        {
            // The timestamp is the server's current time, aliased to the column's qualified name.
            return String.Format("SELECT CURRENT_TIMESTAMP AS {0};", dataStore.GetQualifiedName(field.ColumnName));
        }

        public override string GetTimestampFunction()
        {
            return "CURRENT_TIMESTAMP";
        }

        public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
        {
            switch (dataType.BaseTypeName)
            {
                case "DateTime":
                    ((NpgsqlParameter)param).DbType = DbType.DateTime;
                    param.Value = data;
                    break;
                case "Guid":
                    ((NpgsqlParameter)param).DbType = DbType.StringFixedLength;
                    if (data is Guid)
                    {
                        // Format N gives the 32 hex digits without hyphens that fit the builder's
                        // char (32) column; data that is not a Guid, such as a null value, is
                        // bound unchanged.
                        param.Value = ((Guid)data).ToString("N");
                        param.Size = 1 * 32;
                    }
                    else
                        param.Value = data;

                    break;
                case "Byte":
                    ((NpgsqlParameter)param).DbType = DbType.Byte;
                    param.Value = data;
                    break;
                case "Stream":
                case "Object":
                case "Byte[]":
                    ((NpgsqlParameter)param).DbType = DbType.Binary;
                    if (data is byte[])
                    {
                        byte[] b = (byte[])data;
                        param.Value = b;
                        // Size is the array's length in bytes; streams and other objects are bound
                        // as given, without a size.
                        param.Size = b.Length;
                    }
                    else
                        param.Value = data;
                    break;
                case "Timestamp":
                    ((NpgsqlParameter)param).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Timestamp;
                    // Null values are bound as they are; anything else must be a Timestamp, or the
                    // cast throws InvalidCastException, and its StorageValue is what is stored.
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                    {
                        Timestamp t = (Timestamp)data;
                        param.Value = t.StorageValue;
                    }
                    break;
                default:
                    base.SetParameterDataType(param, dataType, data);
                    break;
            }
        }
    }
}
