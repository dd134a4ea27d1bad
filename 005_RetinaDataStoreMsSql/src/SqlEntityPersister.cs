/*
 * Supplies the SQL Server-specific parts of entity persistence: SQL for reading back generated
 * keys and timestamps, a paging rewrite of a plain SELECT, and SqlDbType settings for command
 * parameters. PrepareCommandForPaging splits the command text at FROM, WHERE and ORDER BY. It
 * rebuilds the text as a batch that first uses SET ROWCOUNT to find the sort value of the first
 * wanted row, then returns up to a page of rows from that value on. The sort value comes from the
 * ORDER BY columns when there are any, and from the table's key columns otherwise. Uploading a
 * binary column as a stream throws NotSupportedException.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.IO;

using Retina;
using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	public class SqlEntityPersister: BaseEntityPersister
	{
		private const string pagingCommand = "DECLARE @Sort {0};\nSET ROWCOUNT {1};\nSELECT @Sort = {2} {3} {4} ORDER BY {5};\nSET ROWCOUNT {6};\n{7} WHERE {2} {10} @Sort {8} ORDER BY {9};\nSET ROWCOUNT 0;";

		/// <summary>
		/// The surrounding spaces are part of the match, so FROM and WHERE need a space on both
		/// sides and ORDER BY one in front.
		/// </summary>
		private const string DEF_CL_FROM = " FROM ";
		private const string DEF_CL_WHERE = " WHERE ";
		private const string DEF_CL_ORDER = " ORDER BY";

		private readonly int DEF_CLLEN_WHERE = DEF_CL_WHERE.Length;
		private readonly int DEF_CLLEN_ORDER = DEF_CL_ORDER.Length;

		public SqlEntityPersister()
		{
		}

		public override void UploadBinaryColumnStream( Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext )
		{
			throw new NotSupportedException();
		}

		public SqlEntityPersister( NameValueCollection parameters ) : base( parameters )
		{
		}

		/// <summary>
		/// startRow and endRow are 1-based and inclusive. With startRow 21 and endRow 30, rows is
		/// 10: the first select stops at row 21, and for distinct sort values the second returns
		/// rows 21 through 30.
		/// </summary>
		public override void PrepareCommandForPaging( IDataStore dataStore, EntityStorageDefn entityDefn, System.Data.IDbCommand queryCommand, int startRow, int endRow )
		{
			string baseSelectClause = queryCommand.CommandText;

			int rows = endRow - startRow + 1;
			string tempColumnType = "varchar(255)";
			string compareOp = ">=";
			string dataName = string.Empty;
			string keyName = string.Empty;

			// A single key is used directly. Composite keys are each cast to varchar and
			// concatenated for @Sort, and listed comma-separated for ORDER BY.
			bool hasSingleKey = entityDefn.KeyDefns.Length == 1;
			if( hasSingleKey )
			{
				dataName = dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
				keyName = dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
			}
			else
			{
				dataName = @"CAST( ";
				dataName += dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
				for( int i = 1; i < entityDefn.KeyDefns.Length; ++i )
				{
					dataName += " AS VARCHAR) + CAST( ";
					dataName += dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[i].ColumnName);
				}
				dataName += " AS VARCHAR)";

				keyName = dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
				for( int i = 1; i < entityDefn.KeyDefns.Length; ++i )
				{
					keyName += ", ";
					keyName += dataStore.GetQualifiedName (entityDefn.TableName, entityDefn.KeyDefns[i].ColumnName);
				}
			}

			// Keywords are searched for in an upper-cased copy so that any letter case matches,
			// and the indexes then cut the original text. The text must contain " FROM ", or
			// Substring throws.
			string upperCaseselectClause = baseSelectClause.ToUpper();
			int idxCLfrom = upperCaseselectClause.IndexOf(DEF_CL_FROM);
			int idxCLwhere = upperCaseselectClause.IndexOf(DEF_CL_WHERE);
			int idxCLorder = upperCaseselectClause.IndexOf(DEF_CL_ORDER);
			string tempCLselect = baseSelectClause.Substring(0, idxCLfrom );
			string tempCLfrom = string.Empty;
			string tempCLwhere = string.Empty;
			string tempCLorder = string.Empty;
			string tempSortOrder = string.Empty;
			string tempSortOrder2 = string.Empty;
						
			// Worked case: SELECT * FROM [T] WHERE [A] = 1 ORDER BY [B] gives the FROM part " FROM
			// [T]", the AND term " AND [A] = 1", tempSortOrder2 " WHERE [A] = 1" and the order
			// text " [B]". Without a WHERE, both where strings stay empty.
			if ( idxCLwhere == -1 )
			{
				if( idxCLorder == -1 )
				{
					tempCLfrom = baseSelectClause.Substring(idxCLfrom );
				}
				else
				{
					tempCLfrom = baseSelectClause.Substring( idxCLfrom, idxCLorder - idxCLfrom );
					tempCLorder = baseSelectClause.Substring( idxCLorder + DEF_CLLEN_ORDER );
				}
			}
			else
			{
				tempCLfrom = baseSelectClause.Substring( idxCLfrom, idxCLwhere - idxCLfrom );
				if( idxCLorder == -1 )
				{
					tempCLwhere = " AND " + baseSelectClause.Substring( idxCLwhere + DEF_CLLEN_WHERE );
					tempSortOrder2 = DEF_CL_WHERE + baseSelectClause.Substring( idxCLwhere + DEF_CLLEN_WHERE );
				}
				else
				{
					tempCLwhere = " AND " + baseSelectClause.Substring( idxCLwhere + DEF_CLLEN_WHERE, idxCLorder - idxCLwhere - DEF_CLLEN_WHERE );
					tempSortOrder2 = DEF_CL_WHERE + baseSelectClause.Substring( idxCLwhere + DEF_CLLEN_WHERE, idxCLorder - idxCLwhere - DEF_CLLEN_WHERE );
					tempCLorder = baseSelectClause.Substring( idxCLorder + DEF_CLLEN_ORDER );
				}
			}

			// An explicit ORDER BY replaces the key-based sort value: a single column is used as
			// it is, several columns are cast to varchar and concatenated. Split always yields at
			// least one element.
			if( idxCLorder != -1 )
			{
				tempSortOrder = tempCLorder;
				dataName = string.Empty;
				string[] cols = tempSortOrder.Split(',');

				if( cols.Length > 0 )
				{
					if( cols.Length == 1 )
					{
						// A single ORDER BY column keeps its own type through sql_variant; for
						// example, " Name DESC" gives the sort expression Name and the comparison
						// <=. Several columns are concatenated as varchar and compared as text in
						// varchar(255). Only the first column's direction decides the comparison.
						tempColumnType = "sql_variant";
						dataName = StripSortDirection( cols[0] );
					}
					else
					{
						dataName = dataName + "( CAST(" + StripSortDirection( cols[0] ) + " AS VARCHAR)";
						for( int i = 1; i < cols.Length; ++i )
						{
							dataName = dataName + " + CAST(" + StripSortDirection( cols[i] ) + " AS VARCHAR)";
						}
						dataName += " )";
					}
					if( cols[0].Trim().ToUpper().EndsWith( " DESC" ) )
						compareOp = "<=";
				}
			}
			else
			{
				tempSortOrder = keyName;
			}
			// WHERE and ORDER BY are left out here because the format adds them back after the
			// @Sort comparison.
			baseSelectClause = tempCLselect + tempCLfrom;


			queryCommand.CommandText = 
				string.Format(pagingCommand, 
				tempColumnType,
				startRow,
				dataName,
				tempCLfrom,
				tempSortOrder2,
				tempSortOrder,
				rows,
				baseSelectClause,
				tempCLwhere,
				tempSortOrder,
				compareOp );
		}

		/// <summary>
		/// Trims the text and removes a trailing ASC or DESC in any letter case; for example,
		/// "Price desc " gives "Price". A column with no direction comes back trimmed only.
		/// </summary>
		private static string StripSortDirection( string column )
		{
			string trimmed = column.Trim();
			string upper = trimmed.ToUpper();
			if( upper.EndsWith( " DESC" ) )
				return trimmed.Substring( 0, trimmed.Length - 5 );
			if( upper.EndsWith( " ASC" ) )
				return trimmed.Substring( 0, trimmed.Length - 4 );
			return trimmed;
		}

		/// <summary>
		/// SCOPE_IDENTITY returns the last identity value inserted in the current scope, so this
		/// must run in the same batch as the insert.
		/// </summary>
		public override string GetIdentitySelectString( IDataStore dataStore, string paramName, FieldDefn field )
		{
			return string.Format( "SET {0} = SCOPE_IDENTITY()", paramName );
		}

		public override string GetRowGuidSelectString( IDataStore dataStore, string paramName, FieldDefn field )
		{
			return string.Format( "SET {0} = NEWID()", paramName );
		}

		/// <summary>
		/// Reads the timestamp column of the row matched on every key column. Key parameters are
		/// numbered from paramIndex upward, so two keys with paramIndex 3 use indices 3 and 4.
		/// Unlike the paging code, column names here are not qualified by table.
		/// </summary>
		public override string GetTimestampSelectString( Retina.IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex )
		{
			string output = @"SELECT {0} = {1} FROM {2} WHERE {3} = {4}";
			string query = string.Format( output, paramName, dataStore.GetQualifiedName( field.ColumnName ), dataStore.GetQualifiedName( entityDefn.TableName ),
				dataStore.GetQualifiedName( entityDefn.KeyDefns[0].ColumnName ), dataStore.GetParameterText( entityDefn.KeyDefns[0].ColumnName, paramIndex++ ) );

			if( entityDefn.KeyDefns.Length > 1 )
				for( int j = 1; j < entityDefn.KeyDefns.Length; ++j )
					query += string.Format( " AND {0} = {1}" ,
						dataStore.GetQualifiedName(entityDefn.KeyDefns[j].ColumnName),
						dataStore.GetParameterText( entityDefn.KeyDefns[j].ColumnName, paramIndex++ ) );
			query += dataStore.GetQuerySeparator();

			return query;
		}

		public override string GetTimestampFunction()
		{
			return string.Empty;
		}

		/// <summary>
		/// Both string classes are sent as NVarChar or NText even for non-Unicode columns, and a
		/// String-named type that is neither class gets no value. Unsigned types are widened in the
		/// same way as the column mapping in SqlDataStoreBuilder. Values that IsNullValue accepts
		/// pass through unconverted.
		/// </summary>
		public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
		{
			switch( dataType.BaseTypeName )
			{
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
					// data must be a Timestamp; null or any other type throws at this cast or at
					// the StorageValue read.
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
					// A Guid string is parsed, and a badly formed one makes the Guid constructor
					// throw FormatException. Any other value is passed on unchanged.
					if( data is Guid )
						param.Value = (Guid)data;
					else if( data is string )
						param.Value = new Guid( data.ToString() );
					else
						param.Value = data;
					break;
				default:
					base.SetParameterDataType( param, dataType, data );
					break;
			}
		}
	}
}
