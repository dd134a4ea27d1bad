using System;

namespace Retina
{
	/// <summary>
	/// Comparison operators of a criteria expression.
	/// </summary>
	public enum CriteriaOperator
	{
		Equal,
		NotEqual,
		GreaterThan,
		NotGreaterThan,
		GreaterThanOrEqual,
		NotGreaterThanOrEqual,
		LessThan,
		NotLessThan,
		LessThanOrEqual,
		NotLessThanOrEqual,
		Between,
		NotBetween,
		In,
		NotIn,
		IsNull,
		NotIsNull,
		Contains,
		NotContains,
		StartsWith,
		NotStartsWith,
		EndsWith,
		NotEndsWith
	}

	/// <summary>
	/// Logical operators joining the nodes of a conjunction; the names are parsed as text.
	/// </summary>
	public enum CriteriaConjunction
	{
		And,
		Or
	}

	/// <summary>
	/// Kinds of value an argument holds.
	/// </summary>
	public enum ArgumentType
	{
		Value,
		Field,
		Expression,
		Function,
		AggregateFunction
	}

	/// <summary>
	/// Aggregate functions a criteria can compare.
	/// </summary>
	public enum AggregateFunctionType
	{
		Avg,
		Max,
		Min
	}

	/// <summary>
	/// Sort direction of an order by item.
	/// </summary>
	public enum OrderByDirection
	{
		Ascending,
		Descending
	}

	/// <summary>
	/// Whether a child is loaded with its own query (Default) or by outer join with its parent (Rapid).
	/// </summary>
	public enum LoadBehavior
	{
		Default,
		Rapid
	}

	/// <summary>
	/// Whether a child is loaded on first use.
	/// </summary>
	public enum LazyLoadMode
	{
		Off,
		On
	}

	/// <summary>
	/// Caching of an entity type: ReadWrite types are also refreshed after a save.
	/// </summary>
	public enum CachingBehavior
	{
		None,
		ReadOnly,
		ReadWrite
	}

	/// <summary>
	/// Actions an entity takes part in; All is used by client-side validation.
	/// </summary>
	public enum PersistenceAction
	{
		Retrieve,
		Insert,
		Update,
		Delete,
		All
	}

	/// <summary>
	/// Where an identity value is generated: by the entity itself, by the repository (database) or by Retina through an IdGenerator.
	/// </summary>
	public enum IdentityGenerationLocation
	{
		Entity,
		Repository,
		Retina
	}

	/// <summary>
	/// When a generated value is read, relative to the insert.
	/// </summary>
	public enum ExecutionOrder
	{
		BeforeInsert,
		AfterInsert
	}

	/// <summary>
	/// How concurrent updates are detected.
	/// </summary>
	public enum EntityVersionControl
	{
		None,
		Timestamp,
		AllFields,
		SomeFields
	}

	/// <summary>
	/// Inheritance mapping of an entity type.
	/// </summary>
	public enum EntityInheritance
	{
		None,
		OneTablePerType,
		TypeBasedMapping
	}

	/// <summary>
	/// Which members without a FieldStorage attribute are persisted.
	/// </summary>
	public enum PersistencePolicy
	{
		None,
		PublicFields,
		PrivateFields,
		PrivateProtectedFields,
		Fields,
		Public,
		PublicProperties
	}

	/// <summary>
	/// Role of an entity instance: a Criteria entity only carries query-by-example values and is never saved.
	/// </summary>
	public enum EntityRole
	{
		Default,
		Criteria
	}

	/// <summary>
	/// Features a data store may support.
	/// </summary>
	public enum DataStoreFeature
	{
		AutoUpdateTimeStampColumns,
		BatchQueryExecution,
		OutputParameters,
		StreamedUploadBinaryColumns,

		// Features the providers report that the core does not ask for.
		Identity,
		RowGuid,
		Timestamp,
		StoreTimestamp,
		ServerPaging,
		StoredProcedures,
		Query,
		SingleResultQuery,
		Paging,
		LazyLoad,
		CursorQuery,
		ConstraintTransactions,
		ManualTransactions,
		NamedParameters,
		NativeDateTime,
		Boolean,
		Transactions,
		PartialResultSet,
		DataReader,
		NativeGuid,
		ForeignKeys,
		SearchConditions,
		SharedMemory,
		BulkRowUpdate,
		Triggers,
		Views,
		Upsert,
		Insert,
		Update,
		Delete,
		Load,
		Fetch,
		Computed,
		SchemaCreation,
		SchemaDeletion,
		SchemaGeneration,
		IdentityKeys,
		RowGuidKeys,
		KeyPaging,
		Storage,
		IdentityColumns,
		IdentityValues,
		GuidPrimaryKeys,
		DatabaseConstraints,
		SpatialData,
		BatchCommands,
		SupportsRunProc,
		SupportsPersister,
		UsersPasswordProtected,
		MultipleDataReaders,
		TableJoins,
		OuterJoins,
		Schemas,
		ActiveTransactions,
		Streams,
		InferredPkSearchExpression,
		InFunction,
		SelectForUpdate,
		PagedSearch,
		FillFactor
	}
}
