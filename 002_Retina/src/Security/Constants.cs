/*
 * Holds a single internal string constant, named and commented as the public key, in a class that
 * cannot be instantiated.
 */
namespace Retina.Security
{
	sealed class Constants
	{
		// Public key for the Retina strong name assembly.
		internal const string PublicKey = 
			"0024000004800000940000000602000000240000525341310004000001000100" + 
			"d9117eae8030f4157347faf6e7f691b42760802c63b4b5231b969276d95081813" + 
			"ef95937f69ae314fdcf00f6ab33f13cbf08cc3392217ed229a18a9b275b817402" + 
			"793f9af699aeb8e5ec104ff892c5540e703c52c5c2f14d2cfbabbab7aea27ae15" + 
			"74286fca2036747aec3d6f490b696c74b6507f845ebb8b7b252e49908a1ad";

		/// <summary>
		/// The private constructor keeps the class from being instantiated.
		/// </summary>
		private Constants()
		{
		}
	}
}
