/*
 * Critical branch of the exception hierarchy: it derives from RetinaException and passes the
 * message and optional inner exception unchanged to the base constructors.
 */
namespace Retina {
	using System;
	using System.Security.Permissions;
	using System.Security;
	using System.ComponentModel;

	[Serializable]
	public class RetinaCriticalException : RetinaException {
	    /// <summary>
	    /// Hidden from editor completion; the link demand requires the immediate caller to carry
	    /// the strong name with this public key.
	    /// </summary>
	    [EditorBrowsable(EditorBrowsableState.Never)]
		[StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public RetinaCriticalException(string message) : base(message) {
		}

	    /// <summary>
	    /// Carries the same attributes as the single-argument constructor; innerException is kept
	    /// as the underlying cause.
	    /// </summary>
	    [EditorBrowsable(EditorBrowsableState.Never)]
        [StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae1574286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad")]
		public RetinaCriticalException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
