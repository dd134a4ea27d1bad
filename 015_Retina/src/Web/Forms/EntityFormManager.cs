/*
 * Static entry point that hands a broker and an entity to an entity form by adding them to
 * HttpContext.Items under the keys the forms read on their first load. It can optionally transfer
 * the request to the form page.
 */
using System;
using System.Web;
using Retina.Utility;

namespace Retina.Web.Forms
{
	public sealed class EntityFormManager
	{
		private EntityFormManager()
		{
		}

		#region Public Static Methods

		public static void StartEdit(IDataStoreBroker broker, Entity entity, string page)
		{
			if (broker == null)
			{
				throw new ArgumentNullException("broker");
			}
			if (entity == null)
			{
				throw new ArgumentNullException("entity");
			}
			if (page == null)
			{
				throw new ArgumentNullException("page");
			}

			StartEdit(broker, entity);
			// Server.Transfer keeps the same HttpContext, so the items just added are visible to
			// the target page's Page_Load.
			HttpContext.Current.Server.Transfer(page);
		}

		public static void StartEdit(IDataStoreBroker broker, Entity entity)
		{
			if (broker == null)
			{
				throw new ArgumentNullException("broker");
			}
			if (entity == null)
			{
				throw new ArgumentNullException("entity");
			}

			HttpContext.Current.Items.Add("_RetinaBroker_", broker);
			HttpContext.Current.Items.Add("_RetinaEntity_", entity);
		}
		
		#endregion
	}
}
