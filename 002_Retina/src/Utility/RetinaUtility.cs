using System;
using System.Reflection;

namespace Retina.Utility
{
	public static class RetinaUtility
	{
		public static bool CaseInsensitiveEquals(string first, string second)
		{
			return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class Reflection
	{
		/// <summary>
		/// Loads a type by its assembly-qualified name; throws when it is not found.
		/// </summary>
		public static Type LoadType(string typeName)
		{
			return Type.GetType(typeName, true);
		}
	}

	public static class ReflexHelper
	{
		/// <summary>
		/// The exception the invoked method threw.
		/// </summary>
		public static Exception UnwrapTargetInvocationException(TargetInvocationException exception)
		{
			Exception inner = exception;
			while (inner is TargetInvocationException && inner.InnerException != null)
			{
				inner = inner.InnerException;
			}
			return inner;
		}
	}
}
