using System;
using System.Data;
using System.IO;
using System.Data.OleDb;
using System.Collections.Specialized;
using Retina;

namespace Retina.DataStore.Access
{
	/// <summary>Provides SQL queries for the Access data store.</summary>
	/// <exclude/>
	public class AccessEntityPersisterSP : BaseEntityPersisterStoredProcedure
	{

		/// <summary>Defautl ctor.</summary>
		public AccessEntityPersisterSP () : base()
		{}

		/// <summary>Uploads from a stream of unlimited size for a given field; not supported.</summary>
        /// <param name="data">The <see cref="T:System.IO.Stream" /> containing the binary data.</param>
        /// <param name="entity">The entity being modified.</param>
        /// <param name="fieldDefn">The field information for the column to upload.</param>
        /// <param name="entityDefn">Physical entity information.</param>
        /// <param name="txnContext">The txnContext used for the upload.</param>
        public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            // Stream uploads are rejected here as well, with NotSupportedException.
            throw new NotSupportedException();
        }

        /// <summary>Initializes a default instance of the <see cref="T:Retina.DataStore.Access.AccessEntityPersisterSP" /> class with the specified <see cref="T:System.Collections.Specialized.NameValueCollection" />  class containing arbitrary persister parameters. </summary>
        /// <param name="parameters">arbitrary parameters to be used by the object.</param>
        public AccessEntityPersisterSP(NameValueCollection parameters)
            : base(parameters)
        { }

        /// <summary>Assigns a data type to a given parameter.</summary>
		/// <param name="param">The parameter.</param>
		/// <param name="dataType">Data type.</param>
		/// <param name="data">The data to store.</param>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
		{
            // This mapping matches AccessEntityPersister.SetParameterDataType, so both must change
            // together.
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
                    if (data is byte[])
                    {
                        byte[] result = (byte[])data;
                        param.Value = result;
                        // Size is set only for byte arrays, to their exact length. Other values
                        // keep the default size.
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
                    // Types not listed here use the stored-procedure base class mapping.
                    base.SetParameterDataType(param, dataType, data);
                    break;
            }
		}
	}
}
