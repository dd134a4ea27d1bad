namespace Retina.DataStore
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.Data;
	using System.Globalization;
	using System.Text;

	/// <summary>
	///		Provides a base class for all data store implementation.
	/// </summary>
	public abstract class BaseDataStore : IDataStore
	{
		string	connectionString;
		IEntityPersister persister;

		/// <summary>
		///		Initializes an empty instance of the data store.
		/// </summary>
		public BaseDataStore()
		{
		}

		/// <summary>
		///		Initializes an instance of the data store using 
		///		a specified collection of name-value parameters.
		/// </summary>
		/// <param name="parameters">A name-value collection of parameters.</param>
		public BaseDataStore(NameValueCollection parameters) : this()
		{
			this.connectionString = this.DecodeParameters(parameters);
		}

		/// <summary>
		///		Initializes an instance of the data store using 
		///		a specified connection string.
		/// </summary>
		/// <param name="connectionString"></param>
		public BaseDataStore(string connectionString) : this()
		{
			this.connectionString = connectionString;
		}

		/// <summary>
		///		Returns a builder responsible for creating data store structures.
		/// </summary>
		/// <returns>An instance of <see cref="IDataStoreBuilder"/>.</returns>
		public abstract IDataStoreBuilder GetBuilder();

		/// <summary>
		///		Returns the default entity persister.
		/// </summary>
		/// <returns>A <see cref="IEntityPersister"/> instance.</returns>
		/// <remarks>
		///		Whenever User.Save() is invoked, Retina uses the associated persister 
		///		to save it. All concrete data store implementations should implement
		///		this method and return an instance of the entity persister.
		/// </remarks>
		public abstract IEntityPersister GetDefaultPersister();

		/// <summary>
		///		Returns the data store connection string.
		/// </summary>
		public string ConnectionString
		{
			get { return this.connectionString; }
			set { this.connectionString = value; }
		}

		/// <summary>
		///		Converts a name-value collection into a data store specific 
		///		string (such as a connection string).
		/// </summary>
		/// <param name="parameters">Name-value collection of parameters.</param>
		/// <returns>Data store specific connection string.</returns>
		/// <example>
		///		<code>
		///		<![CDATA[
		///		public override string DecodeParameters(NameValueCollection parameters)
		///		{
		///			if (parameters == null)
		///			{
		///				throw new ArgumentNullException("parameters", "Parameters are required.");
		///			}
		///			string server = parameters["Source"];
		///			if (server == null)
		///			{
		///				throw new ArgumentException("The server name is required.");
		///			}
		///			string securityMode = parameters["UseSecurity"];
		///			if (securityMode == null)
		///			{
		///				throw new ArgumentException("The security mode is required.");
		///			}
		///			string connectionString;
		///			if (securityMode == "Y" || securityMode == "y")
		///			{
		///				string userName = parameters["Login"];
		///				if (userName == null)
		///				{
		///					throw new ArgumentException("The login name is required.");
		///				}
		///				string password = parameters["Password"];
		///				if (password == null)
		///				{
		///					throw new ArgumentException("The password is required.");
		///				}
		///				connectionString = string.Format("Data source={0};User Id={1};Password={2};", 
		///					server, userName, password);
		///			}
		///			else
		///			{
		///				connectionString = string.Format("Data source={0};Integrated security=sspi;", server);
		///			}
		///			return connectionString;
		///		}
		///		]]>
		///		</code>
		/// </example>
		public abstract string DecodeParameters(NameValueCollection parameters);

		/// <summary>
		///		Returns the parameter preffix to use.
		/// </summary>
		/// <returns>A string that represents the parameter preffix.</returns>
		/// <example>
		///		An implementation for SQL Server.
		///		<code>
		///		public override string GetParameterPreffix()
		///		{
		///			return "@";
		///		}
		///		</code>
		/// </example>
		public abstract string GetParameterPreffix();

		/// <summary>
		///		Returns the object preffix to use.
		/// </summary>
		/// <returns>A string that represents the object preffix.</returns>
		/// <example>
		///		An implementation for SQL Server.
		///		<code>
		///		public override string GetObjectPreffix()
		///		{
		///			return "[";
		///		}
		///		</code>
		/// </example>
		public abstract string GetObjectPreffix();

		/// <summary>
		///		Returns the object suffix to use.
		/// </summary>
		/// <returns>A string that represents the object suffix.</returns>
		/// <example>
		///		An implementation for SQL Server.
		///		<code>
		///		public override string GetObjectSuffix()
		///		{
		///			return "]";
		///		}
		///		</code>
		/// </example>
		public abstract string GetObjectSuffix();

		/// <summary>
		///		Returns the object separator to use.
		/// </summary>
		/// <returns>A string that represents the object separator.</returns>
		/// <example>
		///		An implementation for SQL Server.
		///		<code>
		///		public override string GetObjectSeparator()
		///		{
		///			return ".";
		///		}
		///		</code>
		/// </example>
		public abstract string GetObjectSeparator();

		/// <summary>
		///		Returns the wildcard characters to use for pattern matching operations
		///		(requires 'contains', 'starts with', 'ends with').
		/// </summary>
		/// <param name="dataType">Retina data type. Useful for case sensitive comparisons
		///		on certain data stores that support a wildcard qualifier.</param>
		/// <returns>A string that represents the wildcard character.</returns>
		/// <example>
		///		<code>
		///		public override string GetWilcard(BaseDataType dataType)
		///		{
		///			if (dataType is StringType)
		///			{
		///				StringType stringDataType = (StringType)dataType;
		///				if (stringDataType.CaseSensitive)
		///				{
		///					return "'%'";
		///				}
		///				else
		///				{
		///					return "'%%'";
		///				}
		///			}
		///			return "'%'";
		///		}
		///		</code>
		/// </example>
		public abstract string GetWilcard(BaseDataType dataType);

		/// <summary>
		///		Gets a command to execute against the data store.
		/// </summary>
		/// <param name="commandText">A command text.</param>
		/// <returns></returns>
		public abstract IDbCommand GetCommand(string commandText);

		/// <summary>
		///		Determines whether a certain data store feature is supported or not.
		/// </summary>
		/// <param name="feature">One of the <c>DataStoreFeature</c> values.</param>
		/// <returns>A boolean value indicating whether the specified feature is supported.</returns>
		public abstract bool Supports(DataStoreFeature feature);

		/// <summary>
		///		Gets a database connection.
		/// </summary>
		/// <returns>A <see cref="System.Data.IDbConnection"/> instance.</returns>
		public abstract IDbConnection GetConnection();

		/// <summary>
		///		Gets a database connection.
		/// </summary>
		/// <param name="database">Database to connect to.</param>
		/// <returns>A <see cref="System.Data.IDbConnection"/> instance.</returns>
		public abstract IDbConnection GetConnection(string database);

		/// <summary>
		///		Gets a data adapter.
		/// </summary>
		/// <param name="selectCommand"><c>SELECT</c> command.</param>
		/// <returns>A <see cref="System.Data.IDataAdapter"/> instance.</returns>
		public abstract IDataAdapter GetDataAdapter(IDbCommand selectCommand);

		/// <summary>
		///		Gets a fully qualified name from a container name and a name.
		/// </summary>
		/// <param name="container">Container name.</param>
		/// <param name="name">Name.</param>
		/// <returns>A qualified name.</returns>
		public string GetQualifiedName(string container, string name)
		{
			if (container == null)
			{
				throw new ArgumentNullException("container");
			}
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			return string.Format("{0}{1}{2}", 
				this.GetQualifiedName(container), this.GetObjectSeparator(),
				this.GetQualifiedName(name));
		}

		/// <summary>
		///		Gets a fully qualified name from a name.
		/// </summary>
		/// <param name="name">A name.</param>
		/// <returns>A qualified name.</returns>
		public string GetQualifiedName(string name)
		{
			string preffix = this.GetObjectPreffix();
			string suffix = this.GetObjectSuffix();
			if (preffix != null && !name.StartsWith(preffix))
			{
				name = preffix + name;
			}
			if (suffix != null && !name.EndsWith(suffix))
			{
				name = name + suffix;
			}
			return name;
		}

		/// <summary>
		///		Sets the entity persister to use for data access and persistence.
		/// </summary>
		/// <param name="persister">Entity persister instance.</param>
		/// <remarks>If this method is not called, the data store will call 
		///		<seealso cref="GetDefaultPersister"/> to set
		///		the default persister.</remarks>
		public void SetPersister(IEntityPersister persister)
		{
			this.persister = persister;
		}

		/// <summary>
		///		Returns the entity persister.
		/// </summary>
		/// <returns>Entity persister instance.</returns>
		/// <remarks>Retina uses the entity persister to do data 
		///		access and persistence on all retina entities. Call 
		///		<seealso cref="SetPersister"/> to set a different 
		///		instance.</remarks>
		public virtual IEntityPersister GetPersister()
		{
			if (this.persister == null)
			{
				this.persister = this.GetDefaultPersister();
			}
			return this.persister;
		}

		/// <summary>
		///		Returns the name to use for a command parameter, given its position index.
		/// </summary>
		/// <param name="parameterIndex">Parameter position index in the command.</param>
		/// <returns>Parameter name string.</returns>
		public virtual string GetParameterText(int parameterIndex)
		{
			return string.Concat(this.GetParameterPreffix(), "Parameter", parameterIndex);
		}

		/// <summary>
		///		Returns the name to use for a command parameter, 
		///		given its name.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <returns>Parameter name.</returns>
		public virtual string GetParameterText(string parameterName)
		{
			return this.GetParameterPreffix() + parameterName;
		}

		/// <summary>
		///		Returns the name to use for a command parameter, 
		///		given its name and its position index.
		/// </summary>
		/// <param name="parameterName">Parameter name.</param>
		/// <param name="parameterIndex">Parameter position index in the command.</param>
		/// <returns>Parameter name.</returns>
		public virtual string GetParameterText(string parameterName, int parameterIndex)
		{
			return string.Concat(GetParameterPreffix(), parameterName, parameterIndex);
		}

		/// <summary>
		///		Adds a parameter to the command, given its name.
		/// </summary>
		/// <param name="command">Target data store command.</param>
		/// <param name="name">Parameter name.</param>
		/// <returns>Parameter instance.</returns>
		public virtual IDbDataParameter AddCommandParameter(IDbCommand command, string name)
		{
			IDbDataParameter parm = command.CreateParameter();
			parm.ParameterName = name;

			// Add it to the command.
			command.Parameters.Add(parm);

			return parm;
		}

		/// <summary>
		///		Returns a query separator string.
		/// </summary>
		/// <returns>A string representing a query separator.</returns>
		/// <remarks>
		///		<para>Given two queries, queryOne and queryTwo. If this method returned 
		///		"*SEPARATOR*", the query script produced would look something like 
		///		generateA<c>*SEPARATOR*</c>generateB.</para>
		///		<note>Every query is generated with a default terminating statement 
		///		separator as well.</note>
		/// </remarks>
		public virtual string GetQuerySeparator()
		{
			return ";";
		}

		/// <summary>
		///		Returns the execution order for identity fields.
		/// </summary>
		/// <returns>A <c>ExecutionOrder</c> value.</returns>
		/// <remarks>
		///		Default implementation of this method returns ExecutionOrder.AfterInsert 
		///		because most database systems evaluate the identity value 
		///		after an insert statement.
		/// </remarks>
		public virtual ExecutionOrder GetIdentityExecutionOrder()
		{
			// This is the most common case.
			return ExecutionOrder.AfterInsert;
		}

		/// <summary>
		///		Returns the execution order for rowguid fields.
		/// </summary>
		/// <returns>A <c>ExecutionOrder</c> value.</returns>
		/// <remarks>
		///		Default implementation of this method returns ExecutionOrder.BeforeInsert 
		///		because most database systems evaluate the rowguid value 
		///		before an insert statement.
		/// </remarks>
		public virtual ExecutionOrder GetRowGuidExecutionOrder()
		{
			// This is the most common case.
			return ExecutionOrder.BeforeInsert;
		}

		/// <summary>
		///		Returns the execution order for timestamp fields.
		/// </summary>
		/// <returns>A <c>ExecutionOrder</c> value.</returns>
		/// <remarks>
		///		Default implementation of this method returns ExecutionOrder.AfterInsert 
		///		because most database systems evaluate the timestamp value 
		///		after an insert statement.
		/// </remarks>
		public virtual ExecutionOrder GetTimeStampExecutionOrder()
		{
			// This is the most common case.
			return ExecutionOrder.AfterInsert;
		}

		/// <summary>
		///		Returns the SQL string that represents a conjuction (AND, OR).
		/// </summary>
		/// <param name="conjunction"><c>CriteriaConjuction</c> value.</param>
		/// <returns>String representing conjuction.</returns>
		public virtual string GetConjunctionSql(CriteriaConjunction conjunction)
		{
			switch (conjunction)
			{
				case CriteriaConjunction.And:
					return " AND ";
				case CriteriaConjunction.Or:
					return " OR ";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		///		Converts a <c>CriteriaOperator</c> into a string that represents the comparison operator.
		/// </summary>
		/// <param name="op"><c>CriteriaOperator</c> value.</param>
		/// <returns>A string that represents the comparison operator.</returns>
		public virtual string ComparisonOperatorToString(CriteriaOperator op)
		{
			string opAsString;

			switch (op)
			{
				case CriteriaOperator.Between:
					opAsString = "BETWEEN";
					break;
				case CriteriaOperator.Contains:
					opAsString = "CONTAINS";
					break;
				case CriteriaOperator.Equal:
					opAsString = "=";
					break;
				case CriteriaOperator.GreaterThan:
					opAsString = ">";
					break;
				case CriteriaOperator.GreaterThanOrEqual:
					opAsString = ">=";
					break;
				case CriteriaOperator.LessThan:
					opAsString = "<";
					break;
				case CriteriaOperator.LessThanOrEqual:
					opAsString = "<=";
					break;
				case CriteriaOperator.NotBetween:
					opAsString = "!BETWEEN";
					break;
				case CriteriaOperator.NotContains:
					opAsString = "!CONTAINS";
					break;
				case CriteriaOperator.NotEqual:
					opAsString = "<>";
					break;
				case CriteriaOperator.NotGreaterThan:
					opAsString = "!>";
					break;
				case CriteriaOperator.NotGreaterThanOrEqual:
					opAsString = "!>=";
					break;
				case CriteriaOperator.NotLessThan:
					opAsString = "!<";
					break;
				case CriteriaOperator.NotLessThanOrEqual:
					opAsString = "!<=";
					break;
				case CriteriaOperator.StartsWith:
					opAsString = "STARTSWITH";
					break;
				case CriteriaOperator.IsNull:
					opAsString = "IS";
					break;
				case CriteriaOperator.NotIsNull:
					opAsString = "!IS";
					break;
				case CriteriaOperator.In:
					opAsString = "IN";
					break;
				case CriteriaOperator.NotIn:
					opAsString = "!IN";
					break;
				default:
					opAsString = op.ToString();
					break;
			}

			return opAsString;
		}

		/// <summary>
		///		Gets an SQL sub-string that represents a comparison on an entity.
		/// </summary>
		/// <param name="field">Entity field definition.</param>
		/// <param name="value">Comparison value.</param>
		/// <param name="op">Comparison operator.</param>
		/// <param name="parameterIndex">Unique parameter identifier.</param>
		/// <returns>A SQL sub string representing a comparison clause.</returns>
		/// <remarks>
		///		This method is the entry point for filtering entities based on field level 
		///		comparison.
		/// </remarks>
		public string GetComparisonSql(FieldDefn field, object value, 
			CriteriaOperator op, int parameterIndex)
		{
			string table;
			
			if (field.IsJoinRequired)
			{
				table = EntityDefnCache.Get(field.DeclaringType, true).TableName;
			}
			else
			{
				table = EntityDefnCache.Get(field.EntityType).TableName;
			}

			return this.GetComparisonSql(this.GetQualifiedName(table, field.ColumnName), 
				field.ColumnName, field.DataType, value, op, parameterIndex);
		}

		/// <summary>
		///		Gets a SQL literal string represeting the value of the specified data type.
		/// </summary>
		/// <param name="dataType">Value data type.</param>
		/// <param name="value">Value.</param>
		/// <returns>A literal string represeting the value of the specified data type.</returns>
		/// <example>
		///		<code>
		///		<![CDATA[
		///		public override string GetQuotedSqlValue(BaseDataType dataType, object value)
		///		{
		///			if (value == null)
		///			{
		///				return "NULL";
		///			}
		///			switch (dataType.BaseTypeName)
		///			{
		///				case "Boolean":
		///				case "Int16":
		///				case "Int32":
		///				case "Int64":
		///				case "Decimal":
		///				case "Single":
		///				case "Double":
		///				case "UInt32":
		///				case "UInt64":
		///				case "Byte":
		///					return value.ToString();
		///				default:
		///					return string.Format("'{0}'", value);
		///			}
		///		}
		///		]]>
		///		</code>
		/// </example>
		public virtual string GetQuotedSqlValue(BaseDataType dataType, object value)
		{
			if (value == null)
			{
				return "NULL";
			}
			switch (dataType.BaseTypeName)
			{
				case "Boolean":
				case "Int16":
				case "Int32":
				case "Int64":
				case "Decimal":
				case "Single":
				case "Double":
				case "UInt32":
				case "UInt64":
				case "Byte":
					return Convert.ToString(value, CultureInfo.InvariantCulture);
				default:
					return string.Format("'{0}'", value.ToString().Replace("'", "''"));
			}
		}

		/// <summary>
		///		Gets an SQL sub-string that represents a comparison on an entity.
		/// </summary>
		/// <param name="field">Qualified field name.</param>
		/// <param name="columnName">Column name.</param>
		/// <param name="dataType">Data type.</param>
		/// <param name="value">Comparison value.</param>
		/// <param name="op">Comparison operator.</param>
		/// <param name="parameterIndex">Unique parameter identifier.</param>
		/// <returns>A SQL sub string representing a comparison clause.</returns>
		/// <remarks>
		///		<para>This method is the entry point for filtering entities based on field level 
		///		comparison.</para>
		///		<note>The base implementation of this method with 
		///		<c>CriteriaOperator.In</c> and 
		///		<c>CriteriaOperator.NotIn</c> writes
		///		the values of a collection as literals, and binds a single value
		///		as a parameter; subclasses may overload this method
		///		where the string and other types require differnt
		///		statements for parameter values.</note>
		/// </remarks>
		public virtual string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value,
			CriteriaOperator op, int parameterIndex)
		{
			string valueText = string.Empty;
			
			switch (op)
			{
				case CriteriaOperator.IsNull:
					return string.Format("{0} IS NULL", field);
				case CriteriaOperator.Between:
				{
					string parameter = this.GetParameterText(columnName, parameterIndex);
					return field + " BETWEEN " + parameter + "BetweenFrom AND " + parameter + "BetweenTo";
				}
				case CriteriaOperator.Equal:
					return field + " = " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.GreaterThan:
					return field + " > " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.GreaterThanOrEqual:
					return field + " >= " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.LessThan:
					return field + " < " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.LessThanOrEqual:
					return field + " <= " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.Contains:
					return field + " LIKE (" + this.GetWilcard(dataType) 
						+ " + " + this.GetParameterText(columnName, parameterIndex) + " + "
						+ this.GetWilcard(dataType) + ")";
				case CriteriaOperator.StartsWith:
					return field + " LIKE (" + this.GetParameterText(columnName, parameterIndex) 
						+ " + " + this.GetWilcard(dataType) + ")";
				case CriteriaOperator.NotBetween:
				{
					string parameter = this.GetParameterText(columnName, parameterIndex);
					return " NOT (" + field + " BETWEEN " + parameter + "BetweenFrom" 
						+ " AND " + parameter + "BetweenTo)";
				}
				case CriteriaOperator.NotEqual:
					return field + " <> " + this.GetParameterText(columnName, parameterIndex);
				case CriteriaOperator.NotGreaterThan:
					return "NOT (" + field + " > " + this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotGreaterThanOrEqual:
					return "NOT (" + field + " >= " + this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotLessThan:
					return "NOT (" + field + " < " + this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotLessThanOrEqual:
					return "NOT (" + field + " <= " + this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotContains:
					return "NOT (" + field + " LIKE (" + this.GetWilcard(dataType) 
						+ " + " + this.GetParameterText(columnName, parameterIndex) + " + "
						+ this.GetWilcard(dataType) + "))";
				case CriteriaOperator.NotStartsWith:
					return "NOT (" + field + " LIKE (" + this.GetParameterText(columnName, parameterIndex) 
						+ " + " + this.GetWilcard(dataType) + "))";
				case CriteriaOperator.NotIsNull:
					return "NOT (" + field + " IS NULL)";
				case CriteriaOperator.EndsWith:
					return field + " LIKE (" + this.GetWilcard(dataType) 
						+ " + " + this.GetParameterText(columnName, parameterIndex) + ")";
				case CriteriaOperator.NotEndsWith:
					return "NOT (" + field + " LIKE (" + this.GetWilcard(dataType) 
						+ " + " + this.GetParameterText(columnName, parameterIndex) + "))";
				case CriteriaOperator.In:
				{
					if (value == null)
					{
						throw new ArgumentNullException("value", "Criteria filter value cannot be NULL for IN operator.");
					}

					if (value is ICollection)
					{
						// Handle for collections; an empty one matches no row.
						ICollection collection = (ICollection)value;
						if (collection.Count == 0)
						{
							return "1 = 0";
						}
						ArrayList values = new ArrayList();
						foreach (object item in collection)
						{
							values.Add(this.GetQuotedSqlValue(dataType, item));
						}
						valueText = string.Join(",", (string[])values.ToArray(typeof(string)));
					}
					else
					{
						// A single value is bound as the list's one parameter.
						valueText = this.GetParameterText(columnName, parameterIndex);
					}
					return field + " IN (" + valueText + ")";
				}
				case CriteriaOperator.NotIn:
				{
					if (value == null)
					{
						throw new ArgumentNullException("value", "Criteria filter value cannot be NULL for NOT IN operator.");
					}

					if (value is ICollection)
					{
						// Handle for collections; an empty one excludes no row.
						ICollection collection = (ICollection)value;
						if (collection.Count == 0)
						{
							return "1 = 1";
						}
						ArrayList values = new ArrayList();
						foreach (object item in collection)
						{
							values.Add(this.GetQuotedSqlValue(dataType, item));
						}
						valueText = string.Join(",", (string[])values.ToArray(typeof(string)));
					}
					else
					{
						// A single value is bound as the list's one parameter.
						valueText = this.GetParameterText(columnName, parameterIndex);
					}
					return field + " NOT IN (" + valueText + ")";
				}
				default:
					return string.Empty;
			}
		}

		/// <summary>
		///		Gets an SQL sub-string that represents a comparison on an aggregate function.
		/// </summary>
		/// <param name="function">Aggregate function type.</param>
		/// <param name="fieldDefn">Field definition.</param>
		/// <param name="value">Comparison value.</param>
		/// <param name="op">Comparison operator.</param>
		/// <param name="parameterIndex">Unique parameter identifier.</param>
		/// <returns>A SQL sub string representing a comparison clause.</returns>
		/// <remarks>
		///		This method simply calls the <see cref="IDataStore.GetComparisonSql"/> method 
		///		with the aggregate function text as the first parameter 
		///		rather than just the field name.
		///		You may override it to provide an alternative (more efficient or different) 
		///		SQL aggregate processing.
		/// </remarks>
		public virtual string GetAggregateFunctionSql(AggregateFunctionType function, 
			FieldDefn fieldDefn, object value, CriteriaOperator op, int parameterIndex)
		{
			string table;
			string functionName = null;

			if (fieldDefn.IsJoinRequired)
			{
				table = EntityDefnCache.Get(fieldDefn.DeclaringType, true).TableName;
			}
			else
			{
				table = EntityDefnCache.Get(fieldDefn.EntityType).TableName;
			}
			string qualifiedName = this.GetQualifiedName(table, fieldDefn.ColumnName);

			switch (function)
			{
				case AggregateFunctionType.Avg:
					functionName = string.Format("AVG({0})", qualifiedName);
					break;
				case AggregateFunctionType.Max:
					functionName = string.Format("MAX({0})", qualifiedName);
					break;
				case AggregateFunctionType.Min:
					functionName = string.Format("MIN({0})", qualifiedName);
					break;
			}

			return this.GetComparisonSql(functionName, fieldDefn.ColumnName, fieldDefn.DataType, value, op, parameterIndex);
		}

		/// <summary>
		///		Returns an SQL JOIN string that is used to join a child to a parent.
		/// </summary>
		/// <param name="childType">Child type.</param>
		/// <param name="parentType">Parent type.</param>
		/// <returns>Join string.</returns>
		public virtual string GetJoinString(Type childType, Type parentType)
		{
			StringBuilder sb = new StringBuilder();
			if (childType != parentType)
			{
				EntityStorageDefn parentDefn = EntityDefnCache.Get(parentType);
				EntityStorageDefn childDefn = EntityDefnCache.Get(childType);

				bool isMany = false;
				bool foundIt = false;

				ChildCollectionDefn childCollectionDefn = null;
				ChildEntityDefn childEntityDefn = null;
				
				// Look up ChildEntityDefns.
				foreach (ChildEntityDefn cd in parentDefn.ChildEntityDefns)
				{
					if (cd.ChildType == childType)
					{
						foundIt = true;
						childEntityDefn = cd;
						break;
					}
				}

				// If we don't find the child, we look up in the child collection defns.
				if (!foundIt)
				{
					foreach (ChildCollectionDefn cd in parentDefn.ChildCollectionDefns)
					{
						if (cd.ChildType == childType)
						{
							isMany = true;
							childCollectionDefn = cd;
							break;
						}
					}
				}


				// If the child is not found in one, of all the entities that are child
				// collection defns and value-aggregates of parent, throw an exception.
				if (!foundIt && !isMany)
				{
					throw new InvalidCriteriaInformationException(
						string.Format(
						"The entity {0} does not contains a child of type {1}.",
						parentType.Name, 
						childType.Name));
				}

				// The found it variable really means found it as a
				// value-aggregate if this is true.

				// Build the join.
				if (isMany)
				{
					// Has to join to the associate table if it is a many to many.
					if (childCollectionDefn.IsManyToMany)
					{
						// Join to the associate table.
						sb.Append(" INNER JOIN ");
						sb.Append(this.GetQualifiedName(childCollectionDefn.AssociateTableName));
						sb.Append(" ON ");
						sb.Append(this.GetQualifiedName(childCollectionDefn.AssociateTableName,
							childCollectionDefn.AssociateKeyParentFieldDefns[0].ColumnName));
						sb.Append(" = ");
						sb.Append(this.GetQualifiedName(parentDefn.TableName,
							childCollectionDefn.ParentKeyFieldDefns[0].ColumnName));
						for (int index = 1; index < childCollectionDefn.AssociateKeyParentFieldDefns.Length; index++)
						{
							sb.Append(" AND ");
							sb.Append(this.GetQualifiedName(childCollectionDefn.AssociateTableName,
								childCollectionDefn.AssociateKeyParentFieldDefns[index].ColumnName));
							sb.Append(" = ");
							sb.Append(this.GetQualifiedName(parentDefn.TableName,
								childCollectionDefn.ParentKeyFieldDefns[index].ColumnName));
						}
						
						// Join the child table through the associate table.
						sb.Append(" INNER JOIN ");
						sb.Append(this.GetQualifiedName(childDefn.TableName));
						sb.Append(" ON ");
						sb.Append(this.GetQualifiedName(childCollectionDefn.AssociateTableName,
							childCollectionDefn.AssociateKeyChildFieldDefns[0].ColumnName));
						sb.Append(" = ");
						sb.Append(this.GetQualifiedName(childDefn.TableName,
							childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
						for (int index = 1; index < childCollectionDefn.AssociateKeyChildFieldDefns.Length; index++)
						{
							sb.Append(" AND ");
							sb.Append(this.GetQualifiedName(childCollectionDefn.AssociateTableName,
								childCollectionDefn.AssociateKeyChildFieldDefns[index].ColumnName));
							sb.Append(" = ");
							sb.Append(this.GetQualifiedName(childDefn.TableName,
								childCollectionDefn.ChildKeyFieldDefns[index].ColumnName));
						}
					}
					else
					{
						// Join the child table directly.
						sb.Append(" INNER JOIN ");
						sb.Append(this.GetQualifiedName(childDefn.TableName));
						sb.Append(" ON ");
						sb.Append(this.GetQualifiedName(childCollectionDefn.ChildTableName,
							childCollectionDefn.ChildKeyFieldDefns[0].ColumnName));
						sb.Append(" = ");
						sb.Append(this.GetQualifiedName(parentDefn.TableName,
							childCollectionDefn.ParentKeyFieldDefns[0].ColumnName));
						for (int index = 1; index < childCollectionDefn.ChildKeyFieldDefns.Length; index++)
						{
							sb.Append(" AND ");
							sb.Append(this.GetQualifiedName(childCollectionDefn.ChildTableName,
								childCollectionDefn.ChildKeyFieldDefns[index].ColumnName));
							sb.Append(" = ");
							sb.Append(this.GetQualifiedName(parentDefn.TableName,
								childCollectionDefn.ParentKeyFieldDefns[index].ColumnName));
						}
					}
				}
				else
				{
					// Join the child table directly.
					sb.Append(" INNER JOIN ");
					sb.Append(this.GetQualifiedName(childDefn.TableName));
					sb.Append(" ON ");
					sb.Append(this.GetQualifiedName(childDefn.TableName,
						childEntityDefn.ForeignKeyChildFieldDefns[0].ColumnName));
					sb.Append(" = ");
					sb.Append(this.GetQualifiedName(parentDefn.TableName,
						childEntityDefn.ForeignKeyParentFieldDefns[0].ColumnName));
					for (int index = 1; index < childEntityDefn.ForeignKeyChildFieldDefns.Length; index++)
					{
						sb.Append(" AND ");
						sb.Append(this.GetQualifiedName(childDefn.TableName,
							childEntityDefn.ForeignKeyChildFieldDefns[index].ColumnName));
						sb.Append(" = ");
						sb.Append(this.GetQualifiedName(parentDefn.TableName,
							childEntityDefn.ForeignKeyParentFieldDefns[index].ColumnName));
					}
				}
			}
			return sb.ToString();
		}

		public virtual string GetOrderByString(string tableName, OrderBy order)
		{
			if (order == null)
			{
				return null;
			}

			if (order.SortDirection == OrderByDirection.Descending)
			{
				// Has to append the desc at the end.
				return string.Format("{0} DESC", this.GetQualifiedName(tableName, order.Field.ColumnName));
			}
			else
			{
				return this.GetQualifiedName(tableName, order.Field.ColumnName);
			}
		}
	}
}
