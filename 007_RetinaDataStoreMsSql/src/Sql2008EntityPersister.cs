/*
 * Adapts the base entity persister to SQL Server 2008. It writes INSERT and UPDATE statements that
 * copy the written row into a table variable, @OutputTable, through an OUTPUT clause, and the
 * Get*SelectString methods read generated values back out of it. Each statement's text is built
 * once per entity type under a lock and cached in insertSql or updateSql; every call then makes a
 * fresh command with parameters in the same order as the placeholders. Paging wraps a query in a
 * ROW_NUMBER common table expression. FILESTREAM columns are read and written through a native
 * handle opened from the column's PathName() and the transaction context, and .NET values are
 * mapped to SqlDbType values for SqlClient parameters.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Data.Common;
using System.Collections.Specialized;
using System.IO;
using Retina;
using Retina.Utility;
using Microsoft.Win32.SafeHandles;

namespace Retina.DataStore.MsSql
{
    public class Sql2008EntityPersister : BaseEntityPersister
    {
        /// <summary>
        /// The length of " WHERE ", which is 7; it is declared but nothing in this class reads it.
        /// </summary>
        private readonly int DEF_CLLEN_WHERE = DEF_CL_WHERE.Length;
        /// <summary>
        /// The length of " ORDER BY", which is 9. PrepareCommandForPaging adds it to the marker's
        /// index so the text it copies starts just after the keywords.
        /// </summary>
        private readonly int DEF_CLLEN_ORDER = DEF_CL_ORDER.Length;
        /// <summary>
        /// Default size in bytes of the buffer used per read when copying an upload stream.
        /// </summary>
        private const int defaultUploadChunkSize = 65536;
        private const string DEF_CL_FROM = " FROM ";
        private const string DEF_CL_WHERE = " WHERE ";
        private const string DEF_CL_ORDER = " ORDER BY";
        /// <summary>
        /// Buffer size used by UploadBinaryColumnStream. Both constructors set it, and the
        /// parameter collection can override it.
        /// </summary>
        private int uploadBlobChunkSize;

        /// <summary>
        /// Placeholders: {0} the original select list, {1} the row-number column, {2} everything
        /// from " FROM " up to any ORDER BY, and {3} and {4} the first and last row. BETWEEN
        /// includes both ends, so 11 and 20 return ten rows.
        /// </summary>
        private const string pagingCommand =
            "WITH PagingSet AS ( {0}, {1} {2} ) SELECT * FROM PagingSet WHERE RowNumber between {3} and {4}";

        /// <summary>
        /// {0} is the column list that decides row order. It is either the query's own ORDER BY
        /// text or the entity's key columns.
        /// </summary>
        private const string pagingCommandRowNumber = "ROW_NUMBER() OVER ( ORDER BY {0} ) AS RowNumber";

        public Sql2008EntityPersister()
        {
            // The parameterless form keeps the default chunk size and has no configuration to
            // read.
            this.uploadBlobChunkSize = defaultUploadChunkSize;
        }

        public Sql2008EntityPersister(NameValueCollection parameters)
            : base(parameters)
        {
            this.uploadBlobChunkSize = defaultUploadChunkSize;
            // Only the key "UploadBlobChunkSize" is read here. int.Parse throws on text that is
            // not an integer, and a negative value makes the buffer allocation in
            // UploadBinaryColumnStream throw.
            if (parameters["UploadBlobChunkSize"] != null)
            {
                this.uploadBlobChunkSize = int.Parse(parameters["UploadBlobChunkSize"].ToString());
            }
        }

        /// <summary>
        /// Returns a read-only stream over a FILESTREAM column of one stored entity, on a new
        /// connection and transaction that belong to the returned stream.
        /// </summary>
        public override Stream GetBinaryColumnDownloadStream(Entity entity, FieldDefn fieldDefn,
            EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            if (fieldDefn == null)
            {
                throw new ArgumentNullException("fieldDefn");
            }
            if (entityDefn == null)
            {
                throw new ArgumentNullException("entityDefn");
            }
            if (txnContext == null)
            {
                throw new ArgumentNullException("txnContext");
            }

            // The caller's transaction is not used. A separate connection is opened and a
            // transaction begun on it, so the stream can outlive the caller's unit of work.
            IDbConnection conn = txnContext.DataStore.GetConnection();
            conn.Open();
            IDbTransaction sqlTx = conn.BeginTransaction();

            // readOnly is true, so the native handle is opened for read access only.
            SafeFileHandle outputHandle = GetOutputFileHandle(entity, fieldDefn, entityDefn,
                txnContext.DataStore, sqlTx, true);

            // The connection and transaction stay open here and go to FileStreamReader with the
            // handle. A FILESTREAM transaction context is only valid while its transaction is
            // active.
            return new FileStreamReader(outputHandle, FileAccess.Read, sqlTx);
        }

        /// <summary>
        /// Copies data into the FILESTREAM column of an existing row inside the caller's
        /// transaction, then closes data. The stream passed in is owned and closed by this method.
        /// </summary>
        public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn,
            EntityStorageDefn entityDefn, ITxnContext txnContext)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            if (entity == null)
            {
                throw new ArgumentNullException("entity");
            }
            if (fieldDefn == null)
            {
                throw new ArgumentNullException("fieldDefn");
            }
            if (entityDefn == null)
            {
                throw new ArgumentNullException("entityDefn");
            }
            if (txnContext == null)
            {
                throw new ArgumentNullException("txnContext");
            }

            // The caller's transaction is used here, unlike the download path, so the write
            // commits or rolls back with the rest of the caller's work. readOnly is false, so the
            // handle is opened for read/write access.
            SafeFileHandle outputHandle = GetOutputFileHandle(entity, fieldDefn, entityDefn,
                txnContext.DataStore, txnContext.Transaction, false);

            using (var outputStream = new FileStream(outputHandle, FileAccess.Write))
            {
                // One buffer of uploadBlobChunkSize bytes is reused for every read. With 65536 and
                // a 200000-byte source, the writes are 65536, 65536, 65536 and 3392 bytes.
                var chunk = new byte[uploadBlobChunkSize];
                int readLen;

                // Read returning 0 marks the end of the source. Only readLen bytes are written, so
                // a short last read does not write stale buffer contents.
                while ((readLen = data.Read(chunk, 0, chunk.Length)) > 0)
                {
                    outputStream.Write(chunk, 0, readLen);
                    // Each chunk is flushed to the handle before the next read.
                    outputStream.Flush();
                }
                outputStream.Close();
            }
            // data is closed only after the copy ends without an exception. An exception thrown
            // earlier leaves it open.
            data.Close();
        }

        /// <summary>
        /// Rewrites a SELECT command in place so that it returns only rows startRow to endRow. It
        /// numbers the rows with ROW_NUMBER inside a WITH block and filters the outer select on
        /// that number.
        /// </summary>
        public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn,
            IDbCommand queryCommand, int startRow, int endRow)
        {
            // select and from clause
            string sql = queryCommand.CommandText;
            // The upper-cased copy is only searched. The indices it gives are applied to the
            // original text, so names and literals keep their case. Each marker is matched at its
            // first occurrence.
            string matchSqlUpper = sql.ToUpper();
            // The text must contain " FROM " with its surrounding spaces. Otherwise the index is
            // -1 and the Substring below throws.
            int fromClauseIndex = matchSqlUpper.IndexOf(DEF_CL_FROM);
            int orderbyClauseIndex = matchSqlUpper.IndexOf(DEF_CL_ORDER);

            // Everything before " FROM " is the select list, and the row-number column is appended
            // to it.
            string selectClause = sql.Substring(0, fromClauseIndex);
            string fromClause = String.Empty, orderbyClause = String.Empty,
                rowNumberOrderBy = String.Empty;


            // With an ORDER BY, its text becomes the ROW_NUMBER ordering and is removed from the
            // inner query, because SQL Server rejects ORDER BY inside a common table expression
            // without TOP. Example: "SELECT a FROM T WHERE x=1 ORDER BY a" gives select "SELECT
            // a", from " FROM T WHERE x=1" and order " a".
            if (orderbyClauseIndex != -1)
            {
                orderbyClause = sql.Substring(orderbyClauseIndex + DEF_CLLEN_ORDER);
                fromClause = sql.Substring(fromClauseIndex, orderbyClauseIndex - fromClauseIndex);
                rowNumberOrderBy = orderbyClause;
            }
            else
            {
                // Without an ORDER BY, the rest of the text from " FROM " onward is kept whole,
                // and rows are numbered by the key columns in definition order. Each key is
                // qualified with the table name, and the keys are joined by ", ".
                fromClause = sql.Substring(fromClauseIndex);

                // order by clause             
                rowNumberOrderBy += dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[0].ColumnName);
                for (int i = 1; i < entityDefn.KeyDefns.Length; i++)
                {
                    rowNumberOrderBy += ", ";
                    rowNumberOrderBy += dataStore.GetQualifiedName(entityDefn.TableName, entityDefn.KeyDefns[i].ColumnName);
                }
            }

            // For the example above with rows 11 to 20, the result is "WITH PagingSet AS ( SELECT
            // a, ROW_NUMBER() OVER ( ORDER BY  a ) AS RowNumber  FROM T WHERE x=1 ) SELECT * FROM
            // PagingSet WHERE RowNumber between 11 and 20".
            string rowNumberColumn = string.Format(pagingCommandRowNumber, rowNumberOrderBy);

            // construct paging command                                           
            sql = String.Format(pagingCommand, selectClause, rowNumberColumn, fromClause, startRow, endRow);
            queryCommand.CommandText = sql;
            return;
        }

        public override string GetIdentitySelectString(IDataStore dataStore, string  paramName, FieldDefn field)
        {
            return string.Format("SELECT {0} = {1} FROM @OutputTable{2}", paramName,
                                                                             dataStore.GetQualifiedName(
                                                                                 field.ColumnName),
                                                                             dataStore.GetQuerySeparator());
        }

        public override string GetRowGuidSelectString(IDataStore dataStore, string  paramName, FieldDefn field)
        {
            return string.Format("SELECT {0} = {1} FROM @OutputTable{2}", paramName,
                                                                             dataStore.GetQualifiedName(
                                                                                 field.ColumnName),
                                                                             dataStore.GetQuerySeparator());
        }

        public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
        {
            return string.Format("SELECT {0} = {1} FROM @OutputTable{2}", paramName,
                                                                             dataStore.GetQualifiedName(
                                                                                field.ColumnName),
                                                                             dataStore.GetQuerySeparator());
        }

        /// <summary>
        /// SQL expression used as the new version value for timestamp version control when the
        /// store does not maintain such columns itself. It turns the current time into eight bytes.
        /// </summary>
        public override string GetTimestampFunction()
        {
            return "CAST(CURRENT_TIMESTAMP as BINARY(8))";
        }

        /// <summary>
        /// Returns an INSERT command for the entity type with one parameter per placeholder. The
        /// text is built on the first call for each type and then reused; the parameters are made
        /// on every call.
        /// </summary>
        public override IDbCommand GetInsertCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            string baseTableName = entityDef.TableName;
            FieldDefnCollection keyDefns = entityDef.KeyDefns;
            FieldDefnCollection savedColumns = entityDef.SavedColumns;
            FieldDefnCollection fieldDefns = entityDef.FieldDefns;

            // The type's full name is the cache key in insertSql, so every definition sharing that
            // entity type shares one statement text.
            Type entityType = entityDef.EntityType;

            int paramIndex = 0;
            int colCount = 0;

            // Checked once without the lock as a fast path and again inside it, so only one thread
            // builds and adds the text for a type.
            if (insertSql[entityType.FullName] == null)
            {
                lock (insertSqlSyncLock)
                {
                    if (insertSql[entityType.FullName] == null)
                    {
                        StringBuilder sb = new StringBuilder();

                        IDataStoreBuilder builder = dataStore.GetBuilder();

                        // Declares @OutputTable with the key columns and then the type's fields,
                        // in the same order as the OUTPUT column list below. OUTPUT ... INTO
                        // without a column list maps by position.
                        sb.Append("DECLARE @OutputTable TABLE (");
                        var field = keyDefns[0];
                        // GetColumnTypeDdl takes the length by ref. Any positive value it leaves
                        // is appended as " (n)", and zero or less adds nothing. A string column of
                        // length 50 would become "<name> <type> (50)".
                        int length = field.DataType.StorageLength;
                        sb.AppendFormat("{0} {1}",
                                                                  dataStore.GetQualifiedName(field.ColumnName),
                                                                  builder.GetColumnTypeDdl(field.DataType, ref length));
                        if (length > 0)
                        {
                            sb.AppendFormat(" ({0})", length);
                        }
                        for (int i = 1; i < keyDefns.Length; i++)
                        {
                            field = keyDefns[i];
                            sb.Append(", ");
                            length = field.DataType.StorageLength;
                            sb.AppendFormat("{0} {1}",
                                                                      dataStore.GetQualifiedName(field.ColumnName),
                                                                      builder.GetColumnTypeDdl(field.DataType, ref length));
                            if (length > 0)
                            {
                                sb.AppendFormat(" ({0})", length);
                            }
                        }

                        for (int i = 0; i < fieldDefns.Length; i++)
                        {
                            // Under OneTablePerType, only fields declared on this exact type live
                            // in its table, so inherited fields are left out. The same filter is
                            // repeated in every later loop.
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                            {
                                continue;
                            }
                            sb.Append(", ");

                            length = fieldDefns[i].DataType.StorageLength;

                            sb.AppendFormat("{0} {1}",
                                          dataStore.GetQualifiedName(fieldDefns[i].ColumnName),
                                          builder.GetColumnTypeDdl(fieldDefns[i].DataType, ref length).Replace("FILESTREAM", ""));

                            if (length > 0)
                            {
                                sb.AppendFormat(" ({0})", length);
                            }

                        }
                        // The INSERT column list follows. colCount records whether a column was
                        // already written, so ", " goes only between columns.
                        sb.Append(") INSERT INTO ");
                        sb.Append(dataStore.GetQualifiedName(baseTableName));
                        sb.Append(" ( ");

                        field = keyDefns[0];
                        // A key whose identity is generated by the repository is left out of the
                        // column list, and the database supplies its value.
                        if (!(field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository))
                        {
                            ++colCount;
                            sb.Append(dataStore.GetQualifiedName(field.ColumnName));
                        }
                        for (int i = 1; i < keyDefns.Length; ++i)
                        {
                            field = keyDefns[i];
                            if (!(field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository))
                            {

                                if (colCount > 0)
                                {
                                    sb.Append(", ");
                                }
                                ++colCount;
                                sb.Append(dataStore.GetQualifiedName(field.ColumnName));
                            }
                        }
                        for (int i = 0; i < savedColumns.Length; i++)
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != savedColumns[i].DeclaringType)
                            {
                                continue;
                            }
                            // Stream-typed columns are left out when the store supports streamed
                            // binary upload, and their values are skipped below as well. The
                            // statement then never carries their content.
                            if ((savedColumns[i].DataType is StreamDataType) &&
                                dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                            {
                                continue;
                            }
                            if (colCount > 0)
                            {
                                sb.Append(", ");
                            }
                            ++colCount;
                            sb.Append(dataStore.GetQualifiedName(savedColumns[i].ColumnName));
                        }
                        // Without automatic timestamp maintenance, the version column is listed
                        // here and gets GetTimestampFunction() as its value at the end of VALUES.
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp &&
                            !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                        {
                            sb.Append(", ");
                            sb.Append(dataStore.GetQualifiedName(entityDef.VersionFieldDefns[0].ColumnName));
                        }
                        // colCount restarts for the VALUES list. field is reset to the first key
                        // because the identity test before VALUES reads it.
                        colCount = 0;
                        field = keyDefns[0];
                        sb.Append(" ) OUTPUT ");
                        // The first key is always output, even when it is a generated identity.
                        // That is how the new value reaches @OutputTable.
                        sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[0].ColumnName));
                        for (int i = 1; i < keyDefns.Length; i++)
                        {
                            sb.Append(", ");
                            sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[i].ColumnName));

                        }
                        for (int i = 0; i < fieldDefns.Length; ++i)
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                            {
                                continue;
                            }
                            sb.Append(", ");
                            sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(fieldDefns[i].ColumnName));

                        }
                        sb.Append(" INTO @OutputTable ");
                        sb.Append(" VALUES ( ");
                        // A skipped identity key still uses up a parameter index. The parameter
                        // list below creates one parameter for every key, so the numbers in the
                        // text line up with it.
                        if (!(field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository))
                        {
                            ++colCount;
                            sb.Append(dataStore.GetParameterText(keyDefns[0].ColumnName, paramIndex++));
                        }
                        else
                        {
                            ++paramIndex;
                        }
                        for (int i = 1; i < keyDefns.Length; ++i)
                        {
                            field = keyDefns[i];
                            if (!(field.IsIdentity && field.IdGenerationLocation == IdentityGenerationLocation.Repository))
                            {
                                if (colCount > 0)
                                {
                                    sb.Append(", ");
                                }
                                ++colCount;
                                sb.Append(dataStore.GetParameterText(keyDefns[i].ColumnName, paramIndex++));
                            }
                            else
                            {
                                ++paramIndex;
                            }
                        }
                        // Values come from FieldDefns filtered by IsSaved. They must match the
                        // SavedColumns list above one-to-one and in order. An unsaved,
                        // repository-generated identity field uses up an index, mirroring the
                        // parameter loop below.
                        for (int i = 0; i < fieldDefns.Length; ++i)
                        {
                            if (!fieldDefns[i].IsSaved)
                            {
                                if (fieldDefns[i].IsIdentity && fieldDefns[i].IdGenerationLocation == IdentityGenerationLocation.Repository)
                                {
                                    ++paramIndex;
                                }
                                continue;
                            }
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                            {
                                continue;
                            }
                            if ((fieldDefns[i].DataType is StreamDataType) &&
                                dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                            {
                                continue;
                            }
                            if (colCount > 0)
                            {
                                sb.Append(", ");
                            }
                            ++colCount;
                            sb.Append(dataStore.GetParameterText(fieldDefns[i].ColumnName, paramIndex++));
                        }
                        // Example: key Id generated by the repository and saved fields Name and
                        // Age. The columns are "( Name, Age )" and the values use parameter
                        // indices 1 and 2, while index 0 belongs to Id.
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp &&
                            !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                        {
                            sb.Append(", ");
                            sb.Append(GetTimestampFunction());
                        }
                        sb.Append(" )");
                        // Added inside the lock after the second check, so a key is never added
                        // twice.
                        insertSql.Add(entityType.FullName, sb.ToString());
                    }
                }
            }

            // Indices restart for the parameter objects. They must be created in the same order
            // and numbering as the placeholders in the cached text.
            paramIndex = 0;


            // Only the parameters are created here. The cached text is shared, so a new command is
            // made on every call.
            IDbCommand command = dataStore.GetCommand(insertSql[entityType.FullName]);

            // Every key gets a parameter, including a generated identity that the text skips. This
            // matches the indices skipped while building VALUES.
            for (int i = 0; i < keyDefns.Length; i++)
            {
                dataStore.AddCommandParameter(command, dataStore.GetParameterText(keyDefns[i].ColumnName, paramIndex++));
            }

            for (int i = 0; i < fieldDefns.Length; ++i)
            {
                if (fieldDefns[i].IsSaved)
                {
                    if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                    {
                        continue;
                    }
                    if ((fieldDefns[i].DataType is StreamDataType) &&
                        dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                    {
                        continue;
                    }
                    dataStore.AddCommandParameter(command, dataStore.GetParameterText(fieldDefns[i].ColumnName, paramIndex++));
                }
                else if (fieldDefns[i].IsIdentity && fieldDefns[i].IdGenerationLocation == IdentityGenerationLocation.Repository)
                {
                    dataStore.AddCommandParameter(command, dataStore.GetParameterText(fieldDefns[i].ColumnName, paramIndex++));
                }
            }

            return command;
        }

        /// <summary>
        /// Returns an UPDATE command that sets the saved columns and matches the row by key, by the
        /// optional selector column and by every version field. It is cached per type the same way
        /// as the insert.
        /// </summary>
        protected override IDbCommand GetUpdateCommand(IDataStore dataStore, EntityStorageDefn entityDef)
        {
            if (dataStore == null)
            {
                throw new ArgumentNullException("dataStore");
            }
            if (entityDef == null)
            {
                throw new ArgumentNullException("entityDef");
            }

            string baseTableName = entityDef.TableName;
            FieldDefnCollection keyDefns = entityDef.KeyDefns;
            FieldDefnCollection savedColumns = entityDef.SavedColumns;
            FieldDefnCollection fieldDefns = entityDef.FieldDefns;
            FieldDefnCollection versionFieldDefns = entityDef.VersionFieldDefns;
            Type entityType = entityDef.EntityType;

            int paramIndex = 0;

            if (updateSql[entityType.FullName] == null)
            {
                lock (updateSqlSyncLock)
                {
                    if (updateSql[entityType.FullName] == null)
                    {
                        #region Generate Update SQL Command

                        StringBuilder sb = new StringBuilder();
                        IDataStoreBuilder builder = dataStore.GetBuilder();

                        // Same @OutputTable declaration as the insert, so the Get*SelectString
                        // statements work after an update too.
                        sb.Append("DECLARE @OutputTable TABLE (");
                        var field = keyDefns[0];
                        int length = field.DataType.StorageLength;

                        sb.AppendFormat("{0} {1}",
                                                                  dataStore.GetQualifiedName(field.ColumnName),
                                                                  builder.GetColumnTypeDdl(field.DataType, ref length));

                        if (length > 0)
                        {
                            sb.AppendFormat(" ({0})", length);
                        }

                        for (int i = 1; i < keyDefns.Length; i++)
                        {
                            field = keyDefns[i];
                            sb.Append(", ");
                            length = field.DataType.StorageLength;

                            sb.AppendFormat("{0} {1}",
                                                                      dataStore.GetQualifiedName(field.ColumnName),
                                                                      builder.GetColumnTypeDdl(field.DataType, ref length));

                            if (length > 0)
                            {
                                sb.AppendFormat(" ({0})", length);
                            }
                        }

                        for (int i = 0; i < fieldDefns.Length; i++)
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                            {
                                continue;
                            }
                            sb.Append(", ");
                            
                            length = fieldDefns[i].DataType.StorageLength;
                            
                            sb.AppendFormat("{0} {1}",
                                dataStore.GetQualifiedName(fieldDefns[i].ColumnName),
                                builder.GetColumnTypeDdl(fieldDefns[i].DataType, ref length).Replace("FILESTREAM", ""));
                            
                            if (length > 0)
                            {
                                sb.AppendFormat(" ({0})", length);
                            }
                        }
                        
                        // The type declarations end here and the UPDATE statement starts.
                        sb.Append(" ) UPDATE ");

                        sb.Append(dataStore.GetQualifiedName(baseTableName));
                        sb.Append(" SET ");

                        // dataBlockType goes from the entity's own type toward Entity. A column is
                        // written when its declaring type is met on the way, or at once under
                        // OneTablePerType, where the declaring type is not checked.
                        Type dataBlockType = entityType;

                        // Walks from the entity type up to Entity to find whether the first saved
                        // column belongs to this type's hierarchy. A stream column is skipped as
                        // below; the ", " before a column is written only after an assignment.
                        while (dataBlockType != typeof(Entity))
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType ||
                                dataBlockType == savedColumns[0].DeclaringType)
                            {
                                if ((savedColumns[0].DataType is StreamDataType) &&
                                    dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                                {
                                    break;
                                }
                                sb.Append(dataStore.GetQualifiedName(savedColumns[0].ColumnName));
                                sb.AppendFormat(" = {0}",
                                    dataStore.GetParameterText(savedColumns[0].ColumnName, paramIndex++));
                                break;
                            }
                            dataBlockType = dataBlockType.BaseType;
                        }
                        // Each further saved column is checked with the same walk from the
                        // entity's own type. A column whose declaring type is not in the chain
                        // gets no assignment and no parameter index.
                        for (int i = 1; i < savedColumns.Length; ++i)
                        {
                            dataBlockType = entityType;

                            while (dataBlockType != typeof(Entity))
                            {
                                if (entityDef.Inheritance == EntityInheritance.OneTablePerType ||
                                    dataBlockType == savedColumns[i].DeclaringType)
                                {
                                    if ((savedColumns[i].DataType is StreamDataType) &&
                                        dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                                    {
                                        break;
                                    }
                                    // paramIndex counts the assignments written so far, so it
                                    // decides whether a comma is needed. For saved columns [stream
                                    // Blob, Name, Age] with streamed upload, the result is "SET
                                    // Name = p0, Age = p1".
                                    if (paramIndex > 0)
                                    {
                                        sb.Append(", ");
                                    }
                                    sb.Append(dataStore.GetQualifiedName(savedColumns[i].ColumnName));
                                    sb.AppendFormat(" = {0}",
                                        dataStore.GetParameterText(savedColumns[i].ColumnName, paramIndex++));
                                    break;
                                }
                                dataBlockType = dataBlockType.BaseType;
                            }
                        }
                        // Without automatic timestamp maintenance, the version column is set to a
                        // fresh value in the same statement. The WHERE clause still compares the
                        // old value, passed as a parameter.
                        if (entityDef.VersionControl == EntityVersionControl.Timestamp &&
                            !dataStore.Supports(DataStoreFeature.AutoUpdateTimeStampColumns))
                        {
                            sb.Append(", ");
                            sb.Append(dataStore.GetQualifiedName(versionFieldDefns[0].ColumnName));
                            sb.AppendFormat(" = {0}", GetTimestampFunction());
                        }

                        // In an UPDATE, INSERTED holds the values after the change, so
                        // @OutputTable receives the row as it now stands.
                        sb.Append(" OUTPUT ");
                        sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[0].ColumnName));
                        for (int i = 1; i < keyDefns.Length; i++)
                        {
                            sb.Append(", ");
                            sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(keyDefns[i].ColumnName));

                        }
                        for (int i = 0; i < fieldDefns.Length; ++i)
                        {
                            if (entityDef.Inheritance == EntityInheritance.OneTablePerType && entityType != fieldDefns[i].DeclaringType)
                            {
                                continue;
                            }
                            sb.Append(", ");
                            sb.AppendFormat("INSERTED.{0}", dataStore.GetQualifiedName(fieldDefns[i].ColumnName));

                        }
                        sb.Append(" INTO @OutputTable ");
                        // Key parameters continue the numbering after the SET assignments, so in
                        // the example above the first key gets index 2.
                        sb.AppendFormat(DEF_CL_WHERE + dataStore.GetQualifiedName(keyDefns[0].ColumnName) + " = {0}",
                                        dataStore.GetParameterText(keyDefns[0].ColumnName,
                                                                   paramIndex++));

                        for (int i = 1; i < keyDefns.Length; ++i)
                        {
                            sb.Append(" AND ");
                            sb.Append(dataStore.GetQualifiedName(keyDefns[i].ColumnName));
                            sb.AppendFormat(" = {0}", dataStore.GetParameterText(keyDefns[i].ColumnName, paramIndex++));
                        }

                        // The selector column is qualified with the table name. Its parameter gets
                        // its type and value from the definition, not from the entity, during
                        // command setup below.
                        if (entityDef.SelectorColumnName != String.Empty)
                        {
                            sb.Append(" AND ");
                            sb.Append(dataStore.GetQualifiedName(baseTableName, entityDef.SelectorColumnName));
                            sb.Append(" = ");
                            sb.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                        }

                        // Each version field must still equal the value the caller read. If
                        // another writer changed it, the WHERE matches no row and @OutputTable
                        // stays empty.
                        for (int i = 0; i < versionFieldDefns.Length; ++i)
                        {
                            sb.Append(" AND ");
                            sb.Append(dataStore.GetQualifiedName(versionFieldDefns[i].ColumnName));
                            sb.AppendFormat(" = {0}",
                                            dataStore.GetParameterText(versionFieldDefns[i].ColumnName, paramIndex++));
                        }

                        updateSql.Add(entityType.FullName, sb.ToString());

                        #endregion
                    }
                }
            }

            #region Setup the Command

            // Parameters are created in the same order the text uses them: saved columns by the
            // same type walk, then keys, then the selector, then version fields.
            paramIndex = 0;
            IDbCommand command = dataStore.GetCommand(updateSql[entityType.FullName]);

            for (int i = 0; i < savedColumns.Length; ++i)
            {
                Type dataBlockType = entityType;

                while (dataBlockType != typeof(Entity))
                {
                    if (entityDef.Inheritance == EntityInheritance.OneTablePerType ||
                        dataBlockType == savedColumns[i].DeclaringType)
                    {
                        if ((savedColumns[i].DataType is StreamDataType) &&
                            dataStore.Supports(DataStoreFeature.StreamedUploadBinaryColumns))
                        {
                            break;
                        }
                        dataStore.AddCommandParameter(command,
                            dataStore.GetParameterText(savedColumns[i].ColumnName, paramIndex++));
                        break;
                    }
                    dataBlockType = dataBlockType.BaseType;
                }
            }

            for (int i = 0; i < keyDefns.Length; ++i)
            {
                dataStore.AddCommandParameter(command, dataStore.GetParameterText(keyDefns[i].ColumnName, paramIndex++));
            }
            
            if(entityDef.SelectorColumnName != String.Empty)
            {
                IDbDataParameter paramSel = dataStore.AddCommandParameter(command, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
                // Only the selector parameter gets its type and value here, using the field named
                // by SelectorFieldName and the definition's SelectorFieldValue.
                base.SetParameterDataType(paramSel, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
            }
            
            for (int i = 0; i < versionFieldDefns.Length; ++i)
            {
                dataStore.AddCommandParameter(command,
                                              dataStore.GetParameterText(versionFieldDefns[i].ColumnName, paramIndex++));
            }
            #endregion

            return command;
        }

        /// <summary>
        /// Chooses the SqlDbType from dataType.BaseTypeName and sets the value, converting it where
        /// SQL Server has no matching type. param must be a SqlParameter, because the cases cast
        /// it.
        /// </summary>
        public override void SetParameterDataType(IDbDataParameter param, BaseDataType dataType, object data)
        {
            switch (dataType.BaseTypeName)
            {
                case "String":
                    // A string type that is neither StringDataType nor NullableStringDataType
                    // leaves the parameter's type and value as they were.
                    if (dataType is StringDataType)
                    {
                        // IsLongText picks NText. Other strings go out as NVarChar.
                        if (((BaseDataType) dataType).IsLongText)
                        {
                            ((SqlParameter)param).SqlDbType = SqlDbType.NText;
                        }
                        else
                        {
                            ((SqlParameter)param).SqlDbType = SqlDbType.NVarChar;
                        }
                        param.Value = data;
                    }
                    else if (dataType is NullableStringDataType)
                    {
                        if (((BaseDataType)dataType).IsLongText)
                        {
                            ((SqlParameter)param).SqlDbType = SqlDbType.NText;
                        }
                        else
                        {
                            ((SqlParameter)param).SqlDbType = SqlDbType.NVarChar;
                        }
                        param.Value = data;
                    }
                    break;

                // SQL Server has no unsigned integer types, so each unsigned type goes into the
                // next larger signed type. For example, UInt32 4294967295 is more than Int32's
                // 2147483647 and is sent as BigInt. Null values are passed through without
                // conversion.
                case "UInt64":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Decimal;
                    param.Value = !DataUtils.IsNullValue(data) ? Convert.ToDecimal(data) : data;
                    break;

                case "UInt32":
                    ((SqlParameter) param).SqlDbType = SqlDbType.BigInt;
                    param.Value = !DataUtils.IsNullValue(data) ? Convert.ToInt64(data) : data;
                    break;

                case "UInt16":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Int;
                    param.Value = !DataUtils.IsNullValue(data) ? Convert.ToInt32(data) : data;
                    break;

                // A non-null value is converted with Convert.ToChar. A null value is passed
                // through as it is.
                case "Char":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Char;
                    param.Value = !DataUtils.IsNullValue(data) ? Convert.ToChar(data) : data;
                    break;

                case "Stream":
                case "Object":
                case "Byte[]":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Image;
                    // A byte array also sets Size to its length, so a 300-byte array gives Size
                    // 300. Any other value, such as a null value, is assigned unchanged.
                    if (data is byte[])
                    {
                        byte[] byteData = (byte[]) data;
                        ((SqlParameter) param).Value = byteData;
                        ((SqlParameter) param).Size = byteData.Length;
                    }
                    else
                    {
                        ((SqlParameter) param).Value = data;
                    }
                    break;
                
                case "DateTimeOffset":
                    ((SqlParameter)param).SqlDbType = SqlDbType.DateTimeOffset;
                    param.Value = data;
                    break;
                // DateDataType and TimeDataType map to Date and Time. Any other DateTime type is
                // sent as DateTime2.
                case "DateTime":
                    if (dataType is DateDataType)
                        ((SqlParameter)param).SqlDbType = SqlDbType.Date;
                    else if (dataType is TimeDataType)
                        ((SqlParameter)param).SqlDbType = SqlDbType.Time;
                    else
                        ((SqlParameter)param).SqlDbType = SqlDbType.DateTime2;
                    param.Value = data;
                    break;

                case "Timestamp":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Timestamp;
                    // data must be a Timestamp. What is sent is its StorageValue, not the object
                    // itself.
                    Timestamp timestamp = (Timestamp) data;
                    param.Value = timestamp.StorageValue;
                    break;

                // Decimal values are typed as Money after conversion.
                case "Decimal":
                    ((SqlParameter) param).SqlDbType = SqlDbType.Money;
                    param.Value = !DataUtils.IsNullValue(data) ? Convert.ToDecimal(data) : data;
                    break;

                case "Guid":
                    ((SqlParameter) param).SqlDbType = SqlDbType.UniqueIdentifier;
                    // A string is parsed with the Guid constructor, which throws on text that is
                    // not a GUID. Other values, such as a null value, are assigned unchanged.
                    if(data is Guid )
                        param.Value = (Guid)data;
                    else if (data is string)
                        param.Value = new Guid(data.ToString());
                    else
                        param.Value = data;
                    break;
            
                default :
                    // Type names not listed here fall back to the base persister's mapping.
                    base.SetParameterDataType(param, dataType, data);
                    break;
            }
        }


        /// <summary>
        /// Queries the FILESTREAM logical path and transaction context of the entity's row, then
        /// opens a native handle on it inside tx. The row must already exist.
        /// </summary>
        private SafeFileHandle GetOutputFileHandle(Entity entity, FieldDefn fieldDefn,
            EntityStorageDefn entityDefn, IDataStore dataStore, IDbTransaction tx, bool readOnly)
        {
            string baseTableName = entityDefn.TableName;
            FieldDefnCollection keyDefns = entityDefn.KeyDefns;

            StringBuilder sqlText = new StringBuilder();
            int paramIndex = 0;
            sqlText.Append("SELECT ");
            // PathName() and GET_FILESTREAM_TRANSACTION_CONTEXT() are SQL Server FILESTREAM
            // functions. The handle needs both.
            sqlText.AppendFormat("{0}.PathName(), GET_FILESTREAM_TRANSACTION_CONTEXT() FROM ", dataStore.GetQualifiedName(fieldDefn.ColumnName));
            sqlText.Append(dataStore.GetQualifiedName(baseTableName));
            sqlText.AppendFormat(DEF_CL_WHERE + dataStore.GetQualifiedName(keyDefns[0].ColumnName) + " = {0}",
                                    dataStore.GetParameterText(keyDefns[0].ColumnName,
                                    paramIndex++));
            for (int i = 1; i < keyDefns.Length; i++)
            {
                sqlText.Append(" AND ");
                sqlText.Append(dataStore.GetQualifiedName(keyDefns[i].ColumnName));
                sqlText.AppendFormat(" = {0}", dataStore.GetParameterText(keyDefns[i].ColumnName, paramIndex++));

            }

            IDbCommand command = dataStore.GetCommand(sqlText.ToString());
            // The command must run on tx's connection and inside tx, because the context token
            // belongs to the transaction that issued it.
            command.Connection = tx.Connection;
            command.Transaction = tx;
            paramIndex = 0;

            for (int i = 0; i < keyDefns.Length; ++i)
            {
                IDbDataParameter param = dataStore.AddCommandParameter(command,
                                                                   dataStore.GetParameterText(keyDefns[i].ColumnName,
                                                                                              paramIndex++));
                // Key values are read from the entity, turned into storage values and typed
                // through the base class, so the WHERE finds this entity's row.
                object data = keyDefns[i].Member.GetValue(entity);

                object storageData = keyDefns[i].DataType.GetStorageValue(data);
                base.SetParameterDataType(param, keyDefns[i], storageData);
            }


            string txPath;
            byte[] txContext;


            // SingleRow asks for at most one row. The result of Read is not examined, so column 0
            // can only be read if the row exists.
            using (IDataReader dr = command.ExecuteReader(CommandBehavior.SingleRow))
            {
                dr.Read();

                txPath = dr.GetString(0);
                // The function returns NULL outside a transaction, and that case becomes an empty
                // context array.
                txContext = dr.IsDBNull(1) ? new byte[0] : (byte[]) dr.GetValue(1);

                dr.Close();
            }

            // readOnly picks Read for downloads and ReadWrite for uploads. Path, access and
            // context go to NativeSqlClient.GetSqlFilestreamHandle.
            if (readOnly)
                return NativeSqlClient.GetSqlFilestreamHandle(txPath, NativeSqlClient.DesiredAccess.Read, txContext);
            else
                return NativeSqlClient.GetSqlFilestreamHandle(txPath, NativeSqlClient.DesiredAccess.ReadWrite, txContext);
        }

    }
}
