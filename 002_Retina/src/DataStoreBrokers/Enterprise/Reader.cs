/*
 * Runs read-only data store operations inside a COM+ service domain that the constructor enters
 * for the current thread and Dispose leaves. Each method makes sure the transaction context's
 * connection is open, delegates the query to InternalDataStoreBroker or to a query script, and on
 * any exception votes to abort an ambient transaction before rethrowing. Buffered results
 * (entities, lists, counts, DataSets) close the connection afterwards if the method opened it.
 * Methods returning readers or enumerables leave it open. Construction, all calls and Dispose are
 * expected to happen on one thread.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.EnterpriseServices;

namespace Retina.DataStoreBrokers.Enterprise
{
	/// <summary>
	/// Transacted reader class, used for executing IO operations in a COM+ Services controlled
	/// transaction.
	/// </summary>
	internal sealed class Reader : IDisposable
	{
		/// <summary>
		/// Set once Dispose(bool) has run, so a second call never leaves the domain again; it also
		/// becomes true when only the finalizer ran.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// Enters the service domain with Transaction Supported, so work joins an ambient COM+
		/// transaction if there is one and otherwise runs without one; Serializable is the
		/// isolation level requested for the context.
		/// </summary>
		public Reader() 
		{
			ServiceConfig config = new ServiceConfig();
			config.Transaction = TransactionOption.Supported;
			config.IsolationLevel = TransactionIsolationLevel.Serializable;
			ServiceDomain.Enter(config);
		}

		/// <summary>
		/// Passes false, so finalization never calls ServiceDomain.Leave; it only marks the
		/// instance disposed.
		/// </summary>
		~Reader() 
		{
			Dispose(false);
		}

		/// <summary>
		/// Looks up one entity by type and id, loading related entities down to maxDepth, and
		/// returns the broker's result unchanged.
		/// </summary>
		public Entity Retrieve(ITxnContext txnContext, object appContext, System.Type entityType, object entityId, int maxDepth) 
		{
			try 
			{
				// The flag records whether the caller already had the connection open. If it was
				// closed on entry, leave is false and the finally closes it. If it was open, leave
				// is true and the connection stays open for the caller's next call.
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.Retrieve(txnContext, appContext, entityType, entityId, maxDepth);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				// The IsInTransaction check is needed because under Supported the reader may run
				// with no transaction to vote in. The bare throw rethrows the original exception
				// with its stack trace after the vote is cast.
				throw;
			}
		}


		/// <summary>
		/// Returns every entity matching criteria as an IEntitySet, with the same open-if-closed
		/// and close-only-what-was-opened handling.
		/// </summary>
		public IEntitySet RetrieveMatches(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveMatches(txnContext, appContext, criteria, maxDepth);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Typed variant of the criteria query; T must derive from Entity, and the broker's list is
		/// returned as is.
		/// </summary>
		public IList<T> RetrieveMatches<T>(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth) where T : Entity 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveMatches<T>(txnContext, appContext, criteria, maxDepth);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Returns only the keys of matching rows in an ArrayList; it takes no depth because no
		/// related entities are loaded.
		/// </summary>
		public ArrayList RetrieveKeyMatches(ITxnContext txnContext, object appContext, Criteria criteria) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveKeyMatches(txnContext, appContext, criteria);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}

		
		/// <summary>
		/// Returns a single matching entity as the broker decides it; connection and abort handling
		/// match Retrieve.
		/// </summary>
		public Entity RetrieveMatch(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveMatch(txnContext, appContext, criteria, maxDepth);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Counts matches as a long without materialising entities.
		/// </summary>
		public long RetrieveMatchCount(ITxnContext txnContext, object appContext, Criteria criteria) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveMatchCount(txnContext, appContext, criteria);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Reports only whether at least one row matches criteria.
		/// </summary>
		public bool RetrieveMatchExists(ITxnContext txnContext, object appContext, Criteria criteria) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveMatchExists(txnContext, appContext, criteria);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Fills a DataSet from criteria; it is fully buffered, so the connection can be closed
		/// before it is returned.
		/// </summary>
		public DataSet RetrieveDataSet(ITxnContext txnContext, object appContext, Criteria criteria) 
		{
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return InternalDataStoreBroker.RetrieveDataSet(txnContext, appContext, criteria);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Unlike the buffered methods, there is no leave flag and no finally here. The connection
		/// stays open when the reader is handed back, and commandBehavior is passed through
		/// unchanged to the broker.
		/// </summary>
		public IDataReader RetrieveDataReader(ITxnContext txnContext, object appContext, Criteria criteria, CommandBehavior commandBehavior) 
		{
			try 
			{
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				return InternalDataStoreBroker.RetrieveDataReader(txnContext, appContext, criteria, commandBehavior);
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Returns an EntityReader over matches and leaves the connection open after returning, as
		/// RetrieveDataReader does.
		/// </summary>
		public EntityReader<T> RetrieveEntityReader<T>(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth) where T : class 
		{
			try 
			{
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				return InternalDataStoreBroker.RetrieveEntityReader<T>(txnContext, appContext, criteria, maxDepth);
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Also leaves the connection open on return; the enumerable is produced by the broker.
		/// </summary>
		public IEnumerable RetrieveEnumerable(ITxnContext txnContext, object appContext, Criteria criteria, int maxDepth) 
		{
			try 
			{
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				return InternalDataStoreBroker.RetrieveEnumerable(txnContext, appContext, criteria, maxDepth);
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Run a parameteless queryScript and returns the result in a DataSet
		/// </summary>
		public DataSet RunQueryScript(ITxnContext txnContext, object appContext, IQueryScript queryScript) 
		{
			// The script builds and runs its own query through ExecuteDataSet; the connection is
			// closed afterwards only if this method opened it.
			try 
			{
				bool leave = (txnContext.Connection.State == ConnectionState.Open);
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				try
				{
					return queryScript.ExecuteDataSet(txnContext, appContext);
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
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

				throw;
			}
		}


		/// <summary>
		/// Run a parameteless queryScript and returns the result in a DataReader
		/// </summary>
		public IDataReader RunQueryScriptReader(ITxnContext txnContext, object appContext, IQueryScript queryScript) 
		{
			try 
			{
				if (txnContext.Connection.State != ConnectionState.Open) 
					txnContext.Connection.Open();
				// Returns the script's reader with the connection still open, since nothing here
				// closes it.
				return queryScript.ExecuteReader(txnContext, appContext);
			}
			catch (Exception ex) 
			{
				// Something wrong happened, we abort the transaction
				if (System.EnterpriseServices.ContextUtil.IsInTransaction) 
					System.EnterpriseServices.ContextUtil.MyTransactionVote = TransactionVote.Abort;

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
				// Dispose(true) runs before SuppressFinalize. If leaving the domain throws, the
				// empty catch swallows the exception, finalization stays registered and disposed
				// stays false, because the throw skips its assignment.
				Dispose(true);
				GC.SuppressFinalize(this);
			} 
			catch 
			{
			}
		}

		internal void Dispose(bool disposing) 
		{
			// The domain is left only on deterministic disposal, from the thread that entered it.
			if (!disposed && disposing) 
			{
				// Leave the Service Domain
				ServiceDomain.Leave();
			}
			// Set even when disposing is false, so after finalization no later call can try to
			// leave the domain.
			disposed = true;
		}
	}
}
