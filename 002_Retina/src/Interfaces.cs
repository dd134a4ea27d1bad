/*
 * Declares the contracts Retina's layers call each other through. A program calls
 * IDataStoreBroker. One call's data store, connection and transaction travel as ITxnContext to
 * scripts and persisters. IEntityPersister reads and writes entities, and IDataStore supplies
 * connections and SQL fragments. Criteria such as Expression write their SQL through IDataStore
 * and bind values through the persister that GetPersister returns, so a data store's parameter
 * names, comparison SQL and persister have to agree. The proxy interfaces let a generated proxy
 * hand out the lazy initializer that stands for its unloaded entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;

namespace Retina
{
	/// <summary>
	/// A database: its connections, commands and SQL dialect. Implemented by DataStore.BaseDataStore.
	/// </summary>
	public interface IDataStore
	{
		IDataStoreBuilder GetBuilder();
		IDbCommand GetCommand(string commandText);
		IDbConnection GetConnection();
		IDbConnection GetConnection(string database);
		IDataAdapter GetDataAdapter(IDbCommand selectCommand);
		bool Supports(DataStoreFeature feature);
		string GetObjectPreffix();
		string GetObjectSuffix();
		string GetQualifiedName(string container, string name);
		string GetQualifiedName(string name);
		void SetPersister(IEntityPersister persister);
		/// <summary>
		/// Expression calls GetPersister().SetParameterDataType for each parameter it fills, so the
		/// persister returned here decides how criteria values are typed.
		/// </summary>
		IEntityPersister GetPersister();
		/// <summary>
		/// Expression calls this with the column name (or a function argument's Name) and the index
		/// it took from parameterIndex, then adds and looks up parameters by the result. For
		/// Between and NotBetween it appends BetweenFrom and BetweenTo to that one base name,
		/// giving two parameters. GetComparisonSql has to write the same names, or the bound values
		/// will not match the SQL.
		/// </summary>
		string GetParameterText(string parameterName, int parameterIndex);
		/// <summary>
		/// FillParameters later finds each parameter by indexing command.Parameters with this same
		/// name, so the parameter has to be added under exactly that name.
		/// </summary>
		IDbDataParameter AddCommandParameter(IDbCommand command, string name);
		string GetQuerySeparator();
		ExecutionOrder GetIdentityExecutionOrder();
		ExecutionOrder GetRowGuidExecutionOrder();
		string GetConjunctionSql(CriteriaConjunction conjunction);
		string ComparisonOperatorToString(CriteriaOperator op);
		/// <summary>
		/// Expression passes its right argument's value, or null when there is no right argument.
		/// IsNull and NotIsNull get no parameter, and neither do In and NotIn when the value is an
		/// ICollection, so the SQL must then carry the values itself. Between and NotBetween get a
		/// two-element list, bound as the From and To parameters.
		/// </summary>
		string GetComparisonSql(FieldDefn field, object value, CriteriaOperator op, int parameterIndex);
		/// <summary>
		/// Used for Function arguments: field is the argument's ToString text and columnName its
		/// Name, which Expression also uses to name the parameter.
		/// </summary>
		string GetComparisonSql(string field, string columnName, BaseDataType dataType, object value, CriteriaOperator op, int parameterIndex);
		/// <summary>
		/// Expression passes the resolved field of its left argument and the value to compare the
		/// aggregate with; the parameter name is built from that field's ColumnName.
		/// </summary>
		string GetAggregateFunctionSql(AggregateFunctionType function, FieldDefn fieldDefn, object value, CriteriaOperator op, int parameterIndex);
		/// <summary>
		/// Expression calls this at most once per entity type for one join list, recording the
		/// type's Name there first, and only when the expression is marked as a join and has a
		/// parent type.
		/// </summary>
		string GetJoinString(Type childType, Type parentType);
		string GetOrderByString(string tableName, OrderBy order);
	}

	/// <summary>
	/// Creates the database and the tables of entity types. Implemented by DataStore.BaseDataStoreBuilder.
	/// </summary>
	public interface IDataStoreBuilder
	{
		void Create(bool delete);
		void CreateTable(Type entityType, bool isTableToBeDropped);
		string GetTableCreateScript(Type entityType, bool isTableToBeDropped);
		string GetColumnTypeDdl(BaseDataType p_StorageType, ref int p_StorageLength);
	}

	/// <summary>
	/// Reads and writes entities with the SQL of a data store. Implemented by BaseEntityPersister.
	/// </summary>
	public interface IEntityPersister
	{
		Entity Retrieve(ITxnContext txnContext, object appContext, Type entityType, object entityId, int maxDepth, int currentDepth);
		IEntitySet RetrieveMatches(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth);
		IList<T> RetrieveMatches<T>(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth) where T : Entity;
		ArrayList RetrieveKeyMatches(ITxnContext txnContext, object appContext, Criteria criteria);
		long RetrieveMatchCount(ITxnContext txnContext, object appContext, Criteria criteria);
		bool RetrieveMatchExists(ITxnContext txnContext, object appContext, Criteria criteria);
		Entity RetrieveMatch(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth, int currentDepth);
		DataSet RetrieveDataSet(ITxnContext txnContext, object appContext, Criteria criteria);
		IDataReader RetrieveDataReader(ITxnContext txnContext, object appContext, Criteria criteria, CommandBehavior commandBehavior);
		void Persist(ITxnContext txnContext, object appContext, Entity entity);
		void Delete(ITxnContext txnContext, object appContext, Entity entity);
		void RetrieveChildCollections(ITxnContext txnContext, object appContext, EntityStorageDefn entityDefn, Entity retrievedEntry, int maxDepth, int currentDepth);
		void RetrieveChildEntities(ITxnContext txnContext, object appContext, EntityStorageDefn entityDefn, Entity retrievedEntry, int maxDepth, int currentDepth);
		/// <summary>
		/// Expression passes DBNull.Value in place of a null value. For a Function argument it
		/// passes a FieldDefn constructed from the argument's name and data type, not one found on
		/// the entity type.
		/// </summary>
		void SetParameterDataType(IDbDataParameter param, FieldDefn field, object data);
		Stream GetBinaryColumnDownloadStream(Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext);
	}

	/// <summary>
	/// The data store, connection and transaction one broker call works in, with the operations scripts and persisters run inside it.
	/// </summary>
	public interface ITxnContext
	{
		Guid Id { get; }
		IDataStore DataStore { get; }
		IDataStoreBroker Broker { get; }
		IDbConnection Connection { get; }
		IDbTransaction Transaction { get; }

		Entity Retrieve(object appContext, Type entityType, object entityId, int maxDepth);
		IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth);
		IList<T> RetrieveMatches<T>(object appContext, Criteria criteria, int maxDepth) where T : Entity;
		ArrayList RetrieveKeyMatches(object appContext, Criteria criteria);
		Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth);
		long RetrieveMatchCount(object appContext, Criteria criteria);
		bool RetrieveMatchExists(object appContext, Criteria criteria);
		DataSet RetrieveDataSet(object appContext, Criteria criteria);
		IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior);
		EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth) where T : class;
		IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth);
		Entity Persist(object appContext, Entity entity);
		void Delete(object appContext, Entity entity);
		void Delete(object appContext, Type entityType, object entityId);
		void DeleteMatches(object appContext, Criteria criteria);
		object ExecuteTxnScript(object appContext, ITxnScript txnScript);
		DataSet RunQueryScript(object appContext, IQueryScript queryScript);
		IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript);
		void ExecuteQueryScript(object appContext, IQueryScript queryScript);
	}

	/// <summary>
	/// What a program calls to retrieve, save and delete entities. Implemented by DataStoreBrokers.BaseDataStoreBroker.
	/// </summary>
	public interface IDataStoreBroker
	{
		bool TraceCommands { get; set; }
		IDataStore DataStore { get; }
		bool InTransaction { get; }

		Guid StartTrackingChanges();
		void PersistChanges(Guid id);
		void DiscardChanges(Guid id);
		void BeginTransaction();
		void Commit();
		void Rollback();

		/// <summary>
		/// The overloads of one operation differ only in leaving out appContext, maxDepth or
		/// commandBehavior; the implementation chooses the values left out.
		/// </summary>
		object Retrieve(object appContext, Type entityType, object entityId, int maxDepth);
		object Retrieve(object appContext, Type entityType, object entityId);
		object Retrieve(Type entityType, object entityId, int maxDepth);
		object Retrieve(Type entityType, object entityId);
		IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth);
		IEntitySet RetrieveMatches(object appContext, Criteria criteria);
		IEntitySet RetrieveMatches(Criteria criteria, int maxDepth);
		IEntitySet RetrieveMatches(Criteria criteria);
		IList<T> RetrieveMatches<T>(Criteria criteria) where T : Entity;
		ArrayList RetrieveKeyMatches(object appContext, Criteria criteria);
		ArrayList RetrieveKeyMatches(Criteria criteria);
		Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth);
		Entity RetrieveMatch(object appContext, Criteria criteria);
		Entity RetrieveMatch(Criteria criteria, int maxDepth);
		Entity RetrieveMatch(Criteria criteria);
		long RetrieveMatchCount(object appContext, Criteria criteria);
		long RetrieveMatchCount(Criteria criteria);
		bool RetrieveMatchExists(object appContext, Criteria criteria);
		bool RetrieveMatchExists(Criteria criteria);

		Entity Persist(object appContext, Entity entity);
		Entity Persist(Entity entity);
		void Delete(object appContext, Entity entity);
		void Delete(object appContext, Type entityType, object entityId);
		void Delete(Entity entity);
		void Delete(Type entityType, object entityId);
		ValidationError[] Validate(object appContext, Entity entity);
		ValidationError[] Validate(Entity entity);
		void DeleteMatches(object appContext, Criteria criteria);
		void DeleteMatches(Criteria criteria);
		object ExecuteTxnScript(object appContext, ITxnScript txnScript);
		object ExecuteTxnScript(ITxnScript txnScript);

		IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior);
		IDataReader RetrieveDataReader(object appContext, Criteria criteria);
		IDataReader RetrieveDataReader(Criteria criteria, CommandBehavior commandBehavior);
		IDataReader RetrieveDataReader(Criteria criteria);
		IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth);
		/// <summary>
		/// Unlike RetrieveMatches&lt;T&gt;, T here only needs to be a class, not an Entity.
		/// </summary>
		EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth) where T : class;
		EntityReader<T> RetrieveEntityReader<T>(Criteria criteria) where T : class;
		EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria) where T : class;
		DataSet RetrieveDataSet(object appContext, Criteria criteria);
		DataSet RetrieveDataSet(Criteria criteria);
		DataSet RunQueryScript(object appContext, IQueryScript queryScript);
		DataSet RunQueryScript(IQueryScript queryScript);
		IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript);
		IDataReader RunQueryScriptReader(IQueryScript queryScript);
		void ExecuteQueryScript(object appContext, IQueryScript queryScript);
		void ExecuteQueryScript(IQueryScript queryScript);
	}

	/// <summary>
	/// A list of entities that data binding can describe.
	/// </summary>
	public interface IEntitySet : IList, ITypedList
	{
	}

	/// <summary>
	/// A query of its own (SQL text, stored procedure or command) run inside a transaction context.
	/// </summary>
	public interface IQueryScript
	{
		DataSet ExecuteDataSet(ITxnContext txnContext, object appContext);
		IDataReader ExecuteReader(ITxnContext txnContext, object appContext);
		void ExecuteNonQuery(ITxnContext txnContext, object appContext);
	}

	/// <summary>
	/// Work run by ExecuteTxnScript inside one transaction.
	/// </summary>
	public interface ITxnScript
	{
		object Execute(ITxnContext txnContext, object appContext);
	}

	/// <summary>
	/// Moves values between one control type and an entity member.
	/// </summary>
	public interface IControlAdapter
	{
		Type ControlType { get; }
		void SetValue(object control, EntityMember member, object value);
		object GetValue(object control, EntityMember member);
	}

	/// <summary>
	/// The outcome of a constraint.
	/// </summary>
	public interface IConstraintResult
	{
		string StatusMessage { get; }
		string[] FieldsAffected { get; }
		string ConstraintMethodName { get; }
	}

	/// <summary>
	/// Builds the instances of an entity type named by TypeStorageAttribute.EntityFactory.
	/// </summary>
	public interface IEntityFactory
	{
		Entity Build();
	}
}

namespace Retina.Proxy
{
	using System;

	/// <summary>
	/// The state of a lazily loaded entity behind a proxy.
	/// </summary>
	public interface ILazyInitializer
	{
		bool IsDirty { get; }
		/// <summary>
		/// While this is true, BasicLazyInitializer answers Equals by reference and GetHashCode
		/// with the runtime identity hash. An unloaded proxy therefore equals only itself and can
		/// be hashed without loading.
		/// </summary>
		bool IsUninitialized { get; }
		object[] Identifier { get; set; }
		Type PersistentClass { get; }
		IDataStoreBroker Broker { get; set; }
		bool Unwrap { get; set; }
		void Initialize();
		object GetImplementation();
		object GetImplementation(IDataStoreBroker broker);
		void SetImplementation(object target);
	}

	/// <summary>
	/// Implemented by every proxy Retina generates.
	/// </summary>
	public interface IRetinaProxy
	{
		/// <summary>
		/// BasicLazyInitializer recognises this getter by the method name get_RetinaLazyInitializer
		/// and returns itself without loading the entity; renaming the property would send the call
		/// on to the entity instead.
		/// </summary>
		ILazyInitializer RetinaLazyInitializer { get; }
	}
}
