/*
 * Holds the type, key and broker for one entity that a proxy stands for, and loads that entity
 * from the broker only when it is first needed. Initialize does the load once and records it in a
 * flag, and later calls and GetImplementation reuse the stored target. SetImplementation can
 * supply the target directly, with no broker call. The broker is not serialized, so a deserialized
 * initializer needs Broker assigned before it can load.
 */
using System;
using System.Runtime.Serialization;

namespace Retina.Proxy
{
    /// <summary>
    /// Summary description for AbstractLazyInitializer.
    /// </summary>
    [Serializable]
    public abstract class AbstractLazyInitializer : ILazyInitializer
    {
        protected internal AbstractLazyInitializer(Type persistentClass, object[] id, IDataStoreBroker broker)
        {
            _persistentClass = persistentClass;
            _id = id;
            _broker = broker;
        }

        public void Initialize()
        {
            // A key judged null by DataUtils.IsNullValue skips the load and leaves the initializer
            // uninitialized, so a later call tries again.
            if (!initialized)
            {
                // throw an exception if the _broker is null as it causes unhelpful
                // null reference exceptions during proxying
                if (_broker == null)
                {
                    throw new RetinaCriticalException("Could not initialize Entity - no Broker instance on proxy.");
                }

                if (!Retina.Utility.DataUtils.IsNullValue(_id))
                {
                    _target = _broker.Retrieve(_persistentClass, _id);
                    initialized = true;
                    CheckTargetState();
                }
            }
            else
            {
                CheckTargetState();
            }
        }

        private void CheckTargetState()
        {
            // A null target is accepted only when Unwrap is set; otherwise a broker that finds
            // nothing for the key causes an exception naming the class and key.
            if (!unwrap && _target == null)
            {
                throw new RetinaCriticalException(
                    string.Format("Could not initialize Entity {0} with ID {1}.",
                    _persistentClass.Name,
                    _id));
            }
        }

        protected virtual void AddSerializationInfo(SerializationInfo info)
        {
        }

        public bool IsDirty
        {
            get
            {
                Entity _entity = _target as Entity;
                return _entity != null && _entity.IsDirty;
            }
        }

        public bool Unwrap
        {
            get { return unwrap; }
            set { unwrap = value; }
        }

        public object[] Identifier
        {
            get { return _id; }
            set { _id = value; }
        }

        public virtual Type PersistentClass
        {
            get { return _persistentClass; }
        }

        public bool IsUninitialized
        {
            get { return !initialized; }
        }

        public IDataStoreBroker Broker
        {
            get { return _broker; }
            set
            {
                // Assigning the same broker again does nothing. Replacing one non-null broker with
                // another throws, but a null broker, as after deserialization, can be filled in.
                if (value != _broker)
                {
                    if (_broker != null) throw new RetinaCriticalException("Illegally attempted to associate a proxy with two open Sessions");
                    _broker = value;
                }
            }
        }

        public object GetImplementation()
        {
            Initialize();
            return _target;
        }

        public object GetImplementation(IDataStoreBroker broker)
        {
            // Loads a fresh copy from the given broker without storing it, so the cached target
            // and initialized flag stay unchanged.
            return broker.Retrieve(PersistentClass, this.Identifier);
        }


        protected internal object Target
        {
            get {
                return _target;
            }
        }

        public void SetImplementation(object target)
        {
            _target = target;
            initialized = true;
        }

        /// <summary>
        /// Reference sentinel: when Invoke returns this exact object, the interceptor forwards the
        /// call to the loaded implementation.
        /// </summary>
        protected static readonly object InvokeImplementation = new object();

        // target of proxy
        private object _target;
        private bool initialized;
        private object[] _id;

        [NonSerialized] 
        private IDataStoreBroker _broker;

        private Type _persistentClass;
        private bool unwrap;
    }
}
