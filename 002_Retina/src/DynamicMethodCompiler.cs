/*
 * Builds, once per type, a delegate that calls the parameterless constructor directly, and caches
 * it. Both overloads share the same cache.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Retina
{
	/// <summary>
	/// Compiles, once per type, a delegate that calls the type's parameterless constructor (public or not).
	/// </summary>
	public static class DynamicMethodCompiler
	{
		private static readonly Dictionary<Type, InstantiateObjectHandler> s_Handlers = new Dictionary<Type, InstantiateObjectHandler>();

		public static InstantiateObjectHandler CreateInstantiateObjectHandler(Type type)
		{
			// The lock makes the lookup and Add one step, so two threads building the same type
			// cannot both reach Add.
			lock (s_Handlers)
			{
				InstantiateObjectHandler handler;
				if (!s_Handlers.TryGetValue(type, out handler))
				{
					ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
					if (constructor == null)
					{
						// A failed type is not cached, so every call for that type throws again.
						throw new ArgumentException(string.Format("The type {0} has no parameterless constructor.", type.FullName), "type");
					}
					// With the type's module as owner and visibility checks skipped, the method
					// can call a non-public constructor.
					DynamicMethod method = new DynamicMethod("Create" + type.Name, typeof(object), Type.EmptyTypes, type.Module, true);
					ILGenerator il = method.GetILGenerator();
					il.Emit(OpCodes.Newobj, constructor);
					il.Emit(OpCodes.Ret);
					handler = (InstantiateObjectHandler)method.CreateDelegate(typeof(InstantiateObjectHandler));
					s_Handlers.Add(type, handler);
				}
				return handler;
			}
		}

		public static InstantiateObjectHandler CreateInstantiateObjectHandler<T>()
		{
			return CreateInstantiateObjectHandler(typeof(T));
		}
	}
}
