using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Retina.Proxy
{
	/// <summary>
	/// Answers the calls a proxy can answer without loading its entity: its lazy initializer, and Equals and
	/// GetHashCode while it is not loaded. Every other call gets InvokeImplementation, to go to the entity.
	/// </summary>
	[Serializable]
	public abstract class BasicLazyInitializer : AbstractLazyInitializer
	{
		protected internal BasicLazyInitializer(Type persistentClass, object[] id, EntityStorageDefn entityDefn, IDataStoreBroker broker)
			: base(persistentClass, id, broker)
		{
		}

		public virtual object Invoke(MethodBase method, object[] args, object proxy)
		{
			switch (method.Name)
			{
				case "get_RetinaLazyInitializer":
					return this;
				case "Equals":
					if (IsUninitialized && args.Length == 1)
					{
						return object.ReferenceEquals(proxy, args[0]);
					}
					break;
				case "GetHashCode":
					if (IsUninitialized && args.Length == 0)
					{
						return RuntimeHelpers.GetHashCode(proxy);
					}
					break;
			}
			return InvokeImplementation;
		}
	}
}
