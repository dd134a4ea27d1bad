/*
 * Creates a SQL Server database and its tables for the owning SqlDataStore by generating DDL text
 * and running it through the base builder. Create checks dbo.sysdatabases for the store's
 * DatabaseName, drops the database first when asked, and creates it when it is absent. Table DDL
 * is put together from per-column fragments. GetPkColumnDdl records each key column name in _pks,
 * and GetTableDdl reads that list to write the clustered primary key constraint. So for one table,
 * the key column fragments must be built before the table text, and CreateTable clears the list so
 * that keys of an earlier table do not carry over.
 */
using System;
using System.Text;
using System.Collections;

using System.Data.SqlClient;


namespace Retina.DataStore.MsSql
{
	public class SqlDataStoreBuilder : BaseDataStoreBuilder
	{
		internal SqlDataStoreBuilder( IDataStore dataStore ) : base( dataStore )
		{
			_pks = new ArrayList();
		}

		/// <summary>
		/// With delete true, an existing database is dropped and then created again empty. With
		/// false, an existing database is left alone and only a missing one is created.
		/// </summary>
		public override void Create(bool delete)
		{
			#region Check existence of the specified database

			if( delete )
				if( ExistsDB( ((SqlDataStore)base.DataStore).DatabaseName ) )
					DropDB( ((SqlDataStore)base.DataStore).DatabaseName );

			if( !ExistsDB( ((SqlDataStore)base.DataStore).DatabaseName ) )
				CreateDB( ((SqlDataStore)base.DataStore).DatabaseName );

			# endregion
		}

		public new SqlDataStore DataStore
		{
			get { return (SqlDataStore)base.DataStore; }
		}

		public override void CreateTable(Type entityType, bool isTableToBeDropped)
		{
			_pks = new ArrayList();
			base.CreateTable (entityType, isTableToBeDropped);
		}

		/// <summary>
		/// Single quotes are doubled because the name sits inside an N'...' literal; for example
		/// a'b becomes a''b. The query reads dbo.sysdatabases, so it goes with "MASTER" rather than
		/// the target database, which may not exist yet. COUNT(*) is an int, hence the direct cast.
		/// </summary>
		private bool ExistsDB( string db )
		{
			string escapedDb = db == null ? null : db.Replace( "'", "''" );
			int exists = (int) base.ExecuteScalar( string.Format( "select COUNT(*) from dbo.sysdatabases where dbid = db_id(N'{0}')", escapedDb ), "MASTER" );

			return exists > 0;
		}

		private void CreateDB( string db )
		{
			// Here the name is an identifier rather than a string literal, so it goes through
			// GetQualifiedName instead of quote doubling.
			base.ExecuteScalar( string.Format( "create database {0}", this.DataStore.GetQualifiedName( db ) ), "MASTER" );
		}

		private void DropDB( string db )
		{
			// Idle pooled connections to the database would block the drop, so the pools are
			// cleared first. db_id takes the plain name, escaped; the drop takes the bracketed one.
			SqlConnection.ClearAllPools();
			base.ExecuteScalar( string.Format( "if exists (select * from dbo.sysdatabases where dbid = db_id(N'{1}'))\n  drop database {0}", this.DataStore.GetQualifiedName( db ), db.Replace( "'", "''" ) ), "MASTER" );
		}

		/// <summary>
		/// Produces two statements. The CREATE TABLE lists the key columns first and then the
		/// others. The ALTER TABLE adds a clustered primary key named PK_ plus the raw table name
		/// over the names in _pks. When a drop is requested, a guarded DROP TABLE goes in front.
		/// columnDdls may be empty but not null, since the foreach would throw.
		/// </summary>
		protected override string GetTableDdl( bool isTableToBeDropped, string tableName, string[] pkcolumnDdls, string[] columnDdls )
		{
			if( tableName == null || tableName.Length == 0 )
				throw new ArgumentNullException( "tableName" );

			if( pkcolumnDdls == null || pkcolumnDdls.Length == 0 )
				throw new ArgumentException( "Cannot build an entity with no primary keys." );


			StringBuilder tableDdl = new StringBuilder();
			if( isTableToBeDropped )
			{
				tableDdl.AppendFormat ( "if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].{0}') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\n  drop table [dbo].{0}\n", this.DataStore.GetQualifiedName(tableName) );
				tableDdl.Append("\n");
			}

			tableDdl.AppendFormat( "CREATE TABLE [dbo].{0} (", this.DataStore.GetQualifiedName(tableName) );
			tableDdl.AppendFormat( " \n\t{0} ", pkcolumnDdls[0] );
			for( int i = 1; i < pkcolumnDdls.Length; ++i )
				tableDdl.AppendFormat( " ,\n\t{0} ", pkcolumnDdls[i] );
			foreach( string columnDdl in columnDdls )
			{
				tableDdl.AppendFormat( " ,\n\t{0} ", columnDdl );
			}
			tableDdl.Append( "\n) ON [PRIMARY]" );

			tableDdl.Append("\n");
			tableDdl.AppendFormat("\nALTER TABLE [dbo].{0} WITH NOCHECK ADD", this.DataStore.GetQualifiedName(tableName));
			tableDdl.AppendFormat("\n\tCONSTRAINT [PK_{0}] PRIMARY KEY CLUSTERED", tableName);
			tableDdl.Append("\n\t(");
			tableDdl.AppendFormat("\n\t\t{0} ", this.DataStore.GetQualifiedName(_pks[0].ToString()));
			for( int i = 1; i < _pks.Count; ++i )
				tableDdl.AppendFormat("\n\t\t,{0} ", this.DataStore.GetQualifiedName(_pks[i].ToString()));
			tableDdl.Append("\n\t)  ON [PRIMARY]");

			return tableDdl.ToString();
		}

		/// <summary>
		/// Writes name, type, optional length and nullability; for example, a nullable Unicode
		/// string of length 100 gives [Title] nvarchar (100) NULL. GetColumnTypeDdl clears the
		/// length only for image, text and ntext, so any other type with a positive StorageLength
		/// also gets a length suffix.
		/// </summary>
		protected override string GetColumnDdl( string tableName, FieldDefn fieldDefn )
		{
			StringBuilder columnDdl = new StringBuilder();
			
			int storageLength = fieldDefn.DataType.StorageLength;
			columnDdl.AppendFormat( "{0} {1}", this.DataStore.GetQualifiedName( fieldDefn.ColumnName ), GetColumnTypeDdl( fieldDefn.DataType, ref storageLength ) );
			if( storageLength > 0 )
				columnDdl.AppendFormat( " ({0})", storageLength );

			if( fieldDefn.DataType.IsNullable )
				columnDdl.Append(" NULL");
			else
				columnDdl.Append(" NOT NULL");

			return columnDdl.ToString();
		}

		protected override string GetPkColumnDdl( string tableName, FieldDefn fieldDefn )
		{
			// Names are kept in call order, which becomes the column order of the primary key
			// constraint.
			_pks.Add( fieldDefn.ColumnName );

			StringBuilder columnDdl = new StringBuilder();
			
			int storageLength = fieldDefn.DataType.StorageLength;
			columnDdl.AppendFormat("{0} {1}", this.DataStore.GetQualifiedName( fieldDefn.ColumnName ), GetColumnTypeDdl( fieldDefn.DataType, ref storageLength ) );
			if( storageLength > 0 )
				columnDdl.AppendFormat( " ({0})", storageLength );

			bool hasDefaultValue = false;

			// Keys that the repository generates get a server-side value. A Guid key becomes
			// ROWGUIDCOL with a DF_table_column default of newid(), and any other type becomes an
			// IDENTITY column. Key columns are NOT NULL whatever the data type's IsNullable says.
			if( fieldDefn.IsIdentity && fieldDefn.IdGenerationLocation == IdentityGenerationLocation.Repository )
			{
				if( fieldDefn.DataType is GuidDataType ) 
				{
					columnDdl.Append( " ROWGUIDCOL" );
					hasDefaultValue = true;
				}
				else
					columnDdl.Append( " IDENTITY" );
			}

			columnDdl.Append( " NOT NULL" );
			
			if( hasDefaultValue )
				columnDdl.AppendFormat( " CONSTRAINT [DF_{0}_{1}] DEFAULT (newid())", tableName, fieldDefn.ColumnName );

			return columnDdl.ToString();
		}

		/// <summary>
		/// Unsigned types map to the next wider signed type so their whole range fits, with UInt64
		/// needing numeric(20). TimeSpan is stored as bigint and Decimal as money. An unknown base
		/// type name throws.
		/// </summary>
		public override string GetColumnTypeDdl( BaseDataType storageType, ref int storageLength )
		{
			switch( storageType.BaseTypeName )
			{
				case "Boolean":
					return "bit";
		
				case "Int16":
					return "smallint";

				case "UInt16":
				case "Int32":
					return "int";

				case "UInt32":
				case "Int64":
					return "bigint";

				case "UInt64":
					return "numeric(20)";

				case "Double":
				case "Single":
					return "float";

				case "String":
					break;

				case "Guid":
					return "uniqueidentifier";
				
				case "DateTime":
					return "datetime";

				case "TimeSpan":
					return "bigint";

				case "Byte":
					return "tinyint";

				case "Char":
					return "char";
				
				case "Decimal":
					return "money";

				case "Stream":
				case "Object":
				case "Byte[]":
					// Zero suppresses the length suffix that the caller would otherwise append.
					storageLength = 0;
					return "image";

				case "Timestamp":
					return "timestamp";

				default:
					throw new Exception( "Could not map " + storageType + " to a SQL type" );
			}

			if( storageType is StringDataType && ((StringDataType)storageType).IsLongText 
				|| storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsLongText )
			{
				// Like image, text and ntext take no length, so it is cleared here, while varchar
				// and nvarchar keep the field's length.
				storageLength = 0;
				if( storageType is StringDataType && ((StringDataType)storageType).IsUnicode 
					|| storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsUnicode )
					return "ntext";
				else
					return "text";
			}
			else
			{
				if( storageType is StringDataType && ((StringDataType)storageType).IsUnicode 
					|| storageType is NullableStringDataType && ((NullableStringDataType)storageType).IsUnicode )
					return "nvarchar";
				else
					return "varchar";
			}
		}

		private ArrayList _pks;
	}
}
