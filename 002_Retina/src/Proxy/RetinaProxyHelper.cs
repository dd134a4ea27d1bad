/*
 * Reports the entity type behind an object, looking through Retina proxies.
 */
using System;

namespace Retina.Proxy
{
    /// <summary>
    /// Summary description for RetinaProxyHelper.
    /// </summary>
    internal static class RetinaProxyHelper
    {
        public static Type GetClassWithoutInitializingProxy(object obj)
        {
            IRetinaProxy prox = obj as IRetinaProxy;
            if (prox != null)
            {
                // Reads the type stored on the initializer, so this call never loads the entity.
                return prox.RetinaLazyInitializer.PersistentClass;
            }
            return obj.GetType();
        }

        public static Type GuessClass(object entity)
        {
            IRetinaProxy prox = entity as IRetinaProxy;
            if (prox != null)
            {
                ILazyInitializer initializer = prox.RetinaLazyInitializer;
                // An unloaded proxy reports its declared class; a loaded one reports the runtime
                // type of the loaded object, which can differ from the declared class.
                if (initializer.IsUninitialized)
                {
                    return initializer.PersistentClass;
                }
                else
                {
                    return initializer.GetImplementation().GetType();
                }
            }
            return entity.GetType();
        }
    }
}
