/*
 * Acts as a static hub: entity validation code calls the two Publish methods, which pass the
 * entity and its ValidationError array to whatever handlers subscribe to the two events. With no
 * subscriber nothing runs.
 */
using System.Runtime.CompilerServices;

namespace Retina {
    public sealed class ConstraintManager {
        private ConstraintManager() { }
      
        private static BrokenConstraintDelegate brokenConstraintDelegate;
        private static HeldConstraintDelegate heldConstraintDelegate;

        internal static void PublishBrokenConstraints(Entity entity, ValidationError[] errors,out bool ignoreException) {
            // Set first because an out parameter must be assigned; with several handlers each
            // writes the same variable, so the last one invoked decides.
            ignoreException = false;
            if(brokenConstraintDelegate!=null)
                brokenConstraintDelegate(entity, errors, out ignoreException);
        }

        internal static void PublishHeldConstraints(Entity entity, ValidationError[] constraints) {
            if(heldConstraintDelegate!=null)
                heldConstraintDelegate(entity, constraints);
        }

        public static event BrokenConstraintDelegate OnBrokenConstraint {
            // On static accessors this locks on the type, so add and remove calls from different
            // threads run one at a time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                brokenConstraintDelegate += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                brokenConstraintDelegate -= value;
            }
        }

        public static event HeldConstraintDelegate OnHeldConstraint {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                heldConstraintDelegate += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                heldConstraintDelegate -= value;
            }
        }
    }
}
