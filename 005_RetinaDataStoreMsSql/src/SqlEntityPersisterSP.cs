/*
 * A stored-procedure persister for SQL Server that adds only a SqlDbType mapping for command
 * parameters and turns down binary stream uploads, leaving the rest to its base class.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.IO;

using Retina;
using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	/// <summary>
	/// EntityPersister implementation that uses actual SP.
	/// </summary>
	public class SqlEntityPersisterSP : BaseEntityPersisterStoredProcedure
	{
		/// <summary>
		/// Constructs a <c>SqlEntityPersisterSP</c> object.
		/// </summary>
		public SqlEntityPersisterSP()
		{
		}

		public SqlEntityPersisterSP( NameValueCollection parameters ) : base( parameters )
		{
		}

		/// <summary>
		/// Binary columns cannot be uploaded as a stream here; callers get NotSupportedException.
		/// </summary>
		public override void UploadBinaryColumnStream( Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext )
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Follows SqlEntityPersister.SetParameterDataType case for case. Keeping the two switches
		/// alike keeps both persisters sending the same parameter types.
		/// </summary>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
		{
			switch( dataType.BaseTypeName )
			{
				// Both string classes map to NVarChar, or to NText for long text, whatever
				// IsUnicode says.
				case "String":
					StringDataType tempDataType = dataType as StringDataType;
					NullableStringDataType tempNullableDataType = dataType as NullableStringDataType;
					if( tempDataType != null )
					{
						if( tempDataType.IsLongText )
							((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.NText;
						else
							((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.NVarChar;
						param.Value = data;
					}
					else if( tempNullableDataType != null )
					{
						if( tempNullableDataType.IsLongText )
							((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.NText;
						else
							((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.NVarChar;
						param.Value = data;
					}
					break;
				// Unsigned values go to the next wider signed SQL type. For example, a UInt32 of
				// 4000000000 is sent as a BigInt with the same number, which an Int could not
				// hold. Values that IsNullValue accepts pass through unconverted.
				case "UInt64":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Decimal;
					param.Value = ((DataUtils.IsNullValue(data))? 
							data : Convert.ToDecimal(data) );
					break;
				case "UInt32":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.BigInt;
					param.Value = ((DataUtils.IsNullValue(data))? 
							data : Convert.ToInt64(data) );
					break;
				case "UInt16":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Int;
					param.Value = ((DataUtils.IsNullValue(data))? 
							data : Convert.ToInt32(data) );
					break;
				case "Char":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Char;
					param.Value = ((DataUtils.IsNullValue(data))? 
							data : Convert.ToChar(data) );
					break;
				case "Stream":
				case "Object":
				case "Byte[]":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Image;
					// Size is set only for byte arrays, to the array length.
					if( data is byte[] )
					{
						byte[] bytes = (byte [] )data;
						((System.Data.SqlClient.SqlParameter)param).Value = bytes;
						((System.Data.SqlClient.SqlParameter)param).Size = bytes.Length;
					}
					else
						((System.Data.SqlClient.SqlParameter)param).Value = data;
					break;
				case "Timestamp":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Timestamp;
					// data must be a Timestamp; null or any other value throws at the cast or at
					// StorageValue.
					Retina.Timestamp timeStamp = (Timestamp)data;
					param.Value = timeStamp.StorageValue;
					break;
				case "Decimal":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.Money;
					param.Value = ((DataUtils.IsNullValue(data))? 
						data : Convert.ToDecimal(data) );
					break;
				case "Guid":
					((System.Data.SqlClient.SqlParameter)param).SqlDbType = System.Data.SqlDbType.UniqueIdentifier;
					// A string must parse as a Guid, or the constructor throws FormatException.
					if( data is Guid )
						param.Value = (Guid)data;
					else if( data is string )
						param.Value = new Guid( data.ToString() );
					else
						param.Value = data;
					break;
				// Types not listed here, such as Int32 or DateTime, take the base class setting.
				default:
					base.SetParameterDataType( param, dataType, data );
					break;
			}
		}
	}
}
