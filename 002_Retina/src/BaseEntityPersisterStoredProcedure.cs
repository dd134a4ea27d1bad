using System;
using System.Collections.Specialized;
using System.Data;

namespace Retina
{
	/// <summary>
	/// A persister that saves, retrieves by id and deletes entities by calling stored procedures instead
	/// of sending SQL: T_Insert, T_Update, T_Select and T_Delete for an entity stored in table T. Each
	/// takes the parameters, in the same order and with the same names, that the SQL commands of
	/// BaseEntityPersister take, typed by the subclass's SetParameterDataType. The insert and update
	/// procedures return a row with the values the database gives (a generated key, a timestamp) where
	/// the store has no output parameters for them, and report the rows they changed; T_Select returns the
	/// entity's row. Queries by criteria stay SQL.
	/// </summary>
	public abstract class BaseEntityPersisterStoredProcedure : BaseEntityPersister
	{
		public BaseEntityPersisterStoredProcedure()
		{
		}

		public BaseEntityPersisterStoredProcedure(NameValueCollection parameters) : base(parameters)
		{
		}

		public override IDbCommand GetSelectCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			return Procedure(base.GetSelectCommand(dataStore, entityDef), dataStore, entityDef, "Select");
		}

		public override IDbCommand GetInsertCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			return Procedure(base.GetInsertCommand(dataStore, entityDef), dataStore, entityDef, "Insert");
		}

		protected override IDbCommand GetUpdateCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			return Procedure(base.GetUpdateCommand(dataStore, entityDef), dataStore, entityDef, "Update");
		}

		public override IDbCommand GetDeleteCommand(IDataStore dataStore, EntityStorageDefn entityDef)
		{
			return Procedure(base.GetDeleteCommand(dataStore, entityDef), dataStore, entityDef, "Delete");
		}

		/// <summary>
		/// Turns a SQL command into the call of the table's procedure for the action, keeping its parameters.
		/// </summary>
		private static IDbCommand Procedure(IDbCommand command, IDataStore dataStore, EntityStorageDefn entityDef, string action)
		{
			command.CommandType = CommandType.StoredProcedure;
			command.CommandText = dataStore.GetQualifiedName(entityDef.TableName + "_" + action);
			return command;
		}

		// The procedures hand back what these SQL texts would read, so none is added to their calls.

		public override string GetIdentitySelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Empty;
		}

		public override string GetRowGuidSelectString(IDataStore dataStore, string paramName, FieldDefn field)
		{
			return string.Empty;
		}

		public override string GetTimestampSelectString(IDataStore dataStore, string paramName, FieldDefn field, EntityStorageDefn entityDefn, int paramIndex)
		{
			return string.Empty;
		}

		public override string GetTimestampFunction()
		{
			return string.Empty;
		}

		/// <summary>
		/// Procedures return whole results; a page of them isn't asked for.
		/// </summary>
		public override void PrepareCommandForPaging(IDataStore dataStore, EntityStorageDefn entityDefn, IDbCommand queryCommand, int startRow, int endRow)
		{
			throw new NotSupportedException();
		}
	}
}
