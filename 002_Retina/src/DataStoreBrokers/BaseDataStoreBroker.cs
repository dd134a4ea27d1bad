using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace Retina.DataStoreBrokers
{
    /// <summary>
    /// Base for brokers that own a data store and a nesting transaction scheme. Overloads without
    /// appContext pass null, and overloads without maxDepth pass int.MaxValue, so subclasses
    /// implement only the full-argument abstract members.
    /// </summary>
    public abstract class BaseDataStoreBroker : IDataStoreBroker
    {
        private IDataStore dataStore;
        /// <summary>
        /// Set by subclasses while a transaction they began is open. Callers use it to tell whether
        /// a call joins outer work or stands alone.
        /// </summary>
        private bool inTransaction;

        public bool InTransaction
        {
            get { return inTransaction; }
            protected set { inTransaction = value; }
        }

        public IDataStore DataStore
        {
            get { return dataStore; }
            protected set { dataStore = value; }
        }

        /// <summary>
        /// This class never reads the flag itself; it is only stored here for other code to
        /// consult.
        /// </summary>
        public bool TraceCommands
        {
            get;
            set;
        }

        public BaseDataStoreBroker()
        {
            // Empty.
        }

        public BaseDataStoreBroker(IDataStore dataStore)
            : this()
        {
            this.dataStore = dataStore;
        }

        #region -- Start/Persist/Discard changes methods --

        /// <summary>
        /// The dummy implementation just generates a new unique identifier and
        /// does not actually sets sub transactions.
        /// </summary>
        public Guid StartTrackingChanges()
        {
            // A fresh Guid on every call, so two tracking ids never match. Nothing records the id,
            // and PersistChanges and DiscardChanges ignore it.
            return Guid.NewGuid();
        }

        public void PersistChanges(Guid id)
        {
            // Empty.
        }

        public void DiscardChanges(Guid id)
        {
            // Empty.
        }

        #endregion

        #region -- Transactional basic methods --

        /// <summary>
        /// Begins a new transaction. If there is already a transaction in progress, 
        /// the transaction will be nested.
        /// </summary>
        public abstract void BeginTransaction();

        /// <summary>
        /// Commits current changes if there is no other pending transaction. Otherwise
        /// reduces transaction nest count and continues.
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// Aborts current transaction regardless of open transaction count.
        /// </summary>
        public abstract void Rollback();

        #endregion

        #region -- Retrieval methods --

        #region -- Criteria based methods --

        /// <summary>
        /// Tries to retrieve the <see cref="Entity" /> object from the database with the
        /// specified key.
        /// </summary>
        /// <param name="entityType">The type of the entity to be retrieved.</param>
        /// <param name="entityId">The key of the entity to be retrieved.</param>
        /// <param name="maxDepth">Maximum nest level for related object set as a property of this entity.</param>
        /// <returns>If it exists, the <see cref="Entity" /> object with the specified key, otherwise <code>NULL</code>.</returns>
        public abstract object Retrieve(object appContext, Type entityType, object entityId, int maxDepth);

        public object Retrieve(object appContext, Type entityType, object entityId)
        {
            // int.MaxValue as maxDepth places no practical limit on how deep related objects are
            // loaded.
            return Retrieve(appContext, entityType, entityId, int.MaxValue);
        }

        public object Retrieve(Type entityType, object entityId, int maxDepth)
        {
            // A null appContext is passed through to the full overload unchanged.
            return Retrieve(null, entityType, entityId, maxDepth);
        }

        public object Retrieve(Type entityType, object entityId)
        {
            return Retrieve(null, entityType, entityId);
        }

        /// <summary>
        /// Retrieves the set of <see cref="Entity" /> that match the specified criteria.
        /// </summary>
        /// <param name="criteria">The Criteria that should be used to match the entities found in the database.</param>
        /// <param name="maxDepth">Maximum nest level for related object set as a property of this entity.</param>
        /// <returns>An implements of <see cref="IEntitySet" />.</returns>
        public abstract IEntitySet RetrieveMatches(object appContext, Criteria criteria, int maxDepth);

        public IEntitySet RetrieveMatches(object appContext, Criteria criteria)
        {
            return RetrieveMatches(appContext, criteria, int.MaxValue);
        }

        public IEntitySet RetrieveMatches(Criteria criteria, int maxDepth)
        {
            return RetrieveMatches(null, criteria, maxDepth);
        }

        public IEntitySet RetrieveMatches(Criteria criteria)
        {
            // Calls the three-argument form directly, giving the same result as chaining through
            // the two-argument overloads.
            return RetrieveMatches(null, criteria, int.MaxValue);
        }

        public abstract IList<T> RetrieveMatches<T>(Criteria criteria)
            where T : Entity;

        public abstract ArrayList RetrieveKeyMatches(object appContext, Criteria criteria);

        public ArrayList RetrieveKeyMatches(Criteria criteria)
        {
            return RetrieveKeyMatches(null, criteria);
        }

        /// <summary>
        /// Retrieves the first <see cref="Entity" /> that matched the criteria in the datastore.
        /// </summary>
        /// <param name="criteria">The Criteria that should be used to match the entity in the database.</param>
        /// <param name="maxDepth">Maximum nest level for related object set as a property of this entity.</param>
        /// <returns>The <see cref="Entity" /> object matching the criteria.</returns>
        public abstract Entity RetrieveMatch(object appContext, Criteria criteria, int maxDepth);

        public Entity RetrieveMatch(object appContext, Criteria criteria)
        {
            return RetrieveMatch(appContext, criteria, int.MaxValue);
        }

        public Entity RetrieveMatch(Criteria criteria, int maxDepth)
        {
            return RetrieveMatch(null, criteria, maxDepth);
        }

        public Entity RetrieveMatch(Criteria criteria)
        {
            return RetrieveMatch(null, criteria);
        }

        public abstract long RetrieveMatchCount(object appContext, Criteria criteria);

        public long RetrieveMatchCount(Criteria criteria)
        {
            return RetrieveMatchCount(null, criteria);
        }

        public abstract bool RetrieveMatchExists(object appContext, Criteria criteria);

        public bool RetrieveMatchExists(Criteria criteria)
        {
            return RetrieveMatchExists(null, criteria);
        }

        #endregion

        #endregion

        #region -- Persistent methods --

        public abstract Entity Persist(object appContext, Entity entity);

        public Entity Persist(Entity entity)
        {
            return Persist(null, entity);
        }

        public abstract void Delete(object appContext, Entity entity);

        public abstract void Delete(object appContext, Type entityType, object entityId);

        public void Delete(Entity entity)
        {
            // Key values are collected in the order of def.KeyDefns. For a two-part key (A, B),
            // keyValues is {entity.A, entity.B}, and that array is passed as the entityId.
            var def = EntityDefnCache.Get(entity.GetType());
            // An entity with no key fields gives an empty array, which is still passed on as the
            // id.
            var keyValues = new object[def.KeyDefns.Length];
            var i = 0;
            foreach (FieldDefn fieldDefn in def.KeyDefns)
            {
                keyValues[i++] = fieldDefn.Member.GetValue(entity);
            }
            // This routes to the type-and-id overload, not Delete(appContext, Entity). The
            // EntityRole check that subclasses place in Delete(appContext, Entity) is therefore
            // bypassed.
            Delete(null, entity.GetType(), keyValues);
        }

        public void Delete(Type entityType, object entityId)
        {
            Delete(null, entityType, entityId);
        }

        public ValidationError[] Validate(object appContext, Entity entity)
        {
            // The appContext passed in is used, but the first argument is null. Validation runs
            // against PersistenceAction.All.
            return InternalDataStoreBroker.ValidateEntity(null, PersistenceAction.All, EntityDefnCache.Get(entity.GetType()), appContext, entity, true);
        }

        public ValidationError[] Validate(Entity entity)
        {
            return Validate(null, entity);
        }

        #endregion

        #region -- Arbitrary methods --

        public abstract void DeleteMatches(object appContext, Criteria criteria);
        public void DeleteMatches(Criteria criteria)
        {
            DeleteMatches(null, criteria);
        }

        #endregion

        #region -- Transaction execution methods --

        public abstract object ExecuteTxnScript(object appContext, ITxnScript txnScript);

        public object ExecuteTxnScript(ITxnScript txnScript)
        {
            return ExecuteTxnScript(null, txnScript);
        }

        #endregion

        #region -- native query methods --

        public abstract IDataReader RetrieveDataReader(object appContext, Criteria criteria, CommandBehavior commandBehavior);

        public IDataReader RetrieveDataReader(object appContext, Criteria criteria)
        {
            // CommandBehavior.Default applies no extra reader behaviour, such as closing the
            // connection when the reader closes.
            return RetrieveDataReader(appContext, criteria, CommandBehavior.Default);
        }

        public IDataReader RetrieveDataReader(Criteria criteria, CommandBehavior commandBehavior)
        {
            return RetrieveDataReader(null, criteria, commandBehavior);
        }

        public IDataReader RetrieveDataReader(Criteria criteria)
        {
            return RetrieveDataReader(null, criteria, CommandBehavior.Default);
        }

        public abstract IEnumerable RetrieveEnumerable(object appContext, Criteria criteria, int maxDepth);

        public abstract EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria, int maxDepth)
            where T : class;

        public EntityReader<T> RetrieveEntityReader<T>(Criteria criteria)
            where T : class
        {
            return RetrieveEntityReader<T>(null, criteria);
        }

        public EntityReader<T> RetrieveEntityReader<T>(object appContext, Criteria criteria)
            where T : class
        {
            return RetrieveEntityReader<T>(appContext, criteria, int.MaxValue);
        }

        public abstract DataSet RetrieveDataSet(object appContext, Criteria criteria);

        public DataSet RetrieveDataSet(Criteria criteria)
        {
            return RetrieveDataSet(null, criteria);
        }

        public abstract DataSet RunQueryScript(object appContext, IQueryScript queryScript);

        public DataSet RunQueryScript(IQueryScript queryScript)
        {
            return RunQueryScript(null, queryScript);
        }

        public abstract IDataReader RunQueryScriptReader(object appContext, IQueryScript queryScript);

        public IDataReader RunQueryScriptReader(IQueryScript queryScript)
        {
            return RunQueryScriptReader(null, queryScript);
        }

        public abstract void ExecuteQueryScript(object appContext, IQueryScript queryScript);

        public void ExecuteQueryScript(IQueryScript queryScript)
        {
            ExecuteQueryScript(null, queryScript);
        }

        #endregion
    }
}
