using System;

namespace Retina.DataStore.VistaDB3
{
	/// <summary>
	/// This EntityPersister is used with data stored in VistaDB 3.x databases.
	/// </summary>
	public class VistaDB3EntityPersister : BaseEntityPersister
	{
		#region Binary Column Methods

		/// <summary>
		/// Uploads the binary column stream.
		/// </summary>
		/// <param name="data">The data.</param>
		/// <param name="entity">The entity.</param>
		/// <param name="fieldDefn">The field defn.</param>
		/// <param name="entityDefn">The entity defn.</param>
		/// <param name="txnContext">The TXN context.</param>
		public override void UploadBinaryColumnStream(System.IO.Stream data, Entity entity, FieldDefn fieldDefn, EntityStorageDefn entityDefn, ITxnContext txnContext)
		{
			// Streaming binary data into a column always throws for this store, so binary columns
			// need another way to be written.
			throw new NotSupportedException();
		}

		#endregion
	}
}
