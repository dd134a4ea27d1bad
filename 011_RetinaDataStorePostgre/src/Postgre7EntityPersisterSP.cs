/*
 * Stored-procedure persister for PostgreSQL: all its behavior comes from
 * BaseEntityPersisterStoredProcedure except parameter typing, which it sets the same way
 * Postgre7EntityPersister does, so values land in the same column types. Uploading a binary column
 * as a stream is not supported.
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
    public class Postgre7EntityPersisterSP : BaseEntityPersisterStoredProcedure
    {

        public Postgre7EntityPersisterSP()
            : base()
        {
        }
        public Postgre7EntityPersisterSP(NameValueCollection parameters)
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
            // Every call throws, whatever the arguments.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Mirrors Postgre7EntityPersister.SetParameterDataType case for case; a change to one
        /// mapping belongs in both so both persisters write the same stored form.
        /// </summary>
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
                        // Sent as 32 hex digits without hyphens, sized to fit a char (32) column.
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
                        param.Size = b.Length;
                    }
                    else
                        param.Value = data;
                    break;
                case "Timestamp":
                    ((NpgsqlParameter)param).NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Timestamp;
                    // A null value passes through; any other value is cast to Timestamp and its
                    // StorageValue sent, so other types throw InvalidCastException.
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
