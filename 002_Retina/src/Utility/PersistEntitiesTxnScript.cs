namespace Retina.Utility
{
    public sealed class PersistEntitiesTxnScript : ITxnScript
    {
        private readonly Entity[] _entities;

        public PersistEntitiesTxnScript(Entity[] entities)
        {
            this._entities = entities;
        }
        #region ITxnScript Members

        /// <summary>
        /// Persists in array order through the given context and always returns null.
        /// </summary>
        public object Execute(ITxnContext txnContext, object appContext)
        {
            foreach (Entity ent in this._entities)
            {
                txnContext.Persist(appContext, ent);
            }
            return null;
        }
        #endregion
    }
}
