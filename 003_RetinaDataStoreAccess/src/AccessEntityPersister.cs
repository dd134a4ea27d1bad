using System;
using System.Data;
using System.Data.OleDb;
using System.Collections.Specialized;
using System.IO;
using Retina;

namespace Retina.DataStore.Access
{
	/// <summary>Provides SQL queries for the Access data store.</summary>
    /// <remarks><para>NOTE: This class is intended for internal use as it is optimized for the internal needs of the Retina SQL engine. Developers wishing to use ADO to execute queries should use the APIs provided in the ADO namespaces such as System.Data.OleDB.</para></remarks>
    public class AccessEntityPersister : BaseEntityPersister
    {

        /// <summary>Initializes a default instance of the <see cref="T:Retina.DataStore.Access.AccessEntityPersister" /> class. </summary>
        public AccessEntityPersister()
            : base() { }

        /// <summary>Initializes a default instance of the <see cref="T:Retina.DataStore.Access.AccessEntityPersister" /> class with the specified <see cref="T:System.Collections.Specialized.NameValueCollection" />  class containing arbitrary persister parameters. </summary>
        /// <param name="parameters">arbitrary parameters to be used by the object.</param>
        public AccessEntityPersister(NameValueCollection parameters)
            : base(parameters) { }

        /// <summary>Uploads from a stream of unlimited size (the stream will be read to end of stream) for a give field.</summary>
        /// <param name="data">The <see cref="T:System.IO.Stream" /> containing the binary data.</param>
        /// <param name="entity">The entity being modified.</param>
        /// <param name="fieldDefn">The field information for the column to upload.</param>
        /// <param name="entityDefn">Physical entity information.</param>
        /// <param name="txnContext">The txnContext used for the upload.</param>
        public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            // Stream uploads are not available for this store; callers get NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>Prepares the command for paging.</summary>
        /// <param name="dataStore">Datastore to use.</param>
        /// <param name="entityDefn">Entity that the command is on.</param>
        /// <param name="queryCommand">Command to prepare for paging.</param>
        /// <param name="startRow">First row.</param>
        /// <param name="endRow">Last row.</param>
        public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow)
		{
            // Any paging request made through this persister throws.
            throw new NotSupportedException();
		}
        
        /// <summary>Gets the identity column select string for the specified column.</summary>
        /// <param name="dataStore">The data store.</param>
        /// <param name="paramName">Name of the parameter.</param>
        /// <param name="field">The field.</param>
        /// <returns>The SQL to select the identity.</returns>
        public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
        {
            // This reads the last identity value generated on the connection, so it must run on
            // the same connection as the insert. paramName is not used; the alias is the member
            // name, e.g. SELECT @@IDENTITY AS [Id];.
            return string.Format("SELECT @@IDENTITY AS {0}{1}{2};", dataStore.GetObjectPreffix(), field.Member.Name, dataStore.GetObjectSuffix());
        }

        /// <summary>Gets the row guid column select string for the specified column.</summary>
        /// <param name="dataStore">The data store.</param>
        /// <param name="paramName">Name of the parameter.</param>
        /// <param name="field">The field.</param>
        /// <returns>An empty string.</returns>
        public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
        {
            // No SQL is given for reading back a row guid.
            return string.Empty;
        }


        /// <summary>Gets the timestamp parameter as a select string for the specified column.</summary>
		/// <param name="dataStore">The data store.</param>
		/// <param name="paramName">Name of the parameter.</param>
		/// <param name="field">The field.</param>
		/// <param name="entityDefn">The entity definition.</param>
		/// <param name="paramIndex">Parameter index.</param>
		/// <returns>An SQL select string.</returns>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
        {
            // Key parameters are numbered in key order starting from the paramIndex passed in.
            // Starting at 2 with two keys gives parameters 2 and 3. The increments change only the
            // local copy.
            string result = string.Format("SELECT {0} FROM {1} WHERE {2} = {3}", dataStore.GetQualifiedName(field.ColumnName), dataStore.GetQualifiedName(entityDefn.TableName), dataStore.GetQualifiedName(entityDefn.KeyDefns[0].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[0].ColumnName, paramIndex++));
            if (entityDefn.KeyDefns.Length > 1)
            {
                for (int i = 1; i < entityDefn.KeyDefns.Length; i++)
                {
                    // Each key after the first adds one AND clause.
                    result += string.Format(" AND {0} = {1}", dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName, paramIndex++));
                }
            }

            return result;
        }


        /// <summary>Gets the SQL text to select the current timestamp.</summary>
        /// <returns>The current timestamp SQL.</returns>
        public override string GetTimestampFunction()
        {
            // Inserts and updates set the timestamp column to Jet's current date and time.
            return "Now()";
        }

        /// <summary>Sets the native db type for the data parameter.</summary>
        /// <param name="param">The parameter.</param>
        /// <param name="dataType">Data type.</param>
        /// <param name="data">The data to store.</param>
        public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
        {
            switch (dataType.BaseTypeName)
            {
                case "DateTime":
                    ((OleDbParameter)param).OleDbType = OleDbType.Date;
                    param.Value = data;
                    break;
                case "Stream":
                case "Object":
                case "Byte[]":
                    // These are the only types that will work as the basis for a LONGVARBINARY in OLEDB
                    ((OleDbParameter)param).OleDbType = OleDbType.LongVarBinary;
                    // Only byte arrays get an explicit Size, equal to their length: 1024 bytes
                    // sets Size 1024, and an empty array sets 0. Other values keep the default
                    // size.
                    if (data is byte[])
                    {
                        byte[] result = (byte[])data;
                        param.Value = result;
                        param.Size = result.Length;
                    }
                    else
                    {
                        param.Value = data;
                    }
                    break;
                case "Timestamp":
                    ((OleDbParameter)param).OleDbType = OleDbType.DBTimeStamp;
                    // data must be a Timestamp. Null or any other type throws before Value is set.
                    Timestamp ts = (Timestamp)data;
                    param.Value = ts.StorageValue;
                    break;
                default:
                    // All other types use the base class mapping.
                    base.SetParameterDataType(param, dataType, data);
                    break;
            }
        }
    }
}
