/*
 * Supplies the SQL Server Compact specific parts of entity persistence on top of the base
 * persister. It rewrites a select command into a paged query, using ROW_NUMBER over a common table
 * expression. It gives the statements that read back generated identity and timestamp values. It
 * also sets each parameter's SqlDbType and converts its value to match the column types chosen by
 * the builder. Uploading a binary column as a stream is not supported.
 */
namespace Retina.DataStore.MsSql
{
    using System;
    using System.Data;
    using System.Data.SqlServerCe;
    using Retina.Utility;
	using System.Collections.Specialized;


    /// <summary>
    /// This class provides logic for executing commands and parsing results
    /// returned from a Sql Server Database. 
    /// </summary>
    /// <remarks>
    /// 	<para><b>Nullable Types</b> This datastore supports nullable types as defined in the CLS by Generics.
    /// Please note that support for Nullable types are only available for Microsoft SQL Server.</para>
    /// </remarks>
	public class CompactSqlEntityPersister : BaseEntityPersister
	{
        /// <summary>
        /// Lengths of the clause markers, used to cut the command text at those markers.
        /// </summary>
        private readonly int DEF_CLLEN_WHERE = CompactSqlEntityPersister.DEF_CL_WHERE.Length;
        private readonly int DEF_CLLEN_ORDER = CompactSqlEntityPersister.DEF_CL_ORDER.Length;
        private const string DEF_CL_FROM = " FROM ";
        private const string DEF_CL_WHERE = " WHERE ";
        private const string DEF_CL_ORDER = " ORDER BY";

        /// <summary>
        /// Filled with the select list, the row number column, the FROM to WHERE text, and the
        /// first and last row; BETWEEN is inclusive, so rows 11 to 20 return ten rows.
        /// </summary>
        private const string pagingCommand = "WITH PagingSet AS ( {0}, {1} {2} ) SELECT * FROM PagingSet WHERE RowNumber between {3} and {4}";

        private const string pagingCommandRowNumber = "ROW_NUMBER() OVER ( ORDER BY {0} ) AS RowNumber";


        /// <summary>
        /// Creates a default instance of the CompactSqlEntityPersister.
        /// </summary>
        public CompactSqlEntityPersister() : base() { }

        #region Construction Logic
        /// <summary>
        /// Non default constructor.
        /// </summary>
        public CompactSqlEntityPersister(NameValueCollection parameters) : base(parameters) { }

        #endregion





        #region DbEntityPersister Members

        /// <summary>
        /// Always throws; binary values have to go through parameters instead.
        /// </summary>
        public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            throw new NotSupportedException();
        }
        #endregion



        /// <summary>
        /// Finds the first " FROM " and the first " ORDER BY" in an uppercase copy, cuts the
        /// original text at those positions, and wraps it. For SELECT a FROM T ORDER BY a with rows
        /// 11 to 20 the result is WITH PagingSet AS ( SELECT a, ROW_NUMBER() OVER ( ORDER BY  a )
        /// AS RowNumber  FROM T ) SELECT * FROM PagingSet WHERE RowNumber between 11 and 20. A
        /// command with no " FROM " makes Substring throw.
        /// </summary>
        public override void PrepareCommandForPaging(Retina.IDataStore dataStore, EntityStorageDefn entityDefn, System.Data.IDbCommand queryCommand, int startRow, int endRow)
        {
            // <select_list><into><from>[<where>][<group_by>][<having>][<order_by>]

            // split the command
            string cmd = queryCommand.CommandText;
            string upperCmd = cmd.ToUpper();

            int fromPos = upperCmd.IndexOf(DEF_CL_FROM);
            int orderbyPos = upperCmd.IndexOf(DEF_CL_ORDER);
            string selectClause = cmd.Substring(0, fromPos);

            string fromClause = string.Empty;
            string orderByClause = string.Empty;

            // The existing ORDER BY is moved into the ROW_NUMBER window and removed from the FROM
            // part.
            if (orderbyPos != -1)
            {
                orderByClause = cmd.Substring(orderbyPos + DEF_CLLEN_ORDER);
                fromClause = cmd.Substring(fromPos, (orderbyPos - fromPos));
            }
            else
            {
                fromClause = cmd.Substring(fromPos);
                // Without an ORDER BY, rows are numbered by the entity's key columns, qualified by
                // table and joined with commas, so the page order is still fixed.
                orderByClause += dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
                for (int k = 1; k < entityDefn.KeyDefns.Length; k++)
                {
                    orderByClause += ", ";
                    orderByClause += dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[k].ColumnName);
                }
            }

            // assemble the new command
            string rowNumberField = string.Format(CompactSqlEntityPersister.pagingCommandRowNumber, orderByClause);
            cmd = string.Format(CompactSqlEntityPersister.pagingCommand, selectClause, rowNumberField, fromClause, startRow, endRow);
            queryCommand.CommandText = cmd;
        }

        #region SQL Statement Generation methods
        /// <summary>
        /// This function take a datastore and a field and returns the command
        /// that will be used to determine the generated custom identity value.
        /// </summary>
        public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
        {
            // Reads the last generated identity back under the member's name wrapped in the
            // store's delimiters, for example SELECT @@IDENTITY AS [Id];.
            return string.Format("SELECT @@IDENTITY AS {0}{1}{2};",
                                    dataStore.GetObjectPreffix(),
                                    field.Member.Name,
                                    dataStore.GetObjectSuffix());
        }

        /// <summary>
        /// This function returns an empty command, as the generated rowguid value is not selected back.
        /// </summary>
        public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
        {
            return string.Empty;
        }

        /// <summary>
        /// This function take a datastore and a field and returns the command
        /// that will be used to determine the generated timestamp value. This value
        /// is being used now to control concurrency as well.
        /// </summary>
        public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
        {
            // Reads the database's current timestamp value back under the member's name, in the
            // same form as the identity select.
            return string.Format("SELECT @@DBTS AS {0}{1}{2};",
                dataStore.GetObjectPreffix(),
                field.Member.Name,
                dataStore.GetObjectSuffix());
        }


        /// <summary>
        /// This method returns the timestamp function to use.
        /// </summary>
        public override string GetTimestampFunction()
        {
            return string.Empty;
        }
        #endregion

        #region IDataStoreEntityPersister Members

        /// <summary>
        /// This method sets the explicit SqlDBType of the parameter's data type.
        /// </summary>
        public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
        {
            // Unsigned values are widened to the same column types the builder chose, for example
            // a UInt32 is sent as an Int64 BigInt. Values judged null by DataUtils.IsNullValue are
            // passed through unconverted. The parameter must be a SqlCeParameter, or the casts
            // throw.
            switch (dataType.BaseTypeName)
            {
                case "String":
                    StringDataType sType = dataType as StringDataType;
                    NullableStringDataType nsType = dataType as NullableStringDataType;
                    bool longText = false;
                    if (sType != null)
                        longText = ((StringDataType)dataType).IsLongText;
                    else if (nsType != null)
                        longText = ((NullableStringDataType)dataType).IsLongText;
                    else
                        return;
                    if (longText)
                        ((SqlCeParameter)param).SqlDbType = SqlDbType.NText;
                    else
                        ((SqlCeParameter)param).SqlDbType = SqlDbType.NVarChar;
                    param.Value = data;
                    return;
                case "UInt64":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Decimal;
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                        param.Value = Convert.ToDecimal(data);
                    return;
                case "UInt32":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.BigInt;
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                        param.Value = Convert.ToInt64(data);
                    return;
                case "UInt16":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Int;
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                        param.Value = Convert.ToInt32(data);
                    return;
                case "Char":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Char;
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                        param.Value = Convert.ToChar(data);
                    return;
                case "Stream":
                case "Object":
                case "Byte[]":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Image;
                    // A byte array also sets Size to its length, so a 3-byte array is sent with
                    // Size 3; any other value is assigned unchanged.
                    if (data is byte[]) {
                        byte[] bData = (byte[])data;
                        ((SqlCeParameter)param).Value = bData;
                        ((SqlCeParameter)param).Size = bData.Length;
                        return;
                    }
                    else {
                        ((SqlCeParameter)param).Value = data;
                        return;
                    }
                case "Timestamp":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Timestamp;
                    // The value must be a Timestamp; its StorageValue is what is sent.
                    Timestamp ts = (Timestamp)data;
                    param.Value = ts.StorageValue;
                    return;
                case "Decimal":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.Money;
                    if (DataUtils.IsNullValue(data))
                        param.Value = data;
                    else
                        param.Value = Convert.ToDecimal(data);
                    return;
                case "Guid":
                    ((SqlCeParameter)param).SqlDbType = SqlDbType.UniqueIdentifier;
                    if (data is Guid) {
                        param.Value = (Guid)data;
                        return;
                    }
                    else if (data is string) {
                        // A string is parsed into a Guid, and a string that is not in Guid format
                        // throws; any other value, such as a null marker, is passed through.
                        param.Value = new Guid(data.ToString());
                        return;
                    }
                    else {
                        param.Value = data;
                        return;
                    }
            }
            // Reached only for type names not handled above; every listed case returns before this
            // line.
            base.SetParameterDataType(param, dataType, data);
        }


        #endregion
	}
}
