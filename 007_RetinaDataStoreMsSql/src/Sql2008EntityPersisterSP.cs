using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Specialized;
using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	/// <summary>
	/// Microsoft SQL specific implementation of Storage, using Stored Procedures.
	/// </summary>
	public class Sql2008EntityPersisterSP : BaseEntityPersisterStoredProcedure
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Sql2008EntityPersisterSP"/> class.
		/// </summary>
		public Sql2008EntityPersisterSP()
		{
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="parameters">Key value pairs of storage-specific parameters.</param>
		public Sql2008EntityPersisterSP( NameValueCollection parameters )
			: base( parameters )
		{
		}

		#region Load/Store
		/// <summary>
		/// Streamed upload of a binary column is not supported by this storage.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="fieldDefn">The field defn.</param>
		/// <param name="entityDefn">The entity defn.</param>
		/// <param name="txnContext">The txn context.</param>
		public override void UploadBinaryColumnStream( Stream data, Entity entity,
			FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext )
		{
			// Callers must write binary columns through SetParameterDataType instead.
			throw new NotSupportedException();
		}
		#endregion

		#region SetParameterDataType
		/// <summary>
		/// Maps the <see cref="BaseDataType.BaseTypeName"/> to a storage-specific data type.
		/// </summary>
		/// <param name="param"></param>
		/// <param name="dataType"></param>
		/// <param name="data"></param>
		public override void SetParameterDataType( IDbDataParameter param, BaseDataType dataType, object data )
		{
			// Names are matched exactly; any name not listed here is handled by the base class.
			switch ( dataType.BaseTypeName )
			{
				case "String":
					StringDataType sdft = ( dataType as StringDataType );
					NullableStringDataType nsdft = ( dataType as NullableStringDataType );
					// StringDataType is checked first, so it decides the SQL type when data type
					// matches both casts.
					if ( sdft != null )
					{
						if ( sdft.IsLongText )
						{
							// nchar, ntext, Unicode data, fixed-length nchar data 
							// of n characters. Use nchar when the sizes of the column 
							// data entries are consistent. Use ntext when the sizes of 
							// the column data entries vary considerably.
							( ( SqlParameter )param ).SqlDbType = SqlDbType.NText;
						}
						else
						{
							( ( SqlParameter )param ).SqlDbType = SqlDbType.NVarChar;
						}
						param.Value = data;
						return;
					}
					if ( nsdft != null )
					{
						if ( nsdft.IsLongText )
						{
							( ( SqlParameter )param ).SqlDbType = SqlDbType.NText;
						}
						else
						{
							( ( SqlParameter )param ).SqlDbType = SqlDbType.NVarChar;
						}
						param.Value = data;
						return;
					}
					return;
				// UInt64 goes to Decimal because its maximum, 18446744073709551615, is beyond
				// BigInt's 9223372036854775807.
				case "UInt64":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Decimal;
					// A null value is stored unchanged so the parameter keeps the null marker
					// instead of going through Convert.
					if ( DataUtils.IsNullValue( data ) )
					{
						param.Value = data;
						return ;
					}
					param.Value = Convert.ToDecimal( data );
					return;
				// UInt32 widens to BigInt because 4294967295 is beyond Int's 2147483647.
				case "UInt32":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.BigInt;
					if ( DataUtils.IsNullValue( data ) )
					{
						param.Value = data;
						return ;
					}
					param.Value = Convert.ToInt64( data );
					return;
				// UInt16 widens to Int because 65535 is beyond SmallInt's 32767.
				case "UInt16":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Int;
					if ( DataUtils.IsNullValue( data ) )
					{
						param.Value = data;
						return ;
					}
					param.Value = Convert.ToInt32( data );
					return;
				case "Char":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Char;
					if ( DataUtils.IsNullValue( data ) )
					{
						param.Value = data;
						return ;
					}
					param.Value = Convert.ToChar( data );
					return;
				case "Stream":
				case "Object":
				case "Byte[]":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Image;
					if ( data is Byte[] )
					{
						Byte[] bytes = ( Byte[] )data;
						( ( SqlParameter )param ).Value = bytes;
						( ( SqlParameter )param ).Size = bytes.Length;
						return;
					}
					( ( SqlParameter )param ).Value = data;
					return ;
				case "Timestamp":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Timestamp;
					// The cast throws unless data is a Timestamp; there is no null check on this
					// path.
					Timestamp ts = ( Timestamp )data;
					param.Value = ts.StorageValue;
					return;
				case "Decimal":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.Money;
					if ( DataUtils.IsNullValue( data ) )
					{
						param.Value = data;
						return;
					}
					param.Value = Convert.ToDecimal( data );
					return;
				case "Guid":
					( ( SqlParameter )param ).SqlDbType = SqlDbType.UniqueIdentifier;
					if ( data is Guid )
					{
						param.Value = ( Guid )data;
						return;
					}
					if ( data is String )
					{
						// A string must be in a format Guid accepts, otherwise the constructor
						// throws FormatException.
						param.Value = new Guid( data.ToString() );
						return;
					}
					// Other values, including a null marker, go through unchanged.
					param.Value = data;
					return;
			}
			base.SetParameterDataType( param, dataType, data );
		}
		#endregion
	}
}
