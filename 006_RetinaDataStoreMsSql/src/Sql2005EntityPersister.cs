/*
 * Generates SQL Server statements for an entity persister. Insert and update commands record the
 * affected row in a @OutputTable table variable through OUTPUT ... INTO, and small SELECT
 * fragments read identity, row-guid and timestamp values back out of that variable. Other methods
 * page an existing query with ROW_NUMBER and upload a stream into a binary column in chunks with
 * UPDATE ... .WRITE. Insert and update text is built once per entity type under a lock and kept in
 * the inherited insertSql and updateSql caches, keyed by the type's full name. Every call then
 * creates a new command and adds parameters numbered in the same order as the cached text. Stream
 * columns are left out of insert and update text when the store supports streamed uploads;
 * UploadBinaryColumnStream writes such a column.
 */
using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Specialized;

using Retina.Utility;

namespace Retina.DataStore.MsSql
{
	public class Sql2005EntityPersister : BaseEntityPersister
	{
		/// <summary>
		/// Chunk size in bytes (64 KiB) used when no UploadBlobChunkSize entry is given; it is also
		/// the size of the buffer each upload allocates.
		/// </summary>
		private const	int		defaultUploadChunkSize		= 65536;

		/// <summary>
		/// Markers searched for in upper-cased query text; the leading and trailing spaces mean
		/// FROM only matches as a separate word, so a FROM preceded by a line break instead of a
		/// space is not found.
		/// </summary>
		private	const	string	DEF_CL_FROM					= " FROM ";
		private	const	string	DEF_CL_WHERE				= " WHERE ";
		private	const	string	DEF_CL_ORDER				= " ORDER BY";

		private readonly int	DEF_CLLEN_WHERE				= " WHERE ".Length;
		/// <summary>
		/// Length of " ORDER BY" (9); added to the marker's index so the ORDER BY column list is
		/// cut out starting just after the keyword, with its leading space kept.
		/// </summary>
		private readonly int	DEF_CLLEN_ORDER				= " ORDER BY".Length;

		/// <summary>
		/// Slots: {0} the original select list, {1} the ROW_NUMBER column, {2} the FROM/WHERE
		/// remainder, {3} and {4} the row bounds, which BETWEEN treats as inclusive, so 11 and 20
		/// return ten rows.
		/// </summary>
		private const	string	pagingCommand				= "WITH PagingSet AS ( {0}, {1} {2} ) SELECT * FROM PagingSet WHERE RowNumber between {3} and {4}";
		/// <summary>
		/// {0} receives the column list that decides the row numbering.
		/// </summary>
		private const	string	pagingCommandRowNumber		= "ROW_NUMBER() OVER ( ORDER BY {0} ) AS RowNumber";

		/// <summary>
		/// Bytes sent per .WRITE execution; set only by the constructors.
		/// </summary>
		private			int		uploadBlobChunkSize;


		public Sql2005EntityPersister()
		{
			this.uploadBlobChunkSize = defaultUploadChunkSize;
		}
		/// <summary>
		/// A missing UploadBlobChunkSize entry keeps 65536; a non-numeric one makes int.Parse throw
		/// FormatException.
		/// </summary>
		public Sql2005EntityPersister(NameValueCollection parameters)
		: base(parameters)
		{
			this.uploadBlobChunkSize = defaultUploadChunkSize;
			if(parameters["UploadBlobChunkSize"] != null) {
				this.uploadBlobChunkSize = int.Parse(parameters["UploadBlobChunkSize"].ToString());
			}
		}


		/// <summary>
		/// Writes a stream into one binary column of the row found by the entity's key values, one
		/// UPDATE per chunk. The text and the parameter list are both built with the same index
		/// sequence (column at 0, keys from 1), so GetParameterText yields matching names in both.
		/// With 65536-byte chunks, a 150000-byte stream whose reads return full chunks is written
		/// at offsets 0, 65536 and 131072, the last carrying 18928 bytes.
		/// </summary>
		public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			if(data == null) {
				throw new ArgumentNullException("data");
			}
			if(entity == null) {
				throw new ArgumentNullException("entity");
			}
			if(fieldDefn == null) {
				throw new ArgumentNullException("fieldDefn");
			}
			if(entityDefn == null) {
				throw new ArgumentNullException("entityDefn");
			}
			if(txnContext == null) {
				throw new ArgumentNullException("txnContext");
			}

			string entityName = entityDefn.TableName;
			FieldDefnCollection keyDefns = entityDefn.KeyDefns;

			int			i = 0;
			StringBuilder	updateCommand = new StringBuilder();
			updateCommand.Append("UPDATE ");
			updateCommand.Append(txnContext.DataStore.GetQualifiedName(entityName));
			// The .WRITE clause with a NULL length replaces everything from @Offset to the end of
			// the stored value with the chunk.
			updateCommand.AppendFormat(" SET {0}.WRITE({1}, @Offset, NULL)",
				txnContext.DataStore.GetQualifiedName(fieldDefn.ColumnName),
				txnContext.DataStore.GetParameterText(fieldDefn.ColumnName, i++));
			// Keys are joined with AND, so the row is located by its full composite key.
			updateCommand.AppendFormat(DEF_CL_WHERE + txnContext.DataStore.GetQualifiedName(keyDefns[0].ColumnName) + " = {0}",
				txnContext.DataStore.GetParameterText(keyDefns[0].ColumnName, i++));
			for(int j = 1; j < keyDefns.Length; j++) {
				updateCommand.Append(" AND ");
				updateCommand.Append(txnContext.DataStore.GetQualifiedName(keyDefns[j].ColumnName));
				updateCommand.AppendFormat(" = {0}", txnContext.DataStore.GetParameterText(keyDefns[j].ColumnName, i++));
			}

			IDbCommand cmd	= txnContext.DataStore.GetCommand(updateCommand.ToString());
			cmd.Connection	= txnContext.Connection;
			cmd.Transaction	= txnContext.Transaction;

			// Index restarts at 0 so the parameter names line up with the ones written into the
			// text above.
			i = 0;
			IDbDataParameter paramInBytes = txnContext.DataStore.AddCommandParameter(cmd, txnContext.DataStore.GetParameterText(fieldDefn.ColumnName, i++));
			// The column parameter gets only its type here; its value is replaced by each chunk in
			// the loop.
			base.SetParameterDataType(paramInBytes, fieldDefn, null);
			for(int j = 0; j < keyDefns.Length; j++) {
				IDbDataParameter paramKey	= txnContext.DataStore.AddCommandParameter(cmd, txnContext.DataStore.GetParameterText(keyDefns[j].ColumnName, i++));
				// Key values are read from the entity and converted to their storage form before
				// binding.
				object			key			= keyDefns[j].Member.GetValue(entity);
				object			keyInternal	= keyDefns[j].DataType.GetStorageValue(key);
				base.SetParameterDataType(paramKey, keyDefns[j], keyInternal);
			}
			// Named literally because the text writes @Offset directly rather than through
			// GetParameterText.
			IDbDataParameter paramOffset = txnContext.DataStore.AddCommandParameter(cmd, "@Offset");
			paramOffset.DbType	= DbType.Int64;

			long	offset		= 0;
			byte[]	dataChunk	= new byte[this.uploadBlobChunkSize];
			int		readCount	= data.Read(dataChunk, 0, uploadBlobChunkSize);
			while(readCount > 0) {
				// A short read shrinks the buffer so the parameter carries only the bytes read;
				// later reads then fill at most this smaller length.
				if(readCount != dataChunk.Length) {
					Array.Resize(ref dataChunk, readCount);
				}
				paramInBytes.Value		= dataChunk;
				paramOffset.Value		= offset;
				int		updatedCount	= cmd.ExecuteNonQuery();
				// Each chunk must change exactly one row; no row with that key, or several, aborts
				// the upload with RetinaCriticalException.
				if(updatedCount != 1) {
					throw new RetinaCriticalException("BLOB column not updated in storage.");
				}

				offset		+= readCount;
				readCount	= data.Read(dataChunk, 0, dataChunk.Length);
			}
		}

		/// <summary>
		/// Wraps an existing SELECT in a common table expression that adds a RowNumber column, then
		/// keeps rows startRow to endRow inclusive. The outer query has no ORDER BY of its own; the
		/// original ordering only drives the row numbering. For "SELECT a FROM T ORDER BY a", the
		/// select part is "SELECT a", the from part " FROM T" and the order part " a".
		/// </summary>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow)
		{
			string	queryText			= queryCommand.CommandText;
			// Searches run on an upper-cased copy so lowercase from and order by also match, while
			// the pieces are cut from the original text to keep its casing.
			string	queryTextUpperCase	= queryText.ToUpper();

			// Only the first occurrence of each marker counts; without " FROM " the index is -1
			// and the Substring below throws ArgumentOutOfRangeException.
			int		indexFrom			= queryTextUpperCase.IndexOf(DEF_CL_FROM);
			int		indexOrder			= queryTextUpperCase.IndexOf(DEF_CL_ORDER);

			string	selectColumnsPart	= queryText.Substring(0, indexFrom);
			string	fromPart			= string.Empty;
			string	orderPart			= string.Empty;
			string	rowNumberPart		= string.Empty;

			// The ORDER BY list moves into the ROW_NUMBER window and is removed from the query
			// body, because SQL Server rejects a plain ORDER BY inside a common table expression.
			if(indexOrder != -1) {
				orderPart		= queryText.Substring(indexOrder + DEF_CLLEN_ORDER);
				fromPart		= queryText.Substring(indexFrom, indexOrder - indexFrom);
			} else {
				// Without an ORDER BY, rows are numbered by the key columns qualified with the
				// table name, so the same rows land on the same page on every call.
				fromPart		= queryText.Substring(indexFrom);
				orderPart		+= dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
				for(int i = 1; i < entityDefn.KeyDefns.Length; i++) {
					orderPart	+= ", ";
					orderPart	+= dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[i].ColumnName);
				}
			}

			rowNumberPart		= string.Format(pagingCommandRowNumber, orderPart);
			queryText			= string.Format(pagingCommand, selectColumnsPart, rowNumberPart, fromPart, startRow, endRow);

			queryCommand.CommandText			= queryText;
		}

		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Format("SELECT {0} = {1} FROM @OutputTable{2}",
				paramName,
				dataStore.GetQualifiedName(field.ColumnName),
				dataStore.GetQuerySeparator());
		}

		/// <summary>
		/// Same shape as the identity select, applied to a row-guid column.
		/// </summary>
		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Format("SELECT {0} = {1} FROM @OutputTable{2}",
				paramName,
				dataStore.GetQualifiedName(field.ColumnName),
				dataStore.GetQuerySeparator());
		}

		/// <summary>
		/// Same shape again; entityDefn and paramIndex do not affect the text.
		/// </summary>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			return string.Format("SELECT {0} = {1} FROM @OutputTable{2}",
				paramName,
				dataStore.GetQualifiedName(field.ColumnName),
				dataStore.GetQuerySeparator());
		}

		/// <summary>
		/// Gives an eight-byte binary value from the server's current date and time, used as the
		/// new version value when the store does not maintain timestamp columns itself.
		/// </summary>
		public override string GetTimestampFunction()
		{
			return "CAST(CURRENT_TIMESTAMP as BINARY(8))";
		}

		public override IDbCommand GetInsertCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			if(dataStore == null) {
				throw new ArgumentNullException("dataStore");
			}
			if(entityDef == null) {
				throw new ArgumentNullException("entityDef");
			}

			String				tableName		= entityDef.TableName;
			FieldDefnCollection	keyDefns		= entityDef.KeyDefns;
			FieldDefnCollection	savedColumns	= entityDef.SavedColumns;
			FieldDefnCollection	columnDefns		= entityDef.FieldDefns;
			Type				persistentEntity= entityDef.EntityType;
			int					i				= 0;
			int					j				= 0;
			// The unlocked test skips the lock once the text is cached; the second test inside the
			// lock stops two threads that both missed from adding the same key twice.
			if(insertSql[persistentEntity.FullName] == null) {
				lock(insertSqlSyncLock) {
					if(insertSql[persistentEntity.FullName] == null) {
						StringBuilder		insertText			= new StringBuilder();
						IDataStoreBuilder	builder				= dataStore.GetBuilder();

						insertText.Append("DECLARE @OutputTable TABLE (");
						FieldDefn			fieldDef			= keyDefns[0];
						// GetColumnTypeDdl may change length through ref; a length still above
						// zero is appended as " (n)" after the type.
						int					length				= fieldDef.DataType.StorageLength;
						insertText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(fieldDef.ColumnName), builder.GetColumnTypeDdl(fieldDef.DataType, ref length));
						if(length > 0) {
							insertText.AppendFormat(" ({0})", length);
						}
						for(int k = 1; k < keyDefns.Length; k++) {
							fieldDef	= keyDefns[k];
							insertText.Append(", ");
							length		= fieldDef.DataType.StorageLength;
							insertText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(fieldDef.ColumnName), builder.GetColumnTypeDdl(fieldDef.DataType, ref length));
							if(length > 0) {
								insertText.AppendFormat(" ({0})", length);
							}
						}
						// For OneTablePerType only fields declared directly on this entity type
						// are included; other inheritance modes include every field.
						for(int k = 0; k < columnDefns.Length; k++) {
							if(entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[k].DeclaringType) {
								insertText.Append(", ");
								length		= columnDefns[k].DataType.StorageLength;
								insertText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(columnDefns[k].ColumnName), builder.GetColumnTypeDdl(columnDefns[k].DataType, ref length));
								if(length > 0) {
									insertText.AppendFormat(" ({0})", length);
								}
							}
						}

						// j counts the names written so far and decides whether a comma is needed,
						// since the first key may be skipped.
						insertText.Append(") INSERT INTO ");
						insertText.Append(dataStore.GetQualifiedName(tableName));
						insertText.Append(" ( ");
						fieldDef	= keyDefns[0];
						// Keys whose identity the repository generates are left out of the column
						// list because the database supplies them.
						if(!fieldDef.IsIdentity || fieldDef.IdGenerationLocation != IdentityGenerationLocation.Repository) {
							j++;
							insertText.Append(dataStore.GetQualifiedName(fieldDef.ColumnName));
						}
						for(int k = 1; k < keyDefns.Length; k++) {
							fieldDef	= keyDefns[k];
							if(!fieldDef.IsIdentity || fieldDef.IdGenerationLocation != IdentityGenerationLocation.Repository) {
								if(j > 0) {
									insertText.Append(", ");
								}
								j++;
								insertText.Append(dataStore.GetQualifiedName(fieldDef.ColumnName));
							}
						}
						// This list iterates SavedColumns while the VALUES loop walks FieldDefns
						// filtered by IsSaved, so both must yield the same columns in the same
						// order for names and values to pair up.
						for(int k = 0; k < savedColumns.Length; k++) {
							if(entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == savedColumns[k].DeclaringType) {
								// Stream columns are skipped when the store supports streamed
								// uploads.
								if(!(savedColumns[k].DataType is StreamDataType) || !dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns)) {
									if(j > 0) {
										insertText.Append(", ");
									}
									j++;
									insertText.Append(dataStore.GetQualifiedName(savedColumns[k].ColumnName));
								}
							}
						}
						// The version column is written here only when the store does not maintain
						// timestamps; its value is GetTimestampFunction below, and the comma
						// assumes at least one column precedes it.
						if(entityDef.VersionControl == EntityVersionControl.Timestamp && !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns)) {
							insertText.Append(", ");
							insertText.Append(dataStore.GetQualifiedName(entityDef.VersionFieldDefns[0].ColumnName));
						}

						j = 0;
						fieldDef = keyDefns[0];
						// OUTPUT lists every key and included field, generated ones too, so the
						// values the database assigned can be read back from @OutputTable.
						insertText.Append(" ) OUTPUT ");
						insertText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[0].ColumnName));
						for(int k = 1; k < keyDefns.Length; k++) {
							insertText.Append(", ");
							insertText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[k].ColumnName));
						}
						for(int k = 0; k < columnDefns.Length; k++) {
							if(entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[k].DeclaringType) {
								insertText.Append(", ");
								insertText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(columnDefns[k].ColumnName));
							}
						}
						insertText.Append(" INTO @OutputTable ");
						insertText.Append(" VALUES ( ");
						// A skipped key still consumes a parameter index, keeping the numbering
						// equal to the loop after the cache, which adds every key.
						if(!fieldDef.IsIdentity || fieldDef.IdGenerationLocation != IdentityGenerationLocation.Repository) {
							j++;
							insertText.Append(dataStore.GetParameterText(keyDefns[0].ColumnName, i++));
						} else {
							i++;
						}
						for(int k = 1; k < keyDefns.Length; k++) {
							fieldDef	= keyDefns[k];
							if(!fieldDef.IsIdentity || fieldDef.IdGenerationLocation != IdentityGenerationLocation.Repository) {
								if(j > 0) {
									insertText.Append(", ");
								}
								j++;
								insertText.Append(dataStore.GetParameterText(keyDefns[k].ColumnName, i++));
							} else {
								i++;
							}
						}
						for(int k = 0; k < columnDefns.Length; k++) {
							if(columnDefns[k].IsSaved) {
								if((entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[k].DeclaringType) &&
									(!(columnDefns[k].DataType is StreamDataType) || !dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))) {
									if(j > 0) {
										insertText.Append(", ");
									}
									j++;
									insertText.Append(dataStore.GetParameterText(columnDefns[k].ColumnName, i++));
								}
							} else if(columnDefns[k].IsIdentity && columnDefns[k].IdGenerationLocation == IdentityGenerationLocation.Repository) {
								i++;
							}
						}

						if(entityDef.VersionControl == EntityVersionControl.Timestamp && !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns)) {
							insertText.Append(", ");
							insertText.Append(this.GetTimestampFunction());
						}
						insertText.Append(" )");

						insertSql.Add(persistentEntity.FullName, insertText.ToString());
					}
				}
			}

			// Parameters are recreated on every call by replaying the VALUES index sequence; they
			// carry names only.
			i = 0;
			IDbCommand	command	= dataStore.GetCommand(insertSql[persistentEntity.FullName]);
			for(int k = 0; k < keyDefns.Length; k++) {
				dataStore.AddCommandParameter(command, dataStore.GetParameterText(keyDefns[k].ColumnName, i++));
			}
			for(int k = 0; k < columnDefns.Length; k++) {
				if(columnDefns[k].IsSaved) {
					if((entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[k].DeclaringType) &&
						(!(columnDefns[k].DataType is StreamDataType) || !dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))) {
						dataStore.AddCommandParameter(command, dataStore.GetParameterText(columnDefns[k].ColumnName, i++));
					}
				} else if(columnDefns[k].IsIdentity && columnDefns[k].IdGenerationLocation == IdentityGenerationLocation.Repository) {
					dataStore.AddCommandParameter(command, dataStore.GetParameterText(columnDefns[k].ColumnName, i++));
				}
			}

			return	command;
		}

		/// <summary>
		/// Returns an update command for the entity type, caching its text per type as
		/// GetInsertCommand does. Parameter indexes run through the SET columns, then keys, the
		/// selector column and version columns, and the loop after the cache must replay that
		/// order. Version columns in WHERE must equal their parameters, so a row whose stored
		/// version differs is not updated.
		/// </summary>
		protected override IDbCommand GetUpdateCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			if(dataStore == null) {
				throw new ArgumentNullException("dataStore");
			}
			if(entityDef == null) {
				throw new ArgumentNullException("entityDef");
			}

			String				tableName			= entityDef.TableName;
			FieldDefnCollection	keyDefns			= entityDef.KeyDefns;
			FieldDefnCollection	versionFieldDefns	= entityDef.VersionFieldDefns;
			FieldDefnCollection	savedColumns		= entityDef.SavedColumns;
			FieldDefnCollection	columnDefns			= entityDef.FieldDefns;
			Type				persistentEntity	= entityDef.EntityType;
			int					i					= 0;

			if(updateSql[persistentEntity.FullName] == null) {
				lock(updateSqlSyncLock) {
					if(updateSql[persistentEntity.FullName] == null) {
						StringBuilder		updateText			= new StringBuilder();
						IDataStoreBuilder	builder				= dataStore.GetBuilder();

						updateText.Append("DECLARE @OutputTable TABLE (");
						FieldDefn			fieldDef			= keyDefns[0];
						int					length				= fieldDef.DataType.StorageLength;
						updateText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(fieldDef.ColumnName), builder.GetColumnTypeDdl(fieldDef.DataType, ref length));
						if(length > 0) {
							updateText.AppendFormat(" ({0})", length);
						}
						for(int k = 1; k < keyDefns.Length; k++) {
							fieldDef	= keyDefns[k];
							updateText.Append(", ");
							length		= fieldDef.DataType.StorageLength;
							updateText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(fieldDef.ColumnName), builder.GetColumnTypeDdl(fieldDef.DataType, ref length));
							if(length > 0) {
								updateText.AppendFormat(" ({0})", length);
							}
						}
						for(int k = 0; k < columnDefns.Length; k++) {
							if(entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[k].DeclaringType) {
								updateText.Append(", ");
								length		= columnDefns[k].DataType.StorageLength;
								updateText.AppendFormat("{0} {1}", dataStore.GetQualifiedName(columnDefns[k].ColumnName), builder.GetColumnTypeDdl(columnDefns[k].DataType, ref length));
								if(length > 0) {
									updateText.AppendFormat(" ({0})", length);
								}
							}
						}

						updateText.Append(" ) UPDATE ");
						updateText.Append(dataStore.GetQualifiedName(tableName));
						updateText.Append(" SET ");
						// For each saved column, the type chain from the entity type up to Entity
						// is walked. The column is set when the mode is OneTablePerType, decided
						// on the first step, or when its declaring type appears in the chain. If
						// the entity type is Entity itself, no column is set.
						Type		declaringType	= persistentEntity;
						while(declaringType != typeof(Entity)) {
							if(entityDef.Inheritance == EntityInheritance.OneTablePerType || declaringType == savedColumns[0].DeclaringType) {
								// A streamed binary column is left out of SET.
								if(savedColumns[0].DataType is StreamDataType && dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns)) {
									break;
								}
								updateText.Append(dataStore.GetQualifiedName(savedColumns[0].ColumnName));
								updateText.AppendFormat(" = {0}", dataStore.GetParameterText(savedColumns[0].ColumnName, i++));
								break;
							}
							declaringType	= declaringType.BaseType;
						}
						for(int j = 1; j < savedColumns.Length; j++) {
							declaringType	= persistentEntity;
							while(declaringType != typeof(Entity)) {
								if(entityDef.Inheritance == EntityInheritance.OneTablePerType || declaringType == savedColumns[j].DeclaringType) {
									if(savedColumns[j].DataType is StreamDataType && dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns)) {
										break;
									}
									// i counts assignments written so far and doubles as the comma
									// test; a skipped first column leaves it at 0, so the next one
									// gets no comma.
									if(i > 0) {
										updateText.Append(", ");
									}
									updateText.Append(dataStore.GetQualifiedName(savedColumns[j].ColumnName));
									updateText.AppendFormat(" = {0}", dataStore.GetParameterText(savedColumns[j].ColumnName, i++));
									break;
								}
								declaringType	= declaringType.BaseType;
							}
						}
						// The new version is computed by the server here when the store does not
						// update timestamps itself.
						if(entityDef.VersionControl == EntityVersionControl.Timestamp && !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns)) {
							updateText.Append(", ");
							updateText.Append(dataStore.GetQualifiedName(versionFieldDefns[0].ColumnName));
							updateText.AppendFormat(" = {0}", this.GetTimestampFunction());
						}

						updateText.Append(" OUTPUT ");
						updateText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[0].ColumnName));
						for(int j = 1; j < keyDefns.Length; j++) {
							updateText.Append(", ");
							updateText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[j].ColumnName));
						}
						for(int j = 0; j < columnDefns.Length; j++) {
							if(entityDef.Inheritance != EntityInheritance.OneTablePerType || persistentEntity == columnDefns[j].DeclaringType) {
								updateText.Append(", ");
								updateText.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(columnDefns[j].ColumnName));
							}
						}
						updateText.Append(" INTO @OutputTable ");

						// Indexes continue from the SET columns, so key parameters follow them in
						// both the text and the parameter list.
						updateText.AppendFormat(DEF_CL_WHERE + dataStore.GetQualifiedName(keyDefns[0].ColumnName) + " = {0}", dataStore.GetParameterText(keyDefns[0].ColumnName, i++));
						for(int j = 1; j < keyDefns.Length; j++) {
							updateText.Append(" AND ");
							updateText.Append(dataStore.GetQualifiedName(keyDefns[j].ColumnName));
							updateText.AppendFormat(" = {0}", dataStore.GetParameterText(keyDefns[j].ColumnName, i++));
						}
						// When a selector column exists, the row must also carry this type's
						// selector value.
						if(entityDef.SelectorColumnName != string.Empty) {
							updateText.Append(" AND ");
							updateText.Append(dataStore.GetQualifiedName(tableName, entityDef.SelectorColumnName));
							updateText.Append(" = ");
							updateText.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, i++));
						}
						for(int j = 0; j < versionFieldDefns.Length; j++) {
							updateText.Append(" AND ");
							updateText.Append(dataStore.GetQualifiedName(versionFieldDefns[j].ColumnName));
							updateText.AppendFormat(" = {0}", dataStore.GetParameterText(versionFieldDefns[j].ColumnName, i++));
						}

						updateSql.Add(persistentEntity.FullName, updateText.ToString());
					}
				}
			}

			i = 0;
			IDbCommand	command	= dataStore.GetCommand(updateSql[persistentEntity.FullName]);
			for(int j = 0; j < savedColumns.Length; j++) {
				// Same walk as when writing SET, so each parameter added here corresponds to one
				// assignment in the text.
				for(Type declaringType = persistentEntity;declaringType != typeof(Entity);declaringType = declaringType.BaseType) {
					if(entityDef.Inheritance == EntityInheritance.OneTablePerType || declaringType == savedColumns[j].DeclaringType) {
						if(savedColumns[j].DataType is StreamDataType && dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns)) {
							break;
						}
						dataStore.AddCommandParameter(command, dataStore.GetParameterText(savedColumns[j].ColumnName, i++));
						break;
					}
				}
			}
			for(int j = 0; j < keyDefns.Length; j++) {
				dataStore.AddCommandParameter(command, dataStore.GetParameterText(keyDefns[j].ColumnName, i++));
			}
			if(entityDef.SelectorColumnName != string.Empty) {
				IDbDataParameter	selectorParam	= dataStore.AddCommandParameter(command, dataStore.GetParameterText(entityDef.SelectorColumnName, i++));
				// Only the selector parameter gets its type and value here, from
				// SelectorFieldValue; the others carry names only.
				base.SetParameterDataType(selectorParam, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
			}
			for(int j = 0; j < versionFieldDefns.Length; j++) {
				dataStore.AddCommandParameter(command, dataStore.GetParameterText(versionFieldDefns[j].ColumnName, i++));
			}

			return	command;
		}


		/// <summary>
		/// Chooses a SqlDbType from the data type's BaseTypeName and sets the value; param must be
		/// a SqlParameter or the casts throw InvalidCastException. Names not listed go to the base
		/// implementation.
		/// </summary>
		public override void SetParameterDataType(System.Data.IDbDataParameter param, BaseDataType dataType, object data)
		{
			switch(dataType.BaseTypeName) {
				case "String":
					StringDataType		strDataType		= dataType as StringDataType;
					NullableStringDataType	nullStrDataType	= dataType as NullableStringDataType;

					// Both string type classes map long text to NText and other text to NVarChar;
					// a string type that is neither leaves the parameter untouched.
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

				// Unsigned types widen to a larger signed SQL type: UInt64 to Decimal because it
				// exceeds bigint, UInt32 to BigInt because 4000000000 exceeds int's 2147483647,
				// UInt16 to Int. Values DataUtils.IsNullValue reports as null are bound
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

				// Binary content is bound as Image; for a byte array, Size is set to its length.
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

				case "Timestamp":
					((SqlParameter)param).SqlDbType	= SqlDbType.Timestamp;
					// The cast requires a Timestamp instance here; its StorageValue is what gets
					// bound.
					Timestamp		timestamp		= (Timestamp)data;
					param.Value						= timestamp.StorageValue;
					break;

				// Decimal values are bound as Money.
				case "Decimal":
					((SqlParameter)param).SqlDbType	= SqlDbType.Money;
					if(!DataUtils.IsNullValue(data)) {
						param.Value					= Convert.ToDecimal(data);
					} else {
						param.Value					= data;
					}
					break;

				// Accepts a Guid, or a string parsed by the Guid constructor, which throws
				// FormatException when malformed; anything else, such as a null marker, is bound
				// as is.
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
