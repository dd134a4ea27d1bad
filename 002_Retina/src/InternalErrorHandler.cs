using System;
using System.Reflection;
using Retina.Utility;

namespace Retina
{
	/// <summary>
	/// What a broker rethrows for an exception caught in a call: the exception itself (unwrapped from a
	/// reflection call), after logging it, so callers can catch ValidationException and the others by type.
	/// </summary>
	internal static class InternalErrorHandler
	{
		private static readonly ILog log = LogHelper.GetLogger(typeof(InternalErrorHandler));

		public static Exception Handle(Exception ex)
		{
			TargetInvocationException invocationException = ex as TargetInvocationException;
			if (invocationException != null)
			{
				ex = ReflexHelper.UnwrapTargetInvocationException(invocationException);
			}
			log.Error("Retina call failed", ex);
			return ex;
		}
	}
}
