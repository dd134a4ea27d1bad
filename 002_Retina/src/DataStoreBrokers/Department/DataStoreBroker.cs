/*
 * Runs each broker operation against an ADO.NET connection from the data store, wrapping it in a
 * TxnContext built from that connection and the current transaction. BeginTransaction opens one
 * connection and one database transaction and counts nesting in tranCount. Commit reaches the
 * database only when that count drops to zero, while Rollback aborts the whole transaction at
 * once. Outside a broker transaction, reads open a connection per call and close it afterwards,
 * and writes open a connection and a private transaction, commit or roll it back, and close. The
 * methods that return readers or enumerables leave their connection open for the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Retina.DataStoreBrokers.Department
{
    public sealed class DataStoreBroker : BaseDataStoreBroker
    {
        // We use these variables to manage nest level of transactions.
        private IDbTransaction transaction;
        /// <summary>
        /// Number of BeginTransaction calls not yet matched by Commit; for example, two
        /// BeginTransaction calls give 2, and only the second Commit, which brings it back to 0,
        /// commits.
        /// </summary>
        private int tranCount;

        public DataStoreBroker(IDataStore dataStore)
            : base(dataStore)
        {
            // Empty.
        }

        #region -- Internal Helper Methods --

        /// <summary>
        /// Retrieves the active database connection and returns a new connection if there
        /// isn't an active one.
        /// </summary>
        private IDbConnection GetConnection()
        {
            // While a broker transaction is active, every operation reuses its connection so that
            // its commands run inside that transaction; callers must then leave that connection
            // open, which is why they check the transaction before closing.
            if (this.transaction == null)
            {
                // A fresh connection opened here belongs to the caller, which closes it in its
                // finally block when no transaction is active.
                IDbConnection connection = this.DataStore.GetConnection();
                connection.Open();
                return connection;
            }
            return this.transaction.Connection;
        }

        /// <summary>
        /// Starts a new transaction if there isn't an active ones so only one transaction
        /// will be used in nested calls or subsequent calls.
        /// </summary>
        public override void BeginTransaction()
        {
            // Only the outermost call opens a connection and a transaction; nested calls only
            // raise tranCount, so all nested work shares one transaction.
            if (this.transaction == null)
            {
                // InTransaction is set once the transaction has begun, so a failed Open or
                // BeginTransaction leaves the broker outside a transaction.
                IDbConnection connection = this.DataStore.GetConnection();
                connection.Open();
                this.transaction = connection.BeginTransaction();
                this.InTransaction = true;
            }
            this.tranCount++;
        }

        /// <summary>
        /// Begins a new transaction if there is not an active one. Otherwise, returns the transaction.
        /// </summary>
        /// <param name="connection">Database connection.</param>
        /// <returns>Database connection transaction.</returns>
        private IDbTransaction BeginTransactionInternal(IDbConnection connection)
        {
            // Outside a broker transaction, a write gets a private transaction on the connection
            // it just opened; it is not stored in the field, so each such call commits or rolls
            // back only its own work.
            if (this.transaction == null)
            {
                return connection.BeginTransaction();
            }
            return this.transaction;
        }

        /// <summary>
        /// Commits current transaction. Assumes that we are on a valid transaction.
        /// </summary>
        /// <param name="transaction">Database connection transaction.</param>
        private void CommitInternal(IDbTransaction transaction)
        {
            // The write methods call this only when InTransaction is false, passing the private
            // transaction from BeginTransactionInternal.
            if (transaction == null)
            {
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
            // The connection is not closed here; the calling write method closes it in its finally
            // block.
            transaction.Commit();
            transaction.Dispose();
            // For a private transaction the field was already null, so this leaves it unchanged.
            this.transaction = null;
        }

        /// <summary>
        /// Rolls back current transaction regardless of nest level and aborts whole transaction
        /// if there is an active one. Assumes that we are on a valid transaction.
        /// </summary>
        /// <param name="transaction">Database connection transaction.</param>
        private void RollbackInternal(IDbTransaction transaction)
        {
            if (transaction == null)
            {
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
            // As with CommitInternal, the connection stays open for the caller's finally block to
            // close.
            transaction.Rollback();
            transaction.Dispose();
            this.transaction = null;
        }

        #endregion

        #region -- ITransactionalDataStoreBroker Members --

        public override void Commit()
        {
            // Commit without a matching BeginTransaction throws rather than driving tranCount
            // below zero.
            if (this.transaction == null)
            {
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
            this.tranCount--;
            // Nested commits only decrement; with tranCount at 3, the first two Commit calls leave
            // 2 and 1, and nothing reaches the database until the third.
            if (this.tranCount == 0)
            {
                // The connection opened by BeginTransaction is closed with it.
                IDbConnection connection = this.transaction.Connection;
                this.transaction.Commit();
                this.transaction.Dispose();
                connection.Close();
                this.transaction = null;
                this.InTransaction = false;
            }
        }

        public override void Rollback()
        {
            if (this.transaction == null)
            {
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
            // Rollback ends the transaction at any nesting level and resets the count, so a later
            // BeginTransaction starts again from 1, and an outer Commit issued afterwards finds no
            // transaction and throws.
            this.tranCount = 0;
            IDbConnection connection = this.transaction.Connection;
            this.transaction.Rollback();
            this.transaction.Dispose();
            connection.Close();
            this.transaction = null;
            this.InTransaction = false;
        }

        #endregion

        #region -- IEntityRetriever Members --

        public override object Retrieve(object appContext, Type entityType, object entityId, int maxDepth)
        {
            // Inside a broker transaction this is the shared connection, so the read runs within
            // that transaction.
            IDbConnection connection = GetConnection();
            // The transaction field is passed as is, and it is null outside a broker transaction.
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return context.Retrieve(appContext, entityType, entityId, maxDepth);
            }
            catch (Exception ex)
            {
                // InternalErrorHandler.Handle returns the exception to throw, so callers receive
                // its result rather than the raw exception.
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                // Only a connection opened by this call is closed; the transaction's connection
                // stays open until Commit or Rollback.
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }
        }

        public override IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth)
        {
            IDbConnection connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return context.RetrieveMatches(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }

        }

        public override IList<T> RetrieveMatches<T>(Criteria criteria)
        {
            IDbConnection connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                // This overload takes no appContext and always reads to the maximum depth,
                // int.MaxValue.
                return context.RetrieveMatches<T>(null, criteria, int.MaxValue);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }
        }

        public override ArrayList RetrieveKeyMatches(object appContext, Criteria criteria)
        {
            IDbConnection connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                // Builds the same per-call context as the other reads; only the delegated call
                // differs.
                return context.RetrieveKeyMatches(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }
        }

        public override Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth)
        {
            IDbConnection connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return context.RetrieveMatch(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }

        }

        public override long RetrieveMatchCount(object appContext, Criteria criteria)
        {
            // Same pattern as the other reads: shared connection inside a transaction, a fresh one
            // closed afterwards outside it.
            var connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return context.RetrieveMatchCount(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }
        }

        public override bool RetrieveMatchExists(object appContext, Criteria criteria)
        {
            var connection = GetConnection();
            ITxnContext context = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return context.RetrieveMatchExists(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (this.transaction == null)
                {
                    connection.Close();
                }
            }
        }

        #endregion

        #region -- IEntityPersister Members --

        public override Entity Persist(object appContext, Entity entity)
        {
            // Entities whose role is not Default are rejected before any connection is opened.
            if (entity.EntityRole != EntityRole.Default)
            {
                throw new RetinaPersistenceException("Criteria object can't be persisted.");
            }
            var connection = GetConnection();
            // Inside a broker transaction this returns the shared transaction, so the write joins
            // it; otherwise it is a new private transaction on the connection just opened.
            IDbTransaction transaction = BeginTransactionInternal(connection);
            ITxnContext context = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                var persistedEntity = context.Persist(appContext, entity);
                // The commit happens here only when the broker holds no transaction; otherwise the
                // outer Commit or Rollback decides the outcome.
                if (!this.InTransaction)
                {
                    CommitInternal(transaction);
                }
                return persistedEntity;
            }
            catch (Exception ex)
            {
                // Errors from the rollback are swallowed so that the caller receives the original
                // exception passed through the handler.
                try
                {
                    if (!this.InTransaction)
                    {
                        this.RollbackInternal(transaction);
                    }
                }
                catch
                {
                }
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                // Inside a broker transaction the connection belongs to that transaction and stays
                // open.
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        public override void Delete(object appContext, Entity entity)
        {
            // The same role check as Persist, made before any connection or transaction is
            // created.
            if (entity.EntityRole != EntityRole.Default)
            {
                throw new RetinaPersistenceException("Criteria object can't be persisted.");
            }

            var connection = this.GetConnection();
            var transaction = this.BeginTransactionInternal(connection);
            var context = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                context.Delete(appContext, entity);
                if (!this.InTransaction)
                {
                    this.CommitInternal(transaction);
                }
            }
            catch (Exception ex)
            {
                // Inside a broker transaction nothing is rolled back here; the exception goes up
                // and the caller chooses between Commit and Rollback.
                if (!this.InTransaction)
                {
                    this.RollbackInternal(transaction);
                }
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        /// <param name="entityType">The Type of the entity to delete.</param>
        /// <param name="entityId">The unique ID of the entity to that will be deleted.</param>
        public override void Delete(object appContext, Type entityType, object entityId)
        {
            // Deletes by type and key without the EntityRole check of the entity overload; the
            // base class Delete(Entity) reaches this method with an object array of key values in
            // key-definition order.
            IDbConnection connection = GetConnection();
            IDbTransaction transaction = this.BeginTransactionInternal(connection);
            ITxnContext context = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                context.Delete(appContext, entityType, entityId);
                if (!this.InTransaction)
                {
                    this.CommitInternal(transaction);
                }
            }
            catch (Exception ex)
            {
                if (!this.InTransaction)
                {
                    this.RollbackInternal(transaction);
                }
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }


        #endregion

        #region -- Arbitrary method --

        public override void DeleteMatches(object appContext, Criteria criteria)
        {
            IDbConnection connection = GetConnection();
            IDbTransaction transaction = this.BeginTransactionInternal(connection);
            ITxnContext context = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                // Every row the criteria match is deleted under one transaction, so outside a
                // broker transaction either all are removed or, on failure, the private
                // transaction is rolled back.
                context.DeleteMatches(appContext, criteria);
                if (!this.InTransaction)
                {
                    this.CommitInternal(transaction);
                }
            }
            catch (Exception ex)
            {
                if (!this.InTransaction)
                {
                    this.RollbackInternal(transaction);
                }
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        public override object ExecuteTxnScript(object appContext, ITxnScript txnScript)
        {
            // The script receives a context that holds this connection and transaction, so all of
            // its commands commit or roll back together.
            IDbConnection connection = GetConnection();
            IDbTransaction transaction = this.BeginTransactionInternal(connection);
            ITxnContext context = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                object result = context.ExecuteTxnScript(appContext, txnScript);
                if (!this.InTransaction)
                {
                    this.CommitInternal(transaction);
                }
                // The result is returned only after the private commit has succeeded.
                return result;
            }
            catch (Exception ex)
            {
                if (!this.InTransaction)
                {
                    this.RollbackInternal(transaction);
                }
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        #endregion

        #region -- Experimental --

        public override DataSet RunQueryScript(object appContext, IQueryScript queryScript)
        {
            // Query scripts use the shared connection inside a broker transaction but never start
            // a private transaction.
            IDbConnection connection = GetConnection();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                return dbCall.RunQueryScript(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                // InTransaction is tested here instead of the field; BeginTransaction, Commit and
                // Rollback set and clear the two together.
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        public override IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript)
        {
            IDbConnection connection = GetConnection();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                // The connection is left open for the returned reader, as RetrieveDataReader
                // leaves it; its owner is whoever consumes the reader.
                return dbCall.RunQueryScriptReader(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override void ExecuteQueryScript(object appContext, IQueryScript queryScript)
        {
            IDbConnection connection = GetConnection();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, transaction, this);
            try
            {
                // Unlike the write methods, no private transaction is started when the broker
                // holds none, so the script runs with a null transaction.
                dbCall.ExecuteQueryScript(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        public override DataSet RetrieveDataSet(object appContext, Criteria criteria)
        {
            IDbConnection connection = GetConnection();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, this.transaction, this);
            try
            {
                // Same pattern as RunQueryScript, returning a DataSet filled through the context.
                return dbCall.RetrieveDataSet(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
            finally
            {
                if (!this.InTransaction)
                {
                    connection.Close();
                }
            }
        }

        public override IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior)
        {
            // These three methods always open a new connection and pass a null transaction, even
            // while a broker transaction is open, so they read through a separate connection
            // outside it.
            IDbConnection connection = DataStore.GetConnection();
            connection.Open();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, null, this);
            try
            {
                // No finally block closes the connection, because the returned reader still needs
                // it.
                return dbCall.RetrieveDataReader(appContext, criteria, commandBehavior);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth)
        {
            // Same pattern as RetrieveDataReader: a new open connection, a null transaction, and
            // the connection left open for the returned EntityReader.
            IDbConnection connection = DataStore.GetConnection();
            connection.Open();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, null, this);
            try
            {
                return dbCall.RetrieveEntityReader<T>(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth)
        {
            // The returned enumerable keeps using this connection after the method returns, so it
            // is not closed here.
            IDbConnection connection = DataStore.GetConnection();
            connection.Open();
            ITxnContext dbCall = new TxnContext(this.DataStore, connection, null, this);
            try
            {
                return dbCall.RetrieveEnumerable(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        #endregion
    }
}
