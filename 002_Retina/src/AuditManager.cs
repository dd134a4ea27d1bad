using System;
using System.Data;

namespace Retina
{
    /// <summary>
    /// Provides a mechanism to tap into the Retina persistence stream.
    /// </summary>
    public class AuditManager
    {
        /// <summary>
        /// The private constructor means AuditManager is used only through its static members.
        /// </summary>
        AuditManager() { }
        static private PersistenceActionDelegate persistenceActionHandlers;
        /// <summary>
        /// Event fired when an Entity persistence action is performed.
        /// </summary>
        static public event PersistenceActionDelegate OnPersistenceAction
        {
            // Synchronized accessors on a static event lock on the type, so concurrent subscribe
            // and unsubscribe calls cannot lose a handler while the delegate is recombined.
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { persistenceActionHandlers += value; }
            [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { persistenceActionHandlers -= value; }
        }
        /// <summary>
        /// Publishes an action against the database.
        /// </summary>
        /// <param name="entityDefn"></param>
        /// <param name="entity"></param>
        /// <param name="action"></param>
        /// <param name="TxId"></param>
        /// <param name="command"></param>
        static internal void PublishAudit(EntityStorageDefn entityDefn, Entity entity,
                                            PersistenceAction action, Guid TxId, IDbCommand command)
        {
            // The delegate is read twice without a lock, so a handler removed between the check
            // and the call may still be invoked. Handlers run synchronously, and an exception from
            // one stops the rest.
            if (persistenceActionHandlers != null)
            {
                persistenceActionHandlers(entityDefn, entity, action, TxId, command);
            }
        }
    }
}
