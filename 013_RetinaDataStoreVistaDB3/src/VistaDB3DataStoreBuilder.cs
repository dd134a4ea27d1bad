namespace Retina.DataStore.VistaDB3
{
	/// <summary>
	/// This builder is used to create VistaDB 3.x databases.
	/// </summary>
	public class VistaDB3DataStoreBuilder : BaseDataStoreBuilder
	{
		#region Constructors
		/// <summary>
		/// Initializes a new instance of the <see cref="VistaDB3DataStoreBuilder"/> class.
		/// </summary>
		/// <param name="dataStore">The data store.</param>
		public VistaDB3DataStoreBuilder(IDataStore dataStore)
			: base(dataStore)
		{
		}
		#endregion
	}
}
