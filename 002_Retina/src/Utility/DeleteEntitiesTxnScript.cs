/*
 * Holds an array of entities in a transaction script. When executed, it asks the given transaction
 * context to delete each entity in array order and then returns null.
 */
namespace Retina.Utility
{
    public sealed class DeleteEntitiesTxnScript : ITxnScript
    {
        private readonly Entity[] _entities;

        public DeleteEntitiesTxnScript(Entity[] entities)
        {
            this._entities = entities;
        }
        #region ITxnScript Members

        public object Execute(ITxnContext txnContext, object appContext)
        {
            foreach (Entity ent in this._entities)
            {
                txnContext.Delete(appContext, ent);
            }
            return null;
        }
        #endregion
    }
}
