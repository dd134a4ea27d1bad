/*
 * Turns the rows of a data reader into entities one at a time, reusing a single entity instance
 * created once in the constructor. That instance comes from the type's factory when one is
 * defined, or otherwise from a compiled instantiation handler. Each MoveNext reads a row, assigns
 * the key values, marks the entity as not new and fills its columns, then loads child entities and
 * child collections through the data store's persister. One identity map is created per enumerator
 * and passed to every population step. Reset is not supported, and disposing releases the reader.
 */
using System;
using System.Data;
using System.Reflection.Emit;

namespace Retina
{
	public sealed class EntityReaderEnumerator<T> : System.Collections.Generic.IEnumerator<T>
        where T : class
	{
		private IDataReader _reader;
        private EntityStorageDefn _entityDefn;
		private T _entity;
		private ITxnContext _txnContext;
        private int _maxDepth;
        /// <summary>
        /// Created once and passed to every populate and retrieve call, so all rows of this
        /// enumeration share it.
        /// </summary>
        private IdentityMap _identityMap;

		/// <exception cref="System.ArgumentNullException" />
		/// <exception cref="System.InvalidOperationException" />
		/// <exception cref="System.ArgumentException" />
		/// <exception cref="System.ObjectDisposedException" />
        internal EntityReaderEnumerator(IDataReader reader, ITxnContext txnContext, object appCtx, int maxDepth)
		{
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			_reader = reader;
            _maxDepth = maxDepth;
			_txnContext = txnContext;
            _identityMap = new IdentityMap();
            _entityDefn = EntityDefnCache.Get(typeof(T));
            // This one object is what Current returns for every row, and each MoveNext overwrites
            // it, so a reference kept by a caller changes as enumeration advances.
            if (_entityDefn.Factory == null)
            {
                _entity = DynamicMethodCompiler.CreateInstantiateObjectHandler<T>()() as T;
            }
            else
            {
                _entity = _entityDefn.Factory.Build() as T;                            
            }
        }

		/// <exception cref="System.NotSupportedException" />
		public void Reset()
		{
			throw new NotSupportedException("Reset method not supported.");
		}
		public object Current
		{
			get { return _entity; }
		}
		public bool MoveNext()
		{
			bool isValid = false;
			if (_reader != null)
			{
				isValid = _reader.Read();
				if (isValid)
				{
                    // Key values are read by column name in KeyDefns order and converted by each
                    // key's data type; a two-column key gives a two-element array for SetId.
                    object[] keys = new object[_entityDefn.KeyDefns.Length];
                    for (int i = 0; i < keys.Length; i++)
                    {
                        keys[i] = _entityDefn.KeyDefns[i].DataType.ConvertValue(_reader[_entityDefn.KeyDefns[i].ColumnName]);
                    }
                    Entity entity = _entity as Entity;
                    entity.SetId(keys);
                    entity.SetIsNew(false);
					// Population starts at depth 0 and is bounded by _maxDepth for nested loading.
					_entityDefn.PopulateEntity(_reader, entity, _txnContext, true, _maxDepth, 0, _identityMap);

                    // Children are retrieved only after the entity's own columns and keys are set,
                    // and they share the same identity map.
                    IEntityPersister persister = _txnContext.DataStore.GetPersister();
                    persister.RetrieveChildEntities(_txnContext, _identityMap, _entityDefn, entity, _maxDepth, 0);
                    persister.RetrieveChildCollections(_txnContext, _identityMap, _entityDefn, entity, _maxDepth, 0);
				}
                else
                {
                    // Past the last row, Current becomes null.
                    _entity = null;
                }
			}
			return isValid;
		}

        /// <exception cref="System.ObjectDisposedException" />
		public void Dispose()
		{
			System.GC.SuppressFinalize(this);
			// set the entity reference to null
			_entity = null;
            _entityDefn = null;
			_txnContext = null;
			// dispose reader
			if (_reader != null)
			{
				_reader.Dispose();
				// Clearing _reader lets Dispose run again without touching the reader, and makes
				// any later MoveNext return false.
				_reader = null;
			}
		}

		/// <exception cref="System.ObjectDisposedException" />
		~EntityReaderEnumerator()
		{
			Dispose();
		}

        T System.Collections.Generic.IEnumerator<T>.Current
        {
            get { return _entity; }
        }
    }
}
