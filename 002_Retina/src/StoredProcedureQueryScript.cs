/*
 * Executes a named stored procedure through a transaction context, returning a filled DataSet, a
 * data reader or nothing. Each method gets a command from the data store with the procedure name
 * as its text, marks it as a stored procedure and binds the context's connection and transaction.
 * It then adds one parameter per value, typed from that value's runtime type by the store's
 * persister. It mirrors SqlQueryScript step for step apart from the command type.
 */
using System;
using System.Data;

namespace Retina
{
	public sealed class StoredProcedureQueryScript : IQueryScript
	{
		private readonly string _storedProcedureName;
		private readonly string[] _paramNames;
		private readonly object[] _paramValues;

		/// <summary>
		/// A procedure with no arguments gets empty arrays, so the binding loops are skipped.
		/// </summary>
		public StoredProcedureQueryScript(string storedProcedureName)
		{
			_storedProcedureName = storedProcedureName;
			_paramNames = new string[0];
			_paramValues = new object[0];
		}

		/// <summary>
		/// paramNames[i] names paramValues[i], and both arrays are held by reference. The loops run
		/// to the value count, so a names array shorter than the values array throws
		/// IndexOutOfRangeException.
		/// </summary>
		public StoredProcedureQueryScript(string storedProcedureName, string[] paramNames, object[] paramValues)
		{
			_storedProcedureName = storedProcedureName;
			_paramNames = paramNames;
			_paramValues = paramValues;
		}

		public DataSet ExecuteDataSet(ITxnContext txnContext, object appContext)
		{
            IDbCommand cmd;
            IDbDataParameter idbParam;
            Type paramType;
            BaseDataType dataType;
            FieldDefn fld;

            cmd = txnContext.DataStore.GetCommand(_storedProcedureName);
            // Without StoredProcedure, the provider would run the name as plain command text
            // rather than as a procedure call.
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = txnContext.Connection;
            cmd.Transaction = txnContext.Transaction;
            IEntityPersister _persister = txnContext.DataStore.GetPersister();
            int i;
            for (i = 0; i < _paramValues.Length; i++)
            {
                idbParam = txnContext.DataStore.AddCommandParameter(cmd, _paramNames[i]);
                // Inference uses the value's runtime type, so a null entry throws here. For
                // example, a DateTime value yields whatever BaseDataType InferDataType returns for
                // DateTime.
                paramType = _paramValues[i].GetType();
                dataType = BaseDataType.InferDataType(paramType);
                fld = new FieldDefn(null, _paramNames[i], dataType, true, false, false, false, null, IdentityGenerationLocation.Entity, _paramNames[i], _paramNames[i], paramType, paramType, false);
                _persister.SetParameterDataType(idbParam, fld, _paramValues[i]);
            }
            // Fill runs the prepared command and loads its results into the new DataSet.
            IDataAdapter ida = txnContext.DataStore.GetDataAdapter(cmd);
            DataSet ds = new DataSet();
            ida.Fill(ds);
            return ds;
		}

        public IDataReader ExecuteReader(ITxnContext txnContext, object appContext)
		{
            IDbCommand cmd;
            IDbDataParameter idbParam;
            Type paramType;
            BaseDataType dataType;
            FieldDefn fld;

            cmd = txnContext.DataStore.GetCommand(_storedProcedureName);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = txnContext.Connection;
            cmd.Transaction = txnContext.Transaction;
            IEntityPersister _persister = txnContext.DataStore.GetPersister();
            for (int i = 0; i < _paramValues.Length; i++)
            {
                idbParam = txnContext.DataStore.AddCommandParameter(cmd, _paramNames[i]);
                paramType = _paramValues[i].GetType();
                dataType = BaseDataType.InferDataType(paramType);
                fld = new FieldDefn(null, _paramNames[i], dataType, true, false, false, false, null, IdentityGenerationLocation.Entity, _paramNames[i], _paramNames[i], paramType, paramType, false);
                _persister.SetParameterDataType(idbParam, fld, _paramValues[i]);
            }
            // The reader is returned open and unread for the caller to consume.
            return cmd.ExecuteReader();
		}

        public void ExecuteNonQuery(ITxnContext txnContext, object appContext)
        {
            IDbCommand cmd;
            IDbDataParameter idbParam;
            Type paramType;
            BaseDataType dataType;
            FieldDefn fld;

            cmd = txnContext.DataStore.GetCommand(_storedProcedureName);
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = txnContext.Connection;
            cmd.Transaction = txnContext.Transaction;
            IEntityPersister _persister = txnContext.DataStore.GetPersister();
            for (int i = 0; i < _paramValues.Length; i++)
            {
                idbParam = txnContext.DataStore.AddCommandParameter(cmd, _paramNames[i]);
                paramType = _paramValues[i].GetType();
                dataType = BaseDataType.InferDataType(paramType);
                fld = new FieldDefn(null, _paramNames[i], dataType, true, false, false, false, null, IdentityGenerationLocation.Entity, _paramNames[i], _paramNames[i], paramType, paramType, false);
                _persister.SetParameterDataType(idbParam, fld, _paramValues[i]);
            }
            // The affected-row count is dropped.
            cmd.ExecuteNonQuery();
        }
	}
}
