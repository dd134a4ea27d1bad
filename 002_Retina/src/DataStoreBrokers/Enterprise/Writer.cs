using System;
using System.Data;
using System.EnterpriseServices;

namespace Retina.DataStoreBrokers.Enterprise
{
	/// <summary>
	/// Transacted writer class, used for executing IO operations in a COM+ Services controlled
	/// transaction.
	/// </summary>
    internal sealed class Writer : IDisposable
    {
        private const string DefaultTrackingAppName = "Retina.NET";

        private const string DefaultTrackingComponentName = "Writer";

        private const string DefaultTransactionDescription = "COM+ Transactional integration for Retina.NET";

        private const int DefaultTransactionTimeout = 0;

        private bool disposed = false;

        /// <summary>
        /// Create a new instance of the Writer class
        /// </summary>
        public Writer()
        {
            // Required joins the caller's transaction or starts a new one, so every write runs in
            // a transaction. Serializable is the isolation level of a transaction started here.
            ServiceConfig config = new ServiceConfig();
            config.Transaction = TransactionOption.Required;
            config.IsolationLevel = TransactionIsolationLevel.Serializable;
            ServiceDomain.Enter(config);
        }

        ~Writer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Sign the writer transaction as committed
        /// </summary>
        public void Commit()
        {
            // Only sets this context's vote. If this domain started the transaction, the outcome
            // is settled when Dispose leaves it.
            ContextUtil.MyTransactionVote = TransactionVote.Commit;
        }

        /// <summary>
        /// Sign the writer transaction as aborted
        /// </summary>
        public void Abort()
        {
            // Casts the same vote as a failed operation; a later Commit() overwrites it.
            ContextUtil.MyTransactionVote = TransactionVote.Abort;
        }

        public Entity Persist(ITxnContext txnContext, object appContext, Entity entity)
        {
            // Unlike Reader, the abort vote is cast without checking IsInTransaction, since
            // Required ensures one. A later Commit() overwrites this vote, so a caller that
            // catches the exception must not call Commit().
            try
            {
                // Only a connection opened here is closed afterwards; one the caller opened stays
                // open.
                bool leave = (txnContext.Connection.State == ConnectionState.Open);
                if (txnContext.Connection.State != ConnectionState.Open)
                    txnContext.Connection.Open();
                try
                {
                    return InternalDataStoreBroker.Persist(txnContext, appContext, entity);
                }
                finally
                {
                    // The finally runs before the catch, so the connection is closed before the
                    // abort vote is cast.
                    if (!leave)
                        txnContext.Connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Something wrong happened, we abort the transaction
                ContextUtil.MyTransactionVote = TransactionVote.Abort;
                throw;
            }
        }


        /// <summary>
        /// Same open, close and abort pattern as Persist.
        /// </summary>
        public void Delete(ITxnContext txnContext, object appContext, Entity entity)
        {
            try
            {
                bool leave = (txnContext.Connection.State == ConnectionState.Open);
                if (txnContext.Connection.State != ConnectionState.Open)
                    txnContext.Connection.Open();
                try
                {
                    InternalDataStoreBroker.Delete(txnContext, appContext, entity);
                }
                finally
                {
                    if (!leave)
                        txnContext.Connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Something wrong happened, we abort the transaction
                ContextUtil.MyTransactionVote = TransactionVote.Abort;
                throw;
            }
        }


        /// <summary>
        /// Same pattern as Persist, keyed by entity type and id.
        /// </summary>
        public void Delete(ITxnContext txnContext, object appContext, Type entityType, object entityId)
        {
            try
            {
                bool leave = (txnContext.Connection.State == ConnectionState.Open);
                if (txnContext.Connection.State != ConnectionState.Open)
                    txnContext.Connection.Open();
                try
                {
                    InternalDataStoreBroker.Delete(txnContext, appContext, entityType, entityId);
                }
                finally
                {
                    if (!leave)
                        txnContext.Connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Something wrong happened, we abort the transaction
                ContextUtil.MyTransactionVote = TransactionVote.Abort;
                throw;
            }
        }


		/// <summary>
		/// Run a txnScript and returns a value
		/// </summary>
		public object ExecuteTxnScript(ITxnContext txnContext, object appContext, ITxnScript txnScript) 
		{
			// Same pattern as Persist; the script's return value is passed through unchanged.
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return txnScript.Execute(txnContext, appContext);
				}
				finally 
				{
					if (!leave)
						txnContext.Connection.Close();
				}
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				ContextUtil.MyTransactionVote = TransactionVote.Abort;
				throw;
			}
		}


		/// <summary>
		/// Run a parameterless queryScript that returns no result
		/// </summary>
		public void ExecuteNonQuery(TxnContext txnContext, object appContext, IQueryScript queryScript) 
		{
			// Same pattern as Persist, around the script.
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try 
				{
					queryScript.ExecuteNonQuery(txnContext, appContext);
				}
				finally 
				{
					if (!leave)
						txnContext.Connection.Close();
				}
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				ContextUtil.MyTransactionVote = TransactionVote.Abort;
				throw;
			}
		}


		/// <summary>
		/// Same pattern as Persist, with the criteria passed to the broker.
		/// </summary>
		public void DeleteMatches(ITxnContext txnContext, object appContext, Criteria criteria) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					InternalDataStoreBroker.DeleteMatches(txnContext, appContext, criteria);
				}
				finally 
				{
					if (!leave)
						txnContext.Connection.Close();
				}
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				ContextUtil.MyTransactionVote = TransactionVote.Abort;
				throw;
			}
		}


		/// <summary>
		/// Dispose associated resources deterministically
		/// </summary>
		public void Dispose() 
		{
			try
			{
				// Exceptions from leaving are swallowed, but for the report of an aborted
				// transaction. If Dispose(true) throws, finalization is not suppressed.
				Dispose(true);
				GC.SuppressFinalize(this);
			} 
			catch (RetinaPersistenceException)
			{
				throw;
			}
			catch 
			{
			}
		}

		internal void Dispose(bool disposing) 
		{
			if (!disposed && ContextUtil.IsInTransaction) 
			{
				// Leave the Service Domain. A transaction that ended aborted although this writer
				// voted to commit has lost its writes, which the caller is told.
				bool commit = ContextUtil.MyTransactionVote == TransactionVote.Commit;
				disposed = true;
				if (ServiceDomain.Leave() == TransactionStatus.Aborted && commit)
				{
					throw new RetinaPersistenceException("The transaction was aborted and its writes were rolled back.");
				}
			}
			disposed = true;
		}
    }
}
