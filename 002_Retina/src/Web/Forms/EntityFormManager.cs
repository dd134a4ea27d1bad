namespace Retina.Web.Forms
{
	using System;
	using System.Web ;
	
	/// <summary>
	/// Entity web form manager allows the caller to display an entity in the browser using a form
	/// that Retina automatically creates by reflecting entity properties. This form manager needs to be used in conjunction
	/// with the Retina.Web.Forms.EntityForm web page class that needs to be inherited by the form to which are to be redirected.
	/// The caller needs to identify a broker instance and an Entity instance which then get added to the HttpContext
	/// instance so they are available to initialize the form.
	/// 
	/// User code should call one of the overloaded method in this class to  transfer a new Entity into an HTML form for
	/// editing.
	/// </summary>
	public sealed class EntityFormManager
	{
		/// <summary>
		/// All members are static, so instances are not needed.
		/// </summary>
		private EntityFormManager()
		{
        }

        /// <summary>
        /// Launches an instance of the derived Entity web form and passes the provided target entity to it.
        /// 
        /// Note: This method requires that the current thread has a valid HttpContext instance attached to it. Also it is important
        /// to note that libraries supporting this functionality are not thread safe, and this method should not be used in any
        /// multi-threaded contexts. It is intended for use strictly in conjunction with ASP.NET Web Forms pages.
        /// </summary>
        /// <param name="broker">An instance of an IDataStoreBroker interface for which the provided entity is meant to.
        /// The brokers primary use is to let the entity web form use an instance that user code used to obtain the provided entity.</param>
        /// <param name="entity">The target entity that is to be editor edited using the entity web form.</param>
        /// <param name="page">The name of the derived Web Form class to redirect into.</param>
		public static void StartEdit ( IDataStoreBroker broker,  Entity entity, string page )
        {
            // All three arguments are checked before anything is added to the context, so a bad
            // page name leaves no items behind.
            if ( broker == null ) 
                throw new ArgumentNullException ( "broker" ) ;
            if ( entity == null ) 
                throw new ArgumentNullException ( "entity" ) ;
            if ( page == null ) 
                throw new ArgumentNullException ( "page" ) ;

            // The items must be in place before the transfer, because Server.Transfer keeps the
            // same HttpContext and the target page reads them on first load.
            StartEdit ( broker, entity ) ;

            // Server.Transfer ends the current page's execution, so code after this call does not
            // run.
            HttpContext.Current.Server.Transfer ( page ) ;
        }

        /// <summary>
        /// Launches an instance of the derived Entity web form and passes the provided target entity to it.
        /// 
        /// Note: This method requires that the current thread has a valid HttpContext instance attached to it. Also it is important
        /// to note that libraries supporting this functionality are not thread safe, and this method should not be used in any
        /// multi-threaded contexts. It is intended for use strictly in conjunction with ASP.NET Web Forms pages.
        /// </summary>
        /// <param name="broker">An instance of an IDataStoreBroker interface for which the provided entity is meant to.
        /// The brokers primary use is to let the entity web form use an instance that user code used to obtain the provided entity.</param>
        /// <param name="entity">The target entity that is to be editor edited using the entity web form.</param>
		public static void StartEdit ( IDataStoreBroker broker, Entity entity )
        {
            // A null HttpContext.Current is not checked; this needs an active request.
            if ( broker == null ) 
                throw new ArgumentNullException ( "broker" ) ;
            if ( entity == null ) 
                throw new ArgumentNullException ( "entity" ) ;
            // Items.Add throws if the key is already present, so StartEdit can be called at most
            // once per request.
            HttpContext.Current.Items.Add ( "_RetinaBroker_", broker ) ;
            HttpContext.Current.Items.Add ( "_RetinaEntity_", entity ) ;
        }
	}
}
