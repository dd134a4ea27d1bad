/*
 * Acts as the Castle DynamicProxy interceptor for a lazily loaded entity proxy. The base
 * initializer handles each call and returns a sentinel when the call must be forwarded to the real
 * entity.
 */
using System;
using System.Reflection;

using Retina;
using Retina.Utility;


namespace Retina.Proxy
{
    /// <summary>
    /// Summary description for RetinaLazyInitializer.
    /// </summary>
    [Serializable]
    [System.CLSCompliant(false)]
    public class RetinaLazyInitializer : BasicLazyInitializer, Castle.DynamicProxy.IInterceptor
    {
        public bool _constructed = false;

        private static readonly ILog log = Retina.Utility.LogHelper.GetLogger(typeof(RetinaLazyInitializer));

        internal RetinaLazyInitializer (Type persistentClass, object[] id, EntityStorageDefn entityDefn, IDataStoreBroker broker) 
            : base(persistentClass, id, entityDefn, broker)
        {
        }

        public virtual void Intercept(Castle.DynamicProxy.IInvocation invocation)
        {
            try
            {
                // Until _constructed is set, intercepted calls are not handled and ReturnValue is
                // left as it was.
                if (_constructed)
                {
                    invocation.ReturnValue = base.Invoke(invocation.Method, invocation.Arguments, invocation.Proxy);
                    if (invocation.ReturnValue == AbstractLazyInitializer.InvokeImplementation)
                    {
                        // Retrieve the implementation of the Entity, and invoke the method
                        invocation.ReturnValue = invocation.Method.Invoke(GetImplementation(), invocation.Arguments);
                    }
                }
            }
            catch (TargetInvocationException tie)
            {
                // Reflection wraps exceptions thrown by the entity method in
                // TargetInvocationException, which is passed to
                // ReflexHelper.UnwrapTargetInvocationException, and the result is thrown.
                throw ReflexHelper.UnwrapTargetInvocationException(tie);
            }
        }
    }
}
