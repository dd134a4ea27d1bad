/*
 * Exposes one shared helper object, created the first time Instance is read and returned again on
 * every later read.
 */
using Microsoft.VisualStudio.Modeling;

namespace Retina.Designer
{
    /// <summary>
    /// Singleton helper that provides methods to save and load the Retina Designer model.
    /// </summary>
    public sealed class RetinaDesignerSerializationHelper : RetinaDesignerSerializationHelperBase
    {
        /// <summary>
        /// Private, so Instance is the only way to obtain an object of this class.
        /// </summary>
        private RetinaDesignerSerializationHelper()
        {
        }

        private static RetinaDesignerSerializationHelper instance;

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        public static RetinaDesignerSerializationHelper Instance
        {
            [global::System.Diagnostics.DebuggerStepThrough]
            get
            {
                // Only the first read creates the object; later reads return the stored reference.
                if (instance == null)
                    instance = new RetinaDesignerSerializationHelper();

                return instance;
            }
        }
    }
}
