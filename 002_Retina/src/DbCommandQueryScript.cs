/*
 * Runs a caller-supplied command inside a transaction context and returns a filled DataSet, an
 * open data reader or nothing. The same command object is reused on every call, and each call
 * first points it at the context's connection and transaction.
 */
using System.Data;

namespace Retina
{
	public sealed class DbCommandQueryScript : IQueryScript
	{
		private IDbCommand _command;

		public DbCommandQueryScript(IDbCommand command)
		{
			_command = command;
		}

		public DataSet ExecuteDataSet(ITxnContext txnContext, object appContext)
		{
			// Each call overwrites these two properties, so the command stays tied to whichever
			// context ran it last.
			_command.Connection = txnContext.Connection;
			_command.Transaction = txnContext.Transaction;
            IDataAdapter ida = txnContext.DataStore.GetDataAdapter(_command);
            DataSet ds = new DataSet();
            ida.Fill(ds);
            return ds;
		}

        public IDataReader ExecuteReader(ITxnContext txnContext, object appContext)
		{
			_command.Connection = txnContext.Connection;
			_command.Transaction = txnContext.Transaction;
            return _command.ExecuteReader();
		}

        public void ExecuteNonQuery(ITxnContext txnContext, object appContext)
        {
            _command.Connection = txnContext.Connection;
            _command.Transaction = txnContext.Transaction;
            _command.ExecuteNonQuery();
        }
	}
}
