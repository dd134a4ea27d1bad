/*
 * Adapts the generic data store to Oracle through System.Data.OracleClient. It builds a connection
 * string from constructor arguments or named parameters, and creates Oracle connections, commands
 * and data adapters. It also supplies the dialect pieces that the SQL-building methods combine: a
 * ':' parameter prefix, double-quoted identifiers and '||' concatenation. BuildConnectionString
 * also records the data source and database name in fields that GetConnection(string) reads later.
 * GetComparisonSql rewrites the LIKE-style operators as concatenated wildcard patterns, and
 * GetJoinString uses the parent's child definitions to emit extra FROM tables plus a key-matching
 * WHERE clause.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OracleClient;
using System.Collections.Specialized;

using Retina;

namespace Retina.DataStore.Oracle
{
	public class Oracle8DataStore : BaseDataStore
	{
		#region Member Vars
		/// <summary>
		/// Oracle's string concatenation operator, used to glue the '%' wildcards onto a bound
		/// parameter inside LIKE patterns.
		/// </summary>
		const string CONCAT = " || ";
		/// <summary>
		/// Both fields are overwritten on every BuildConnectionString call, so they hold the values
		/// from the latest connection string built.
		/// </summary>
		internal string DataSource;
		internal string DatabaseName;
		#endregion

		public override IEntityPersister GetDefaultPersister()
		{
			return new Oracle8EntityPersister();
		}
	
		/// <summary>
		/// Initializes a new instance of the <see cref="Oracle8DataStore"/> class using integrated security.
		/// </summary>
		/// <param name="dataSource">The Oracle data source.</param>
		public Oracle8DataStore(string dataSource) : this (dataSource, null, null, null, true)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Oracle8DataStore"/> class.
		/// </summary>
		/// <param name="dataSource">The Oracle data source.</param>
		/// <param name="database">Database.</param>
		/// <param name="user">The Oracle user account.</param>
		/// <param name="password">The password used to login.</param>
		public Oracle8DataStore(string dataSource, string database, string user, string password) : this(dataSource, database, user, password, false)
		{
		}
		
		/// <summary>
		/// Every other convenience constructor ends here; the one-argument form passes null
		/// database, user and password with integrated set to true.
		/// </summary>
		public Oracle8DataStore(string dataSource, string database, string user, string password, bool integrated)
		{
			this.ConnectionString = BuildConnectionString(dataSource, database, user, password, integrated);
		}

		/// <summary>
		/// This construtor is normally called by the configuration file section handler
		/// </summary>
		public Oracle8DataStore(NameValueCollection parameters) : base(parameters)
		{
		}

		/// <summary>
		/// Decodes the parameters provided for the data store and calls BuildConnectionString to return
		/// a connection string
		/// </summary>
		public override string DecodeParameters(NameValueCollection parameters)
		{
			bool integrated=false;
			// Matching is case-insensitive, so "True" or "TRUE" also select integrated security; a
			// missing key or any other value leaves it false.
			if(parameters["Integrated"]!=null && parameters["Integrated"].ToLower()=="true")
			{
				integrated = true;
			}
			// Missing keys come back as null and are passed through unchanged; AppendFormat
			// renders a null argument as an empty string.
			return BuildConnectionString(parameters["DataSource"], parameters["Database"], parameters["User"], parameters["Password"], integrated);
		}
		
		/// <summary>
		/// Constructs the Oracle connection string given the data source and the authentication information
		/// </summary>
		private string BuildConnectionString(string dataSource, string database, string user, string password, bool integrated)
		{
			StringBuilder connectionString = new StringBuilder();

			DataSource = dataSource;
			DatabaseName = database;
			
			// With integrated security the user and password are ignored, and the database name
			// never appears in either form of the string.
			if(integrated)
			{
				connectionString.AppendFormat("Data source={0};Integrated Security=yes;Persist Security Info=false;", dataSource);
			}
			else
			{
				connectionString.AppendFormat("Data source={0};User Id={1};Password={2};", dataSource, user, password);
			}
			
			return connectionString.ToString();
		}

		/// <summary>
		/// Returns a builder that will help you create a new Oracle8 database
		/// </summary>
		public override IDataStoreBuilder GetBuilder()
		{
			return new Oracle8DataStoreBuilder(this);
		}

		/// <summary>
		/// Retruns the prefix to be placed before parameter names
		/// </summary>
		public override string GetParameterPreffix()
		{
			return ":";
		}

		/// <summary>
		/// Returns the prefix to be placed before table and field names
		/// </summary>
		public override string GetObjectPreffix()
		{
			return "\"";
		}

		/// <summary>
		/// Returns the suffix to be placed after table and field names
		/// </summary>
		public override string GetObjectSuffix()
		{
			return "\"";
		}

		public override string GetObjectSeparator()
		{
			return ".";
		}

		public override string GetWilcard(BaseDataType dataType)
		{
			// The dataType argument is ignored; the result is the quoted SQL literal '%', ready to
			// be concatenated inside a LIKE expression.
			return "\'%\'";
		}

		/// <summary>
		/// Returns the string to be used between queries
		/// </summary>
		public override string GetQuerySeparator()
		{
			// An empty separator means statements in a batch are joined with nothing placed
			// between them.
			return "";
		}

		public override IDbConnection GetConnection()
		{
			return new OracleConnection(ConnectionString);
		}

		public override IDbConnection GetConnection(string database)
		{
			return new OracleConnection(ConnectionString.Replace(string.Format("initial catalog={0}", DatabaseName), string.Format("initial catalog={0}", database)));	
		}
		
		/// <summary>
		/// Returns an instance of a data adapter for a given database command
		/// </summary>
		public override IDataAdapter GetDataAdapter(IDbCommand selectCommand)
		{
			// The cast throws InvalidCastException if the command was not created as an
			// OracleCommand, for example by GetCommand.
			return new OracleDataAdapter((OracleCommand)selectCommand);
		}

		public override string GetParameterText(int parameterIndex)
		{
			// For example, index 3 yields ":Parameter3".
			return GetParameterPreffix()+"Parameter"+parameterIndex;
		}

		public override string GetParameterText(string parameterName, int parameterIndex)
		{
			// The index is appended directly to the name, so "Name" with index 2 yields ":Name2".
			return GetParameterPreffix()+parameterName + parameterIndex;
		}

		/// <summary>
		/// Returns a command for the given text using the default command timeout
		/// </summary>
		public override IDbCommand GetCommand(string commandText)		
		{
			// The command has no connection or transaction set; the caller must attach one before
			// executing it.
			OracleCommand command=new OracleCommand();
			command.CommandText=commandText;
			command.CommandTimeout=ObjectContext.DefaultCommandTimeout;	
			return command;
		}

		public override bool Supports(DataStoreFeature feature)
		{
			// Only BatchCommands, MultipleDataReaders and TableJoins report true; every other
			// feature, including OuterJoins and unlisted values, reports false.
			switch(feature)
			{
				case DataStoreFeature.BatchCommands:
					return true;

				case DataStoreFeature.SupportsRunProc:
				case DataStoreFeature.SupportsPersister:
				case DataStoreFeature.UsersPasswordProtected:
				case DataStoreFeature.StoredProcedures:
					return false;

				case DataStoreFeature.MultipleDataReaders:
					return true;

				case DataStoreFeature.TableJoins:
					return true;

				case DataStoreFeature.OuterJoins:
				default:
					return false;
			}
		}

		public override string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value, 
			CriteriaOperator op, int parameterIndex)
		{
			// The parameter name must match the one the caller binds, because these patterns
			// reference GetParameterText(columnName, parameterIndex) rather than embedding the
			// value. For example, Contains on column "Name" with index 2 gives: field LIKE ('%' ||
			// :Name2 || '%').
			switch(op)
			{
				case CriteriaOperator.Contains:
					return field+ " LIKE ("+GetWilcard(dataType)+CONCAT+GetParameterText(columnName,parameterIndex)+CONCAT+GetWilcard(dataType)+")";
				case CriteriaOperator.StartsWith:
					return field+ " LIKE ("+GetParameterText(columnName, parameterIndex)+CONCAT+GetWilcard(dataType)+")";
				case CriteriaOperator.NotContains:
					return "NOT ("+field+ " LIKE (" + GetWilcard(dataType)+CONCAT+GetParameterText(columnName,parameterIndex)+CONCAT+GetWilcard(dataType)+"))";
				case CriteriaOperator.NotStartsWith:
					return "NOT ("+field+ " LIKE ("+GetParameterText(columnName, parameterIndex)+CONCAT+GetWilcard(dataType)+"))";
				case CriteriaOperator.EndsWith:
					return field+ " LIKE ("+GetWilcard(dataType)+CONCAT+GetParameterText(columnName, parameterIndex)+")";
				case CriteriaOperator.NotEndsWith:
					return "NOT ("+field+ " LIKE ("+GetWilcard(dataType)+CONCAT+GetParameterText(columnName, parameterIndex)+"))";
				default:
					// Equality, ranges and other operators fall through to the base class's
					// generic SQL.
					return base.GetComparisonSql(field, columnName, dataType, value, op, parameterIndex);
			}
		}
	
		/// <summary>
		/// Returns the SQL to join two tables
		/// </summary>
		public override string GetJoinString(Type childType, Type parentType)
		{
			StringBuilder fromString=new StringBuilder();
			StringBuilder whereString=new StringBuilder();
			
			// When the child and parent types are the same, no join is needed, and the method
			// returns an empty string.
			if(childType!=parentType)
			{
				EntityStorageDefn parentDefn=EntityDefnCache.Get(parentType);
				EntityStorageDefn childDefn=EntityDefnCache.Get(childType);

				bool isCollection=false;
				bool isSingle=false;
				ChildCollectionDefn ccd=null;
				ChildEntityDefn ced=null;
				// Single child references are checked before collections, so if a type appears as
				// both, the single-reference join is the one built.
				foreach(ChildEntityDefn childEntityDefn in parentDefn.ChildEntityDefns)
				{
					if(childEntityDefn.ChildType==childType)
					{
						isSingle=true;
						ced=childEntityDefn;
						break;
					}
				}
				if(!isSingle)
				{
					foreach(ChildCollectionDefn childCollectionDefn in parentDefn.ChildCollectionDefns)
					{
						if(childCollectionDefn.ChildType==childType)
						{
							isCollection=true;
							ccd=childCollectionDefn;
							break;
						}
					}
				}
				// The exception is thrown when the parent declares no single child or collection
				// of the requested type.
				if(!isSingle && !isCollection)
					throw new InvalidCriteriaInformationException(string.Format("The entity {0} does not contains a child of type {1}.", parentType.Name, childType.Name));

				// The result begins with ", table", so it is meant to be appended after an
				// existing FROM table list.
				if(isCollection)
				{
					// A many-to-many join adds two tables and two key-matching chains. The
					// associate table's parent-side columns are matched to the parent keys, and
					// its child-side columns to the child keys, joined by AND.
					if(ccd.IsManyToMany)
					{
						//create the from part of the query
						fromString.Append(", ");
						fromString.Append(GetQualifiedName(ccd.AssociateTableName));
						
						whereString.Append(GetQualifiedName(ccd.AssociateTableName, ccd.AssociateKeyParentFieldDefns[0].ColumnName));
						whereString.Append(" = ");
						whereString.Append(GetQualifiedName(parentDefn.TableName, ccd.ParentKeyFieldDefns[0].ColumnName));
						// The associate and parent key arrays are walked in parallel by index, so
						// they must be the same length and listed in matching column order. For
						// example, two-column keys produce a.p0 = parent.k0 AND a.p1 = parent.k1.
						for(int i=1; i<ccd.AssociateKeyParentFieldDefns.Length; i++)
						{
							whereString.Append(" AND ");
							whereString.Append(GetQualifiedName(ccd.AssociateTableName, ccd.AssociateKeyParentFieldDefns[i].ColumnName));
							whereString.Append(" = ");
							whereString.Append(GetQualifiedName(parentDefn.TableName, ccd.ParentKeyFieldDefns[i].ColumnName));
						}

						fromString.Append(", ");
						fromString.Append(GetQualifiedName(childDefn.TableName));
	
						whereString.Append(" AND ");
						whereString.Append(GetQualifiedName(ccd.AssociateTableName, ccd.AssociateKeyChildFieldDefns[0].ColumnName));
						whereString.Append(" = ");
						whereString.Append(GetQualifiedName(childDefn.TableName, ccd.ChildKeyFieldDefns[0].ColumnName));
						for(int i=1; i<ccd.AssociateKeyChildFieldDefns.Length; i++)
						{
							whereString.Append(" AND ");
							whereString.Append(GetQualifiedName(ccd.AssociateTableName, ccd.AssociateKeyChildFieldDefns[i].ColumnName));
							whereString.Append(" = ");
							whereString.Append(GetQualifiedName(childDefn.TableName, ccd.ChildKeyFieldDefns[i].ColumnName));
						}
					}
					else
					{
						// A one-to-many collection compares the child table's key columns with the
						// parent's key columns. The left side is qualified with
						// ccd.ChildTableName, while the FROM entry uses childDefn.TableName.
						fromString.Append(", ");
						fromString.Append(GetQualifiedName(childDefn.TableName));
					
						whereString.Append(GetQualifiedName(ccd.ChildTableName, ccd.ChildKeyFieldDefns[0].ColumnName));
						whereString.Append(" = ");
						whereString.Append(GetQualifiedName(parentDefn.TableName, ccd.ParentKeyFieldDefns[0].ColumnName));
						for(int i=1; i<ccd.ChildKeyFieldDefns.Length; i++)
						{
							whereString.Append(" AND ");
							whereString.Append(GetQualifiedName(ccd.ChildTableName, ccd.ChildKeyFieldDefns[i].ColumnName));
							whereString.Append(" = ");
							whereString.Append(GetQualifiedName(parentDefn.TableName, ccd.ParentKeyFieldDefns[i].ColumnName));
						}
					}
				}
				else
				{
					// For a single child, each foreign-key column on the child table is matched by
					// position to the parent column at the same index.
					fromString.Append(", ");
					fromString.Append(GetQualifiedName(childDefn.TableName));

					whereString.Append(GetQualifiedName(childDefn.TableName, ced.ForeignKeyChildFieldDefns[0].ColumnName));
					whereString.Append(" = ");
					whereString.Append(GetQualifiedName(parentDefn.TableName, ced.ForeignKeyParentFieldDefns[0].ColumnName));
					for(int i=1; i<ced.ForeignKeyChildFieldDefns.Length; i++)
					{
						whereString.Append(" AND ");
						whereString.Append(GetQualifiedName(childDefn.TableName, ced.ForeignKeyChildFieldDefns[i].ColumnName));
						whereString.Append(" = ");
						whereString.Append(GetQualifiedName(parentDefn.TableName, ced.ForeignKeyParentFieldDefns[i].ColumnName));
					}
				}
			}

			// WHERE is added only when a condition was built, so the same-type case stays an empty
			// string rather than a bare " WHERE ".
			if(whereString.Length>0)
			{
				fromString.Append(" WHERE ");
				fromString.Append(whereString.ToString());
			}

			return fromString.ToString();
		}
	}
}
