/*
 * Implements the broker operations by building a TxnContext from the data store, a Writer and
 * itself, and handing each call to that context. BeginTransaction creates a single Writer and
 * counts nesting in _tranCount; write operations receive the current Writer, which is null when no
 * transaction was begun. Reads, reader methods and query scripts always receive a null Writer.
 * Commit calls _writer.Commit only when the outermost level ends, while Rollback aborts at any
 * level. No method here opens connections or starts transactions itself; every failure is passed
 * through InternalErrorHandler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Retina.DataStoreBrokers.Enterprise
{
    public sealed class DataStoreBroker : BaseDataStoreBroker
    {
        // Enterprise-class commit/rollback variables
        private Writer _writer;
        /// <summary>
        /// Nesting depth of BeginTransaction calls, shared by all writes made through _writer.
        /// </summary>
        private int _tranCount;

        public DataStoreBroker(IDataStore dataStore)
            : base(dataStore)
        {
            // Empty.
        }

        #region -- ITransactionalDataStoreBroker Members --

        public override void BeginTransaction()
        {
            // Only the outermost call creates the Writer; nested calls only count, so every write
            // up to the final Commit goes through the same Writer.
            if (_writer == null)
            {
                _writer = new Writer();
            }
            _tranCount++;
        }

        public override void Commit()
        {
            if (_writer != null)
            {
                _tranCount--;
                // Nested Commit calls only decrement; after three BeginTransaction calls, the
                // first two Commits leave 2 and 1 and only the third calls _writer.Commit.
                if (_tranCount == 0)
                {
                    // The writer is let go even when Dispose reports an aborted transaction.
                    _writer.Commit();
                    try
                    {
                        _writer.Dispose();
                    }
                    finally
                    {
                        _writer = null;
                    }
                    return;
                }
            }
            else
            {
                // Commit with no Writer, before any BeginTransaction or after a Rollback, throws.
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
        }

        public override void Rollback()
        {
            if (_writer != null)
            {
                // Rollback aborts the whole Writer at any nesting level and resets the count, so
                // an outer Commit issued afterwards finds no Writer and throws.
                _tranCount = 0;
                _writer.Abort();
                _writer.Dispose();
                _writer = null;
                return;
            }
            else
            {
                throw new InvalidOperationException("There aren't any open transaction at this time.");
            }
        }

        #endregion

        #region -- IEntityRetriever Members --

        public override object Retrieve(object appContext, Type entityType, object entityId, int maxDepth)
        {
            // Reads always build their context with a null Writer, even while a transaction is
            // open.
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.Retrieve(appContext, entityType, entityId, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveMatches(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IList<T> RetrieveMatches<T>(Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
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
        }

        public override ArrayList RetrieveKeyMatches(object appContext, Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveKeyMatches(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveMatch(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override long RetrieveMatchCount(object appContext, Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveMatchCount(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override bool RetrieveMatchExists(object appContext, Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveMatchExists(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        #endregion

        #region -- IEntityPersister Members --

        public override Entity Persist(object appContext, Entity entity)
        {
            // Entities whose role is not Default are rejected before a context is built.
            if (entity.EntityRole != EntityRole.Default)
            {
                throw new RetinaPersistenceException("Criteria object can't be persisted.");
            }
            // Writes hand the context the current _writer, which is null when BeginTransaction has
            // not been called.
            ITxnContext context = new TxnContext(this.DataStore, _writer, this);
            try
            {
                // Unlike the Department broker, no commit or rollback happens here; on failure the
                // Writer stays open for the caller to Commit or Rollback.
                return context.Persist(appContext, entity);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override void Delete(object appContext, Entity entity)
        {
            if (entity.EntityRole != EntityRole.Default)
            {
                throw new RetinaPersistenceException("Criteria object can't be persisted.");
            }
            ITxnContext context = new TxnContext(this.DataStore, _writer, this);
            try
            {
                context.Delete(appContext, entity);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        /// <param name="entityType">The Type of the entity to delete.</param>
        /// <param name="entityId">The unique ID of the entity to that will be deleted.</param>
        public override void Delete(object appContext, Type entityType, object entityId)
        {
            // Deleting by type and key skips the EntityRole check made by the entity overload.
            ITxnContext context = new TxnContext(this.DataStore, _writer, this);
            try
            {
                context.Delete(appContext, entityType, entityId);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        #endregion

        #region -- IArbitraryActionExecuter Members --

        public override void DeleteMatches(object appContext, Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, _writer, this);
            try
            {
                // All rows matching the criteria are deleted through the same Writer as the other
                // writes.
                context.DeleteMatches(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override object ExecuteTxnScript(object appContext, ITxnScript txnScript)
        {
            ITxnContext context = new TxnContext(this.DataStore, _writer, this);
            try
            {
                // The script receives the context holding _writer, so its writes share the open
                // transaction's Writer.
                return context.ExecuteTxnScript(appContext, txnScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior)
        {
            // Reader methods get a null Writer, so they never go through the transaction's Writer.
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveDataReader(appContext, criteria, commandBehavior);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveEntityReader<T>(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveEnumerable(appContext, criteria, maxDepth);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override DataSet RetrieveDataSet(object appContext, Criteria criteria)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RetrieveDataSet(appContext, criteria);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        #endregion

        #region -- Experimental --

        public override DataSet RunQueryScript(object appContext, IQueryScript queryScript)
        {
            // Query scripts are built with a null Writer, like the reads.
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RunQueryScript(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript)
        {
            ITxnContext context = new TxnContext(this.DataStore, null, this);
            try
            {
                return context.RunQueryScriptReader(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        public override void ExecuteQueryScript(object appContext, IQueryScript queryScript)
        {
            // ExecuteQueryScript also gets a null Writer, so it is not routed through the open
            // transaction's Writer.
            ITxnContext context = new TxnContext(DataStore, null, this);
            try
            {
                context.ExecuteQueryScript(appContext, queryScript);
            }
            catch (Exception ex)
            {
                throw InternalErrorHandler.Handle(ex);
            }
        }

        #endregion
    }
}
