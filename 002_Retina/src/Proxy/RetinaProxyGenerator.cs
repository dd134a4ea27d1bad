/*
 * Builds a proxy for one entity key. It looks up the class's storage definition, picks the
 * interfaces the proxy must implement and passes both to RetinaProxyFactory.
 */
using System;
using System.Collections.Generic;

namespace Retina.Proxy
{
    /// <summary>
    /// Summary description for RetinaProxyGenerator.
    /// </summary>
    internal static class RetinaProxyGenerator
    {
        private static readonly ILog log = Retina.Utility.LogHelper.GetLogger(typeof(RetinaProxyGenerator));

        public static IRetinaProxy GetProxy(Type persistentClass, Type proxy, object[] id, IDataStoreBroker broker)
        {
            try
            {
                EntityStorageDefn entityDefn = EntityDefnCache.Get(persistentClass);

                RetinaLazyInitializer li = new RetinaLazyInitializer(persistentClass, id, entityDefn, broker);

                // Every proxy implements IRetinaProxy; the requested proxy type is added only when
                // it is an interface.
                List<Type> interfaces = new List<Type>(new Type[] { typeof(IRetinaProxy) });
                if (proxy.IsInterface)
                {
                    interfaces.Add(proxy);
                }

                // Configure the proxy generator
                RetinaProxyFactory pc = new RetinaProxyFactory();
                pc.PostInstantiate(persistentClass, interfaces, entityDefn);

                return pc.GetProxy(id, broker);
            }
            catch (Exception e)
            {
                // Any failure, from the definition lookup to proxy creation, is logged and then
                // rethrown wrapped in RetinaCriticalException.
                log.Error("Retina Dynamic Class Generator failed", e);
                throw new RetinaCriticalException("Retina Dynamic Class Generator failed", e);
            }
        }
    }
}
