/*
 * Derives directly from RetinaException, not RetinaCriticalException, so a catch for critical
 * exceptions does not catch it.
 */
namespace Retina {
	using System;

	[Serializable]
	public class RetinaPersistenceException : RetinaException {
		internal RetinaPersistenceException(string message) : base(message) {
		}

		internal RetinaPersistenceException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
