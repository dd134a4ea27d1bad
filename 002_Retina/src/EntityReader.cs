/*
 * Wraps a query as a lazily run sequence of entities. Construction only checks and stores the
 * criteria, transaction context, application context and depth limit. Each enumeration asks the
 * context for a fresh data reader and hands it to an EntityReaderEnumerator, which turns rows into
 * entities. The generic reader fixes the entity type as T, while the non-generic one takes it from
 * the criteria at enumeration time.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace Retina
{
	public sealed class EntityReader<T> : IEnumerable<T>
		where T : class
	{
		private Criteria _criteria;
		private ITxnContext _txnContext;
		private object _appCtx;
        /// <summary>
        /// Depth limit forwarded unchanged to the enumerator, which uses it when loading related
        /// entities.
        /// </summary>
        private int _maxDepth;

        /// <exception cref="System.ArgumentNullException" />
		internal EntityReader(Criteria criteria, ITxnContext txnContext, object appCtx, int maxDepth)
		{
			if (criteria == null)
			{
                throw new ArgumentNullException("criteria");
			}
			if (txnContext == null)
			{
                throw new ArgumentNullException("txnContext");
			}
			_criteria = criteria;
			_txnContext = txnContext;
			_appCtx = appCtx;
            _maxDepth = maxDepth;
		}

        public IEnumerator<T> GetEnumerator()
        {
            // Each call opens a new data reader, so enumerating twice runs the query twice. The
            // enumerator keeps the reader and disposes it when it is itself disposed.
            IDataReader reader = _txnContext.RetrieveDataReader(_appCtx, _criteria, CommandBehavior.Default);
            return new EntityReaderEnumerator<T>(reader, _txnContext, _appCtx, _maxDepth);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic path repeats the same two steps instead of delegating to the generic
            // method.
            IDataReader reader = _txnContext.RetrieveDataReader(_appCtx, _criteria, CommandBehavior.Default);
            return new EntityReaderEnumerator<T>(reader, _txnContext, _appCtx, _maxDepth);
        }
	}

	/// <summary>
	/// EntityReader for an entity type known only at run time: the criteria's EntityType.
	/// </summary>
	public sealed class EntityReader : IEnumerable
	{
		private Criteria _criteria;
		private ITxnContext _txnContext;
		private object _appCtx;
		private int _maxDepth;

		internal EntityReader(Criteria criteria, ITxnContext txnContext, object appCtx, int maxDepth)
		{
			if (criteria == null)
			{
				throw new ArgumentNullException("criteria");
			}
			if (txnContext == null)
			{
				throw new ArgumentNullException("txnContext");
			}
			_criteria = criteria;
			_txnContext = txnContext;
			_appCtx = appCtx;
			_maxDepth = maxDepth;
		}

		public IEnumerator GetEnumerator()
		{
			IDataReader reader = _txnContext.RetrieveDataReader(_appCtx, _criteria, CommandBehavior.Default);
			// The enumerator is closed over the criteria's entity type, and because its
			// constructor is internal, Activator is given NonPublic flags. The argument array must
			// follow the constructor's order: reader, txnContext, appCtx, maxDepth.
			Type enumeratorType = typeof(EntityReaderEnumerator<>).MakeGenericType(_criteria.EntityType);
			return (IEnumerator)Activator.CreateInstance(enumeratorType, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic,
				null, new object[] { reader, _txnContext, _appCtx, _maxDepth }, null);
		}
	}
}
