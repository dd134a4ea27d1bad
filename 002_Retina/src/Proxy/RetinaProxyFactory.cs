using System;
using System.Collections.Generic;
using Castle.DynamicProxy;

namespace Retina.Proxy
{
	/// <summary>
	/// Creates the proxies of one persistent class: Castle class proxies that also implement the given
	/// interfaces, each intercepted by its own RetinaLazyInitializer.
	/// </summary>
	internal sealed class RetinaProxyFactory
	{
		private static readonly ProxyGenerator s_Generator = new ProxyGenerator();

		private Type _persistentClass;
		private Type[] _interfaces;
		private EntityStorageDefn _entityDefn;

		public void PostInstantiate(Type persistentClass, List<Type> interfaces, EntityStorageDefn entityDefn)
		{
			_persistentClass = persistentClass;
			_interfaces = interfaces.ToArray();
			_entityDefn = entityDefn;
		}

		public IRetinaProxy GetProxy(object[] id, IDataStoreBroker broker)
		{
			RetinaLazyInitializer initializer = new RetinaLazyInitializer(_persistentClass, id, _entityDefn, broker);
			IRetinaProxy proxy = (IRetinaProxy)s_Generator.CreateClassProxy(_persistentClass, _interfaces, initializer);
			initializer._constructed = true;
			return proxy;
		}
	}
}
