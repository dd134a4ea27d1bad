/*
 * Root of the Retina exception hierarchy, deriving from ApplicationException; its constructors are
 * internal.
 */
namespace Retina {
	using System;

	[Serializable]
	public class RetinaException : ApplicationException {
		internal RetinaException(string message) : base(message) {
		}

		internal RetinaException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
