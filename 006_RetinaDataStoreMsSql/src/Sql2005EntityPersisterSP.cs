/*
 * Stored-procedure persister for SQL Server: it takes its command handling from
 * BaseEntityPersisterStoredProcedure and adds the same SqlDbType mapping as
 * Sql2005EntityPersister, but does not support streamed binary uploads.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;

using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	public class Sql2005EntityPersisterSP : BaseEntityPersisterStoredProcedure
	{
		public Sql2005EntityPersisterSP()
		{
		}
		/// <summary>
		/// Hands the configuration to the base; this class reads no entries itself.
		/// </summary>
		public Sql2005EntityPersisterSP(NameValueCollection parameters)
			: base(parameters)
		{
		}


		/// <summary>
		/// Every call throws NotSupportedException, whatever the arguments, null ones included, so
		/// stream columns cannot be uploaded in chunks through this persister.
		/// </summary>
		public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Maps data types to SqlDbType exactly as Sql2005EntityPersister does, so a parameter
		/// bound through either persister gets the same SQL type; param must be a SqlParameter.
		/// </summary>
		public override void SetParameterDataType(System.Data.IDbDataParameter param, BaseDataType dataType, object data)
		{
			switch(dataType.BaseTypeName) {
				case "String":
					StringDataType		strDataType		= dataType as StringDataType;
					NullableStringDataType	nullStrDataType	= dataType as NullableStringDataType;

					if(strDataType != null) {
						if(strDataType.IsLongText) {
							((SqlParameter)param).SqlDbType	= SqlDbType.NText;
						} else {
							((SqlParameter)param).SqlDbType	= SqlDbType.NVarChar;
						}
						param.Value						= data;
					} else if(nullStrDataType != null) {
						if(nullStrDataType.IsLongText) {
							((SqlParameter)param).SqlDbType	= SqlDbType.NText;
						} else {
							((SqlParameter)param).SqlDbType	= SqlDbType.NVarChar;
						}
						param.Value						= data;
					}
					break;

				// Unsigned integers widen to a larger signed SQL type, with null values bound
				// unconverted.
				case "UInt64":
					((SqlParameter)param).SqlDbType	= SqlDbType.Decimal;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToDecimal(data);
					} else {
						param.Value					= data;
					}
					break;

				case "UInt32":
					((SqlParameter)param).SqlDbType	= SqlDbType.BigInt;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToInt64(data);
					} else {
						param.Value					= data;
					}
					break;

				case "UInt16":
					((SqlParameter)param).SqlDbType	= SqlDbType.Int;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToInt32(data);
					} else {
						param.Value					= data;
					}
					break;

				case "Char":
					((SqlParameter)param).SqlDbType	= SqlDbType.Char;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToChar(data);
					} else {
						param.Value					= data;
					}
					break;

				case "Stream":
				case "Object":
				case "Byte[]":
					((SqlParameter)param).SqlDbType	= SqlDbType.Image;
					if(data is byte[]) {
						byte[]	byteData				= (byte[])data;
						((SqlParameter)param).Value		= byteData;
						((SqlParameter)param).Size		= byteData.Length;
					} else {
						((SqlParameter)param).Value		= data;
					}
					break;

				// A Timestamp instance is required; its StorageValue is bound.
				case "Timestamp":
					((SqlParameter)param).SqlDbType	= SqlDbType.Timestamp;
					Timestamp		timestamp		= (Timestamp)data;
					param.Value						= timestamp.StorageValue;
					break;

				case "Decimal":
					((SqlParameter)param).SqlDbType	= SqlDbType.Money;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToDecimal(data);
					} else {
						param.Value					= data;
					}
					break;

				// A string is parsed by the Guid constructor and throws FormatException when
				// malformed.
				case "Guid":
					((SqlParameter)param).SqlDbType	= SqlDbType.UniqueIdentifier;
					if(data is Guid) {
						param.Value					= (Guid)data;
					} else if(data is string) {
						param.Value					= new Guid(data.ToString());
					} else {
						param.Value					= data;
					}
					break;

				default:
					base.SetParameterDataType(param, dataType, data);
					break;
			}
		}
	}
}
