/*
 * Declares an empty internal Core class with a public parameterless constructor.
 */
namespace Retina {
    internal class Core {
        public Core() { }
    }
}
