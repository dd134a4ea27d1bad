namespace Retina {
	using System;

	/// <summary>
	/// This should be thrown whenever there is a configuration problem.
	/// These exceptions are critical exceptions and should always be propogated up to be handled by a developer.
	/// </summary>
	[Serializable]
	public class RetinaConfigurationException : RetinaCriticalException {
		/// <summary>
		/// These calls into the base constructors are subject to its link demand, so this assembly
		/// must be signed with that key.
		/// </summary>
		internal RetinaConfigurationException(string message) : base(message) {
		}

		internal RetinaConfigurationException(string message, Exception innerException) : base(message, innerException) {
		}

	}
}
