/*
 * Persists entities through Oracle 9 stored procedures, leaving command building to the
 * stored-procedure base class. It supplies only Oracle parameter binding, with the same type
 * mapping as Oracle9EntityPersister.SetParameterDataType. Binary column stream uploads throw
 * NotSupportedException.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Data.OracleClient;
using System.IO;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// An IPersister implementation which allows persistence with Oracle 9 stored procedures.
	/// </summary>
	public class Oracle9EntityPersisterSP : BaseEntityPersisterStoredProcedure
	{
		#region Construction
		public Oracle9EntityPersisterSP()
			: base() 
		{ }

		public Oracle9EntityPersisterSP(NameValueCollection parameters)
			: base(parameters)
		{ }
		#endregion

		public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Picks the OracleType from the type's base name and converts the value to match; names
		/// not listed fall to the base implementation.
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
					// A Guid is bound as 32 hyphen-free hex characters to match the CHAR(32)
					// column; values that are not Guids pass through untouched.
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
					// Long text gets Clob or NClob with no size. Bounded text gets VarChar or
					// NVarChar, with Size applied only for a positive StorageLength. String types
					// of any other class are left with their existing OracleType.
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
				// Bound as a decimal because a UInt64 may not fit in a long; values that
				// IsNullValue reports as null are bound as they are.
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
					// The value is widened to Int64 so that the whole UInt32 range fits.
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
						// The value is widened to Int32 so that the whole UInt16 range fits.
						param.Value = Convert.ToInt32(data);
					}
					else
					{
						param.Value = data;
					}
					break;
				case "Char":
					((OracleParameter)param).OracleType = OracleType.Char;
					// Non-null values are converted with Convert.ToChar before binding.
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
					// For byte arrays, Size is set to the array length; anything else is bound
					// without a size.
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
					// The value must be a Timestamp, and its StorageValue is bound.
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
