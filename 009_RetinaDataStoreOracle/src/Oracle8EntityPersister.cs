/*
 * Builds the Oracle 8 SQL for an entity persistence layer and binds command parameters with
 * OracleClient types. Select, match, count and child-collection queries are built from entity
 * storage definitions. Each is built only when no text is cached under its type-name key, and is
 * reused after that. On each call the cached text goes into a fresh command from the data store,
 * with parameters added in the same order as their placeholders. Criteria text is added by
 * ProcessCriteria after the cached text, and paging wraps a finished query in nested rownum
 * selects. Parameter typing maps the framework's base type names to OracleType values and falls
 * back to the base persister for any other name.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using System.Collections.Specialized;
using Retina;
using Retina.Utility;

namespace Retina.DataStore.Oracle
{
	/// <summary>
	/// Oracle 8 persister that overrides SQL generation and parameter typing; the SQL caches and
	/// AddCommandParameters it uses are inherited from BaseEntityPersister.
	/// </summary>
	public class Oracle8EntityPersister : BaseEntityPersister
	{
		#region constructors

		public Oracle8EntityPersister()
		{
		}

		/// <summary>
		/// The configuration collection is passed straight to the base constructor and is not read
		/// here.
		/// </summary>
		public Oracle8EntityPersister(NameValueCollection parameters) : base(parameters)
		{
		}

		#endregion

		#region public methods

		/// <summary>
		/// Upload a stream into a binary column
		/// </summary>
		/// <remarks>Not implemented for v8</remarks>
		public override void UploadBinaryColumnStream(Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			// Every call throws, so callers of this persister cannot stream into a binary column.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Prepare a command (produced by GetSelectCommand) for paging
		/// </summary>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow)
		{
			string sql = queryCommand.CommandText;

			// Oracle numbers rows with rownum as they are returned, so a direct "rownum > n"
			// filter never matches. The inner select caps the rows at endRow and labels them as
			// row_num, and the outer select then drops the leading rows.
			string queryTemplate = "SELECT " + 
			    "t2.* " + 
			  "FROM " + 
			    "( SELECT " + 
			        "t1.*, " + 
			        "rownum AS row_num " + 
			      "FROM " + 
			        "( {0} ) t1 ";

			queryTemplate += "WHERE rownum <= {1} ) t2 WHERE row_num > {2}";

			// startRow is 1-based and inclusive. Example: startRow 11 and endRow 20 give "rownum
			// <= 20" and "row_num > 10", which yields rows 11 to 20. The original text is embedded
			// verbatim, so its own ORDER BY still decides which rows make up the page.
			sql = string.Format(queryTemplate, sql, endRow, startRow-1);
			// The command is changed in place and its parameters are kept, so placeholders inside
			// the wrapped query still bind.
			queryCommand.CommandText = sql;
		}

		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			// The definition of the field's declaring type is used, so an inherited identity field
			// reads the sequence named after that type's table.
			EntityStorageDefn defn = EntityDefnCache.Get(field.DeclaringType);

			// Example: table Orders, field Id, empty prefix and suffix give "SELECT
			// Orders_seq.CURRVAL AS Id FROM dual". Oracle only returns CURRVAL after the session
			// has drawn from the sequence with NEXTVAL.
			string queryTemplate = "SELECT {1}{0}_seq{3}.CURRVAL AS {1}{2}{3} FROM dual";
			return string.Format(queryTemplate, defn.TableName, dataStore.GetObjectPreffix(), field.Member.Name,  dataStore.GetObjectSuffix());
		}

		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			// no rowguid for Oracle
			return string.Empty;
		}

		/// <summary>
		/// Reads the timestamp column of one row back by its full key. paramIndex is a by-value
		/// copy, so the increments number the placeholders here but do not change the caller's
		/// counter. Example: keys A and B with paramIndex 2 give "... WHERE A = &lt;param 2&gt; AND
		/// B = &lt;param 3&gt;".
		/// </summary>
		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			string queryTemplate = "SELECT {0} FROM {1} WHERE {2} = {3}";
			string sql = string.Format(queryTemplate, dataStore.GetQualifiedName(field.ColumnName), dataStore.GetQualifiedName(entityDefn.TableName),
				dataStore.GetQualifiedName(entityDefn.KeyDefns[0].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[0].ColumnName, paramIndex++) );

			if(entityDefn.KeyDefns.Length > 1)
			{
				for(int i=1; i<entityDefn.KeyDefns.Length; i++)
				{
					sql += string.Format(" AND {0} = {1}", dataStore.GetQualifiedName(entityDefn.KeyDefns[i].ColumnName), dataStore.GetParameterText(entityDefn.KeyDefns[i].ColumnName, paramIndex++) );
				}
			}
			return sql;
		}

		public override string GetTimestampFunction()
		{
			// Oracle 8 has no TIMESTAMP: the column is a DATE, set to the database's time.
			return "SYSDATE";
		}

		public override void SetParameterDataType(System.Data.IDbDataParameter param, BaseDataType dataType, object data)
		{
			// Branches on the base type name string, and any name not listed goes to the base
			// implementation. Each branch sets OracleType before it assigns Value.
			switch(dataType.BaseTypeName)
			{
				case "DateTime":
				{
					((OracleParameter)param).OracleType = OracleType.DateTime;
					param.Value = data;
					break;
				}
				case "Guid":
				{
					((OracleParameter)param).OracleType = OracleType.VarChar;
					if(data is Guid)
					{
						// The "N" format writes the Guid as 32 hex digits without hyphens, which
						// is why Size is 32. Non-Guid data is passed through unchanged and no size
						// is set.
						param.Value = ((Guid)data).ToString("N");
						param.Size = 32;
					}
					else
					{
						param.Value = data;
					}
					break;
				}
				case "String":
				{
					// Both string definition classes go through the same choice. Unicode picks the
					// N types, long text picks a LOB, and otherwise VarChar or NVarChar is used.
					// If dataType is neither class, no OracleType is set here and only the value
					// is assigned.
					StringDataType stringDataType = dataType as StringDataType;
					NullableStringDataType nullableDataType = dataType as NullableStringDataType;

					if (stringDataType != null)
					{
						if (stringDataType.IsUnicode)
						{
							if (stringDataType.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.NClob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.NVarChar;
								// Size is set only for a positive StorageLength, so zero or a
								// negative value leaves the size to the provider.
								if(dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
						else
						{
							// not unicode
							if (stringDataType.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.Clob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.VarChar;
								if(dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
					}
					else if (nullableDataType != null)
					{
						if (nullableDataType.IsUnicode)
						{
							if (nullableDataType.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.NClob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.NVarChar;
								if(dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
						else
						{
							// not unicode
							if (nullableDataType.IsLongText)
							{
								((OracleParameter)param).OracleType = OracleType.Clob;
							}
							else
							{
								((OracleParameter)param).OracleType = OracleType.VarChar;
								if(dataType.StorageLength > 0)
								{
									param.Size = dataType.StorageLength;
								}
							}
						}
					}

					param.Value = data;
					break;
				}
                case "UInt64":
                    ((OracleParameter)param).OracleType = OracleType.Number;
                    if (DataUtils.IsNullValue(data))
                    {
                        param.Value = data;
                    }
                    else
                    {
                        // decimal holds every ulong value. Example: ulong.MaxValue becomes
                        // 18446744073709551615m. Values that DataUtils.IsNullValue reports as null
                        // are passed unchanged.
                        param.Value = Convert.ToDecimal(data);
                    }
                    break;
                case "UInt32":
                    ((OracleParameter)param).OracleType = OracleType.UInt32;
                    if (DataUtils.IsNullValue(data))
                    {
                        param.Value = data;
                    }
                    else
                    {
                        // Int64 holds every uint value, so the conversion cannot overflow.
                        param.Value = Convert.ToInt64(data);
                    }
                    break;
                case "UInt16":
                    ((OracleParameter)param).OracleType = OracleType.UInt16;
                    if (DataUtils.IsNullValue(data))
                    {
                        param.Value = data;
                    }
                    else
                    {
                        // Int32 holds every ushort value, so the conversion cannot overflow.
                        param.Value = Convert.ToInt32(data);
                    }
                    break;
                case "Char":
                    ((OracleParameter)param).OracleType = OracleType.Char;
                    if (DataUtils.IsNullValue(data))
                    {
                        param.Value = data;
                    }
                    else
                    {
                        // Convert.ToChar accepts a char or a one-character string, among other
                        // inputs.
                        param.Value = Convert.ToChar(data);
                    }
                    break;
				case "Stream":
				case "Object":
				case "Byte[]":
				{
					((OracleParameter)param).OracleType = OracleType.Raw;
					if(data is byte[])
					{
						byte[] dataArray = (byte[])data;
						param.Value = dataArray;
						// Size is set to the array length so the whole array is sent. Streams and
						// other objects are passed as-is with no size.
						param.Size = dataArray.Length;
					}
					else
					{
						param.Value = data;
					}
					break;
				}
				case "Timestamp":
				{
					((OracleParameter)param).OracleType = OracleType.Timestamp;

					Retina.Timestamp ts = (Retina.Timestamp)data;
					// The parameter receives the wrapped StorageValue, not the Timestamp object
					// itself.
					param.Value = ts.StorageValue;
					break;
				}
				default:
				{
					base.SetParameterDataType(param, dataType, data);
					break;
				}
			}
		}

		/// <summary>
		/// Creates an IDbCommand that can be used to retrieve a single entity
		/// </summary>
		public override IDbCommand GetSelectCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			if(dataStore == null)
			{
				throw new ArgumentNullException("dataStore");
			}
			if(entityDef == null)
			{
				throw new ArgumentNullException("entityDef");
			}

			string table = entityDef.TableName;
			FieldDefnCollection keys = entityDef.KeyDefns;
			FieldDefnCollection columns =  entityDef.LoadedColumns;

			int paramIndex = 0;
			StringBuilder joinStr = new StringBuilder();
			
			// The SQL is built only when none is cached under the entity's full type name. A
			// change to this builder therefore affects only types whose text is not yet cached.
			if(selectSql[entityDef.EntityType.FullName] == null)
			{
				StringBuilder sb = new StringBuilder("SELECT ");
				// fields
				for(int i=0; i < columns.Length; i++)
				{
					if(i > 0)
					{
						sb.Append(", ");
					}

					string tableName = table;
					if(entityDef.Inheritance == EntityInheritance.OneTablePerType)
					{
						// With one table per type, each column is qualified by the table of the
						// type that declares it.
						tableName = EntityDefnCache.Get(columns[i].DeclaringType, true).TableName;
					}
					sb.Append(dataStore.GetQualifiedName(tableName, columns[i].ColumnName));
				}

				sb.Append(" FROM ");
				sb.Append(dataStore.GetQualifiedName(table));

				// handle multiple inheritance
				if(entityDef.Inheritance == EntityInheritance.OneTablePerType)
				{
					// Walks the ancestors up to the root, adding each table to FROM and equating
					// every key column. The same key column names are used on both sides, so the
					// whole hierarchy must share its key column names.
					for(EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
					{
						sb.Append(", ");
						sb.Append(dataStore.GetQualifiedName(parentDef.TableName));
						joinStr.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[0].ColumnName));
						for(int i=1; i<keys.Length; i++)
						{
							joinStr.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[i].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[i].ColumnName));
						}		
					}
				}

				// keys
				sb.Append(" WHERE ");
				// keys[0] is read without a check, so an entity with no key definitions throws
				// here.
				sb.Append(dataStore.GetQualifiedName(table, keys[0].ColumnName));
				// Placeholders are numbered from 0 in key order, with the selector taking the next
				// number.
				sb.AppendFormat(" = {0}", dataStore.GetParameterText(keys[0].ColumnName, paramIndex++));
				for(int i=1; i < keys.Length; i++)
				{
					sb.Append(" AND ");
					sb.Append(dataStore.GetQualifiedName(table, keys[i].ColumnName));
					sb.Append(" = ");
					sb.Append(dataStore.GetParameterText(keys[i].ColumnName, paramIndex++));
				}

				// selector
				if(entityDef.SelectorColumnName != string.Empty)
				{
					sb.Append(" AND ");
					sb.Append(dataStore.GetQualifiedName(table, entityDef.SelectorColumnName));
					sb.Append(" = ");
					sb.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
				}

				// Each join condition starts with " AND ", so the join conditions are appended
				// after the key WHERE clause, which is always present.
				sb.Append(joinStr.ToString());

				selectSql.Add(entityDef.EntityType.FullName, sb.ToString());
			}

			// The index is reset so that the regenerated parameter names match the placeholders in
			// the cached text.
			paramIndex = 0;
			IDbCommand command = dataStore.GetCommand(selectSql[entityDef.EntityType.FullName]);

			for(int i=0; i < keys.Length; i++)
			{
				// Key parameters are added by name only; no type or value is set on them here.
				dataStore.AddCommandParameter(command, dataStore.GetParameterText(keys[i].ColumnName, paramIndex++));
			}
			if(entityDef.SelectorColumnName != string.Empty)
			{
				IDbDataParameter param = dataStore.AddCommandParameter(command, dataStore.GetParameterText(entityDef.SelectorColumnName, paramIndex++));
				// The selector parameter is typed and given a value from the selector field
				// definition.
				base.SetParameterDataType(param, entityDef.FieldDefns[entityDef.SelectorFieldName], entityDef.SelectorFieldValue);
			}

			return command;
		}

		/// <summary>
		/// Returns a query to retrieve a collection of entities
		/// </summary>
		/// <remarks>Version 2.0.0 and above</remarks>
		public override IDbCommand GetSelectMatchesCommand(IDataStore dataStore, EntityStorageDefn entityDef, Criteria criteria, bool keysOnly)
		{
			if(dataStore == null)
			{
				throw new ArgumentNullException("dataStore");
			}
			if(entityDef == null)
			{
				throw new ArgumentNullException("entityDef");
			}
			if(criteria == null)
			{
				throw new ArgumentNullException("criteria");
			}

			StringBuilder joinSb = new StringBuilder();

			string table = entityDef.TableName;
			FieldDefnCollection keys = entityDef.KeyDefns;

			// The keys-only and full variants are cached separately, with "#keys" appended to the
			// type name for the keys-only one.
			string sqlKey = keysOnly ? entityDef.EntityType.FullName + "#keys" : entityDef.EntityType.FullName;

			if(selectMatchesSql[sqlKey] == null)
			{
				StringBuilder selectBuilder = new StringBuilder("SELECT ");

				// keys
				selectBuilder.Append(dataStore.GetQualifiedName(table, entityDef.KeyDefns[0].ColumnName));
				for(int i=1; i < entityDef.KeyDefns.Length; i++)
				{
					selectBuilder.Append(", ");
					selectBuilder.Append(dataStore.GetQualifiedName(table, entityDef.KeyDefns[i].ColumnName));
				}

				// Only the full variant adds the loaded columns after the keys, qualified per
				// declaring table as in GetSelectCommand.
				if(!keysOnly)
				{
					// fields
					foreach(FieldDefn field in entityDef.LoadedColumns)
					{
						selectBuilder.Append(", ");

						string tableName = table;
						if(entityDef.Inheritance == EntityInheritance.OneTablePerType)
						{
							tableName = EntityDefnCache.Get(field.DeclaringType, true).TableName;
						}

						selectBuilder.Append(dataStore.GetQualifiedName(tableName, field.ColumnName));
					}
				}

				selectBuilder.AppendFormat(" FROM {0} ", dataStore.GetQualifiedName(table));
			
				// handle multiple inheritance
				if(!keysOnly && entityDef.Inheritance == EntityInheritance.OneTablePerType)
				{
					for(EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
					{
						selectBuilder.Append(", ");
						selectBuilder.Append(dataStore.GetQualifiedName(parentDef.TableName));
						joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[0].ColumnName));
						for(int i=1; i<keys.Length; i++)
						{
							joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[i].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[i].ColumnName));
						}		
					}

				}

				// selector
				if(entityDef.SelectorColumnName != string.Empty)
				{
					selectBuilder.Append(" WHERE ");
					selectBuilder.Append(dataStore.GetQualifiedName(table, entityDef.SelectorColumnName));
					selectBuilder.Append(" = ");
					// The selector placeholder is always numbered 0 in this query.
					selectBuilder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, 0));
				}
				else if(joinSb.Length > 0)
				{
					// "WHERE 1 = 1" gives the join conditions, each starting with " AND ", a WHERE
					// clause to follow when there is no selector.
					selectBuilder.Append(" WHERE 1 = 1");
				}

				selectBuilder.Append(joinSb.ToString());

				selectMatchesSql.Add(sqlKey, selectBuilder.ToString());
			}

			string sql = selectMatchesSql[sqlKey] as string;

			// Criteria are applied to a copy of the cached text, so the cached SQL stays free of
			// criteria. Parameters for the criteria are then added by the base class.
			IDbCommand command = dataStore.GetCommand(this.ProcessCriteria(dataStore, criteria, sql));
			base.AddCommandParameters(command, dataStore, criteria);

			return command;
		}

		/// <summary>
		/// Returns a command that will return the number of items that match the supplied criteria
		/// </summary>
		/// <remarks>Version 2.0.0 and above</remarks>
		public override IDbCommand GetSelectMatchesCountCommand(IDataStore dataStore, EntityStorageDefn entityDef, Criteria criteria)
		{
			if(dataStore == null)
			{
				throw new ArgumentNullException("dataStore");
			}
			if(entityDef == null)
			{
				throw new ArgumentNullException("entityDef");
			}
			if(criteria == null)
			{
				throw new ArgumentNullException("criteria");
			}

			StringBuilder joinSb = new StringBuilder();

			FieldDefnCollection keys = entityDef.KeyDefns;
			string table = entityDef.TableName;
			if(selectMatchesCountSql[entityDef.EntityType.FullName] == null)
			{
				// A count query that uses the same FROM, joins and selector as the full matches
				// query but selects no columns. It is cached per type name only, with no keys-only
				// variant.
				StringBuilder selectBuilder = new StringBuilder("SELECT COUNT(*) ");

				selectBuilder.AppendFormat(" FROM {0} ", dataStore.GetQualifiedName(table));
			
				// handle multiple inheritance
				if(entityDef.Inheritance == EntityInheritance.OneTablePerType)
				{
					for(EntityStorageDefn parentDef = entityDef.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
					{
						selectBuilder.Append(", ");
						selectBuilder.Append(dataStore.GetQualifiedName(parentDef.TableName));
						joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[0].ColumnName));
						for(int i=1; i<keys.Length; i++)
						{
							joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[i].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[i].ColumnName));
						}		
					}
				}

				// selector
				if(entityDef.SelectorColumnName != string.Empty)
				{
					selectBuilder.Append(" WHERE ");
					selectBuilder.Append(dataStore.GetQualifiedName(table, entityDef.SelectorColumnName));
					selectBuilder.Append(" = ");
					selectBuilder.Append(dataStore.GetParameterText(entityDef.SelectorColumnName, 0));
				}
				else if(joinSb.Length > 0)
				{
					selectBuilder.Append(" WHERE 1 = 1");
				}

				selectBuilder.Append(joinSb.ToString());

				selectMatchesCountSql.Add(entityDef.EntityType.FullName, selectBuilder.ToString());
			}

			string sql = selectMatchesCountSql[entityDef.EntityType.FullName] as string;
			IDbCommand command = dataStore.GetCommand(this.ProcessCriteria(dataStore, criteria, sql));
			base.AddCommandParameters(command, dataStore, criteria);

			return command;
		}

		#endregion

		#region protected methods

		protected override IDbCommand GetChildCollectionCommand(IDataStore dataStore, ChildCollectionDefn childCollectionDefn, Entity parentEntity)
		{
			if(dataStore == null)
			{
				throw new ArgumentNullException("dataStore");
			}
			if(childCollectionDefn == null)
			{
				throw new ArgumentNullException("childCollectionDefn");
			}
			if(parentEntity == null)
			{
				throw new ArgumentNullException("parentEntity");
			}

			int paramIndex = 0;
			StringBuilder joinSb = new StringBuilder();

			// The key joins the parent and child type names, so the same child type under
			// different parent types gets separate cached SQL.
			string childCollectionTypeName = parentEntity.GetType().FullName + childCollectionDefn.ChildType.FullName;

			EntityStorageDefn defn = EntityDefnCache.Get(childCollectionDefn.ChildType);
			string table = defn.TableName;
			FieldDefnCollection keys = defn.KeyDefns;

			if(getChildCollectionsSql[childCollectionTypeName] == null)
			{
				StringBuilder sb = new StringBuilder("SELECT ");
				// fields
				sb.Append(dataStore.GetQualifiedName(table, defn.KeyDefns[0].ColumnName));

				for(int i=1; i < defn.KeyDefns.Length; i++)
				{
					sb.Append(", ");
					sb.Append(dataStore.GetQualifiedName(table, defn.KeyDefns[i].ColumnName));
				}
				foreach(FieldDefn field in defn.LoadedColumns)
				{
					sb.Append(", ");
					// Each loaded column is qualified by its declaring type's table, whatever the
					// inheritance mode.
					sb.Append(dataStore.GetQualifiedName(EntityDefnCache.Get(field.DeclaringType).TableName, field.ColumnName));
				}

				sb.Append(" FROM ");
				// FROM starts with the collection's ChildTableName, while key and selector columns
				// are qualified with the child definition's TableName.
				sb.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName));
		
				// handle multiple inheritance
				if(defn.Inheritance == EntityInheritance.OneTablePerType)
				{
					for(EntityStorageDefn parentDef = defn.ParentEntityStorageDefn; parentDef != null; parentDef = parentDef.ParentEntityStorageDefn)
					{
						sb.Append(", ");
						sb.Append(dataStore.GetQualifiedName(parentDef.TableName));
						joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[0].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[0].ColumnName));
						for(int i=1; i<keys.Length; i++)
						{
							joinSb.AppendFormat(" AND {0} = {1}", dataStore.GetQualifiedName(table, keys[i].ColumnName), dataStore.GetQualifiedName(parentDef.TableName, keys[i].ColumnName));
						}		
					}
				}

				// Many-to-many: the associate table is added to FROM. Its child-key columns are
				// equated with the child key columns and its parent-key columns with placeholders,
				// pairing the two lists by index, so the paired lists must match in length and
				// order.
				if(childCollectionDefn.IsManyToMany)
				{
					sb.Append(", ");
					sb.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName));
					sb.Append(" WHERE ");
					sb.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyChildFieldDefns[0].ColumnName));
					sb.Append(" = ");
					sb.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
					for(int i=1; i< childCollectionDefn.AssociateKeyChildFieldDefns.Length; i++)
					{
						sb.Append(" AND ");
						sb.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyChildFieldDefns[i].ColumnName));
						sb.Append(" = ");
						sb.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[i].ColumnName));
					}
					sb.Append(" AND ");
					sb.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyParentFieldDefns[0].ColumnName));
					sb.Append(" = ");
					sb.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[0].ColumnName, paramIndex++));
					for(int i=1; i< childCollectionDefn.ParentKeyFieldDefns.Length; i++)
					{
						sb.Append(" AND ");
						sb.Append(dataStore.GetQualifiedName(childCollectionDefn.AssociateTableName, childCollectionDefn.AssociateKeyParentFieldDefns[i].ColumnName));
						sb.Append(" = ");
						sb.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[i].ColumnName, paramIndex++));
					}
					// The selector condition and the parent-table joins follow the key conditions,
					// so the selector takes the next placeholder number.
					if(defn.SelectorColumnName != string.Empty)
					{
						sb.Append(" AND ");
						sb.Append(dataStore.GetQualifiedName(table, defn.SelectorColumnName));
						sb.Append(" = ");
						sb.Append(dataStore.GetParameterText(defn.SelectorColumnName, paramIndex++));
					}
					sb.Append(joinSb.ToString());
				}
				else
				{
					// One-to-many: the child's key-field columns are compared directly with
					// placeholders named after the parent key columns, pairing the two lists by
					// index.
					sb.Append(" WHERE ");
					sb.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
					sb.Append(" = ");
					sb.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[0].ColumnName, paramIndex++));
					for(int i=1; i < childCollectionDefn.ChildKeyFieldDefns.Length; i++)
					{
						sb.Append(" AND ");
						sb.Append(dataStore.GetQualifiedName(childCollectionDefn.ChildTableName, childCollectionDefn.ChildKeyFieldDefns[i].ColumnName));
						sb.Append(" = ");
						sb.Append(dataStore.GetParameterText(childCollectionDefn.ParentKeyFieldDefns[i].ColumnName, paramIndex++));
					}	
					if(defn.SelectorColumnName != string.Empty)
					{
						sb.Append(" AND ");
						sb.Append(dataStore.GetQualifiedName(table, defn.SelectorColumnName));
						sb.Append(" = ");
						sb.Append(dataStore.GetParameterText(defn.SelectorColumnName, paramIndex++));
					}
					sb.Append(joinSb.ToString());
				}

				getChildCollectionsSql.Add(childCollectionTypeName, sb.ToString());
			}

			// The command is built from the cached text, whether it was just added or cached
			// earlier.
			IDbCommand command = dataStore.GetCommand(getChildCollectionsSql[childCollectionTypeName] as string);

			EntityDefnCache.Get(parentEntity.GetType());

			paramIndex = 0;
			// Parameters are typed through the data store's persister rather than through this
			// instance directly.
			IEntityPersister persister = dataStore.GetPersister();
			if(childCollectionDefn.IsManyToMany)
			{
				for(int i=0; i < childCollectionDefn.ParentKeyFieldDefns.Length; i++)
				{
					FieldDefn field = childCollectionDefn.ParentKeyFieldDefns[i];
					// Each value is read from the parent entity through the field's member, in the
					// same order as the placeholders.
					object id = field.Member.GetValue(parentEntity);
					IDbDataParameter param = dataStore.AddCommandParameter(command, dataStore.GetParameterText(field.Member.Name, paramIndex++));
					persister.SetParameterDataType(param, field, id);
				}
			}
			else
			{
				for(int i=0; i < childCollectionDefn.ChildKeyFieldDefns.Length; i++)
				{
					// The loop runs over the child key count but reads the parent key definitions,
					// so both lists need the same length.
					FieldDefn field = childCollectionDefn.ParentKeyFieldDefns[i];
					object id = field.Member.GetValue(parentEntity);
					IDbDataParameter param = dataStore.AddCommandParameter(command, dataStore.GetParameterText(field.Member.Name, paramIndex++));
					persister.SetParameterDataType(param, field, id);
				}
			}

			if(defn.SelectorColumnName != string.Empty)
			{
				// The selector parameter is added last, matching where it sits in the SQL.
				IDbDataParameter selectorParam = dataStore.AddCommandParameter(command, dataStore.GetParameterText(defn.SelectorColumnName, paramIndex++));
				persister.SetParameterDataType(selectorParam, defn.FieldDefns[defn.SelectorFieldName], defn.SelectorFieldValue);
			}

			return command;
		}

		/// <summary>
		/// Processes criteria for select commands
		/// </summary>
		protected override string ProcessCriteria(IDataStore dataStore, Criteria criteria, string sql)
		{
			StringBuilder sb = new StringBuilder(sql);
			// Numbering starts at 0 and is passed by reference, so the criteria string numbers its
			// own placeholders from 0.
			int paramIndex = 0;

			// are any criterias defined?
			if(!criteria.IsEmpty)
			{
				// lets see if any tables need to be joined
				if(criteria.IsJoin)
				{
					// Join text is appended before the WHERE check, so that check also searches
					// the join text.
					sb.Append(criteria.GetJoinString(dataStore));
				}

				// now process expression
				if(sb.ToString().IndexOf(" WHERE ") == -1)
				{
					// A WHERE is added only if " WHERE " does not already appear; otherwise the
					// criteria are joined with AND. The spaces around the word matter for this
					// match.
					sb.Append(" WHERE ");
				}
				else
				{
					sb.Append(" AND ");
				}
				sb.Append(criteria.GetCriteriaString(dataStore, ref paramIndex));
			}

			if(criteria.HasOrderBy)
			{
				// ORDER BY is added whenever the criteria ask for it, even when the criteria
				// themselves are empty.
				sb.Append(" ORDER BY "+criteria.GetOrderBy(dataStore));
			}

			return sb.ToString();
		}
		#endregion
	}

}
