/*
 * Binds one data store, one connection, an optional transaction and the owning broker into a
 * context, and forwards each operation either to the static InternalDataStoreBroker methods or to
 * the given script object, passing itself along. The helpers therefore run their commands on
 * whatever connection and transaction the broker chose for that call. A context is built per
 * broker call and holds its values without checking them; the transaction is null when the broker
 * works outside one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Retina.DataStoreBrokers.Department
{
    internal sealed class TxnContext : ITxnContext
    {
        private IDataStore _dataStore;
        private IDbConnection _connection;
        private IDbTransaction _transaction;
        private IDataStoreBroker _broker;
        /// <summary>
        /// A new identifier is generated for each context instance, so two contexts never share an
        /// Id even when they share a connection.
        /// </summary>
        private Guid _id;

        #region -- Properties --

        public Guid Id
        {
            get { return _id; }
        }

        public IDataStore DataStore
        {
            get { return _dataStore; }
        }

        public IDataStoreBroker Broker
        {
            get { return _broker; }
        }

        public IDbConnection Connection
        {
            get { return _connection; }
        }

        public IDbTransaction Transaction
        {
            get { return _transaction; }
        }

        #endregion

        /// <summary>
        /// None of the arguments is checked; a null transaction is normal for reads and reader
        /// methods.
        /// </summary>
        public TxnContext(IDataStore dataStore, IDbConnection connection, IDbTransaction transaction, IDataStoreBroker broker)
        {
            _dataStore = dataStore;
            _connection = connection;
            _transaction = transaction;
            _broker = broker;
            _id = Guid.NewGuid();
        }

        #region -- Retrieval methods --

        public Entity Retrieve(object appContext, Type entityType, object entityId, int maxDepth)
        {
            // Each retrieval passes this context, so the helper reads through its Connection and
            // Transaction properties.
            return InternalDataStoreBroker.Retrieve(this, appContext, entityType, entityId, maxDepth);
        }

        public IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth)
        {
            return InternalDataStoreBroker.RetrieveMatches(this, appContext, criteria, maxDepth);
        }

        public IList<T> RetrieveMatches<T>(object appContext, Criteria criteria, int maxDepth)
            where T : Entity
        {
            return InternalDataStoreBroker.RetrieveMatches<T>(this, appContext, criteria, maxDepth);
        }

        public ArrayList RetrieveKeyMatches(object appContext, Criteria criteria)
        {
            return InternalDataStoreBroker.RetrieveKeyMatches(this, appContext, criteria);
        }

        public Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth)
        {
            return InternalDataStoreBroker.RetrieveMatch(this, appContext, criteria, maxDepth);
        }

        public long RetrieveMatchCount(object appContext, Criteria criteria)
        {
            return InternalDataStoreBroker.RetrieveMatchCount(this, appContext, criteria);
        }

        public bool RetrieveMatchExists(object appContext, Criteria criteria)
        {
            return InternalDataStoreBroker.RetrieveMatchExists(this, appContext, criteria);
        }

        #endregion

        #region -- Native query methods --

        public DataSet RetrieveDataSet(object appContext, Criteria criteria)
        {
            return InternalDataStoreBroker.RetrieveDataSet(this, appContext, criteria);
        }

        public IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior)
        {
            return InternalDataStoreBroker.RetrieveDataReader(this, appContext, criteria, commandBehavior);
        }

        public EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth)
            where T : class
        {
            return InternalDataStoreBroker.RetrieveEntityReader<T>(this, appContext, criteria, maxDepth);
        }

        public IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth)
        {
            return InternalDataStoreBroker.RetrieveEnumerable(this, appContext, criteria, maxDepth);
        }

        #endregion

        #region -- Persistent methods --

        public Entity Persist(object appContext, Entity entity)
        {
            // Persist returns the entity the helper hands back, which the broker then returns to
            // its caller.
            return InternalDataStoreBroker.Persist(this, appContext, entity);
        }

        public void Delete(object appContext, Entity entity)
        {
            InternalDataStoreBroker.Delete(this, appContext, entity);
        }

        public void Delete(object appContext, Type entityType, object entityId)
        {
            InternalDataStoreBroker.Delete(this, appContext, entityType, entityId);
        }

        #endregion

        #region -- Arbitrary methods --

        public void DeleteMatches(object appContext, Criteria criteria)
        {
            InternalDataStoreBroker.DeleteMatches(this, appContext, criteria);
        }

        public object ExecuteTxnScript(object appContext, ITxnScript txnScript)
        {
            // The script receives this context, so every command it issues runs on the same
            // connection and transaction.
            return txnScript.Execute(this, appContext);
        }

        #endregion

        #region -- Experimental --

        public DataSet RunQueryScript(object appContext, IQueryScript queryScript)
        {
            // Query scripts run through one of three entry points chosen by the caller:
            // ExecuteDataSet, ExecuteReader or ExecuteNonQuery.
            return queryScript.ExecuteDataSet(this, appContext);
        }

        public IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript)
        {
            return queryScript.ExecuteReader(this, appContext);
        }

        public void ExecuteQueryScript(object appContext, IQueryScript queryScript)
        {
            queryScript.ExecuteNonQuery(this, appContext);
        }

        #endregion
    }
}
