namespace Retina.Web.Forms
{
    using System;
    using System.IO;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using Retina.Utility;
    using System.Runtime.Serialization.Formatters.Binary;

    /// <summary>
    /// EntityForm generates an HTML page that enables editing values of an Entity instance and persist them
    /// back to their store.
    /// </summary>
	public class EntityForm : Page
	{
        #region events and delegates
        /// <summary>
        /// Delegate for the 'GetDataStoreInstance' event that is raised as the page loads as an indicator that no
        /// IDataStoreBroker instance is available. User code needs to supply a valid broker in order for the form
        /// to be able to load and persist its data.
        /// </summary>
        /// <returns>A valid IDataStoreBroker instance to be used by the Entity web form.</returns>
        public delegate IDataStoreBroker GetDataStoreDelegate() ;
        /// <summary>
        /// Called when the 'GetDataStoreInstance' event is raised as the page loads as an indicator that no
        /// IDataStoreBroker instance is available. User code needs to supply a valid broker in order for the form
        /// to be able to load and persist its data. An IDataStoreBroker instance is needed to fetch additional
        /// information for the controls or to persist the data. It can be passed manually by the developer to the
        /// InitializeEntityForm method after the form instance has been initialized, or the developer can adorn
        /// the control creation and load logic to retrieve a new instance of the broker.
        /// </summary>
        public event GetDataStoreDelegate GetDataStoreInstance;
        #endregion


        /// <summary>
        /// The only valid value for the 'entityId' parameter. It points to the primary entity being modified using this class.
        /// </summary>
        private const  string  ENTITY_ID = "entityId" ;

        #region web control members

        /// <summary>
        /// Clicking this button will persist the data modified using this class and its corresponding controls.
        /// </summary>
        protected Button SaveBtn;
        /// <summary>
        /// Clicking this button will close the current form and return focus to the previous one.
        /// </summary>
        protected Button CancelBtn;
        /// <summary>
        /// Clicking this button will delete the data managed using this class. If the entity is new, this button
        /// will be hidden since it is irrelevant.
        /// </summary>
        protected Button DeleteBtn;
        /// <summary>
        /// This panel is a placeholder for status messages, such as errors that might occur while attempting
        /// to validate before saving the entity.
        /// </summary>
        protected Label StatusPanel;
        /// <summary>
        /// Container panel for the Save, Delete and Cancel buttons.
        /// </summary>
        protected Panel ButtonContainer;
        #endregion

        #region private members
        /// <summary>
        /// This string identifies the title of the web form, and can be set by a derived page.
        /// </summary>
        private string _pageTitle;

        /// <summary>
        /// The default message to be displayed to the user if the form manager's HasErrors method returns true
        /// when attempting to save changes.
        /// </summary>
        protected string MessageError = "Please correct errors before persisting.";
        /// <summary>
        /// The default message to be displayed to the user when the entity was saved.
        /// </summary>
        protected string MessageAllEntitiesSaved = "All entities saved." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was saved.
        /// </summary>
        protected string MessageEntitySaved = "{0} saved." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was deleted.
        /// </summary>
        protected string MessageAllEntitiesDeleted = "All entities deleted." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was deleted.
        /// </summary>
        protected string MessageEntityDeleted = "{0} deleted." ;
        /// <summary>
        /// The default suffix a control needs to have for it to be automatically bound to a corresponding 
        /// entity property.
        /// </summary>
        protected string BindingSuffix = "_Bind";
        /// <summary>
        /// The default caption for the Save button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected string CaptionSaveBtn = "Save";
        /// <summary>
        /// The default caption for the Cancel button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected string CaptionCancelBtn = "Cancel";
        /// <summary>
        /// The default caption for the Delete button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected string CaptionDeleteBtn = "Delete";
        /// <summary>
        /// The default caption for the Back button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected string CaptionBackBtn = "Back";

        /// <summary>
        /// Contains the indicator as to whether the user saved the a modified entity after the form
        /// was loaded, or whether the user cancelled out of the form before saving.
        /// </summary>
        private EntityFormResult _result = EntityFormResult.Cancelled;
        /// <summary>
        /// The application context passed through to validation handlers and to the broker.
        /// </summary>
        private object _appContext;
        /// <summary>
        /// The data store broker used to persist or delete the managed entities.
        /// </summary>
        private IDataStoreBroker _broker;
        /// <summary>
        /// Contains a reference to the form manager that manages the binding of controls to their corresponding
        /// entity properties, the validation of controls before saving, the highlighting of errors, and caching of
        /// invalid controls.
        /// </summary>
        private ControlManager _formManager;

        #endregion

        #region public members
        /// <summary>
        /// This string identifies the title of the web form, and can be set by a derived page.
        /// </summary>
        public string PageTitle
        {
            // This is read by BuildPage during OnInit, so it must be set before initialization to
            // appear in the title.
            get { return _pageTitle; }
            set { _pageTitle = value; }
        }

        /// <summary>
        /// Returns the form manager that binds the controls of this form to their corresponding entity
        /// properties and tracks their modifications.
        /// </summary>
        public ControlManager ControlManager 
        { 
            get { return _formManager; }
        }

        /// <summary>
        /// This property will return one of the defined EntityFormResult enumerations.
        /// </summary>
        public EntityFormResult  Result { get { return _result ; } }
        #endregion

        public Entity GetEntity ()
        {
                // Returns the entity registered under "entityId". On postback it comes from the
                // manager restored from view state.
                return _formManager.GetEntity ( ENTITY_ID ) ;
        }

        /// <summary>
        /// Returns a reference to the current data store broker instance used by the control.
        /// </summary>
        protected IDataStoreBroker Broker { get { return _broker; } } 

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// </summary>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        /// <param name="entityValueControls">An array of controls that correspond to individual entity values in the Entity instance.</param>
        protected void InitializeEntityForm ( IDataStoreBroker broker, 
            Entity entity, Control[] entityValueControls )
        {
            // Passes a null application context through.
            InitializeEntityForm 
                ( null, broker, entity, entityValueControls ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// 
        /// If this method is called, controls will be automatically bound to their corresponding entity properties using the standard binding suffix. 
        /// </summary>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        protected void InitializeEntityForm ( IDataStoreBroker broker, 
            Entity entity )
        {
            // No controls are tagged here; binding relies on tags made earlier.
            InitializeEntityForm ( null, broker, entity ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// </summary>
        /// <param name="appContext">The application context pointer that needs to be passed through for invocations to validation handlers.</param>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        /// <param name="entityValueControls">An array of controls that correspond to individual entity values in the Entity instance.</param>
        protected void InitializeEntityForm ( object appContext, IDataStoreBroker broker, 
            Entity entity, Control[] entityValueControls )
        {
            // Each control is bound to the property named after its ID, so IDs must match property
            // names.
            for ( int i = 0 ; i < entityValueControls.Length ; i++ )
            {
                Control control = entityValueControls[i] ;
                this.TagControl ( control, control.ID ) ;
            }
            // Tagging comes first so that AddEntityControls finds the tagged controls.
            InitializeEntityForm ( appContext, broker, entity ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// 
        /// If this method is called, controls will be automatically bound to their corresponding entity properties by looking for those controls
        /// whose names match the convention established in the 'postfix' argument.
        /// </summary>
        /// <param name="appContext">The application context pointer that needs to be passed through for invocations to validation handlers.</param>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        /// <param name="postfix">A string that identifies the naming convention used to bind controls to the entity properties automatically.</param>
        protected void InitializeEntityForm ( object appContext, IDataStoreBroker broker, Entity entity, string postfix )
        {
            // Suffixed controls are tagged before the manager collects the entity controls.
            this.TagNamedControls ( postfix, this ) ;
            InitializeEntityForm ( appContext, broker, entity ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// 
        /// If this method is called, controls will be automatically bound to their corresponding entity properties using the standard binding suffix.
        /// </summary>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        /// <param name="postfix">A string that identifies the naming convention used to bind controls to the entity properties automatically.</param>
        protected void InitializeEntityForm ( IDataStoreBroker broker, 
            Entity entity, string postfix )
        {
            // Delegates with a null application context.
            InitializeEntityForm ( null, broker, entity, postfix ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// 
        /// If this method is called, controls will be automatically bound to their corresponding entity properties using the standard binding suffix.
        /// </summary>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="postfix">A string that identifies the naming convention used to bind controls to the entity properties automatically.</param>
        protected void InitializeEntityForm ( IDataStoreBroker broker, string postfix )
        {
            // This is the postback path: the manager is restored from view state and no entity is
            // passed.
            InitializeEntityForm ( null, broker, postfix ) ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// </summary>
        /// <param name="appContext">The application context pointer that needs to be passed through for invocations to validation handlers.</param>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="entity">The Entity instance to be bound to the form.</param>
        protected void InitializeEntityForm ( object appContext, IDataStoreBroker broker, Entity entity )
        {
            // These are kept in fields for the button and change handlers later in the request.
            _appContext = appContext ;
            _broker = broker ;
            // Only one primary entity is registered, under the fixed "entityId" key.
            _formManager.AddEntity ( ENTITY_ID, entity ) ;
            _formManager.AddEntityControls ( this ) ;
            // Population happens before highlighting, so errors are marked against the values now
            // displayed.
            _formManager.PopulateControls ( ) ;
            _formManager.HighlightErrors ( appContext, ENTITY_ID ) ;
            // The manager has to survive round trips through view state, so it must be
            // serializable.
            ViewState.Add ( "_RetinaFormManager_", _formManager ) ;
            
            try
            {
                // A trial serialization makes a non-serializable manager fail during
                // initialization and not when page state is saved. The stream is discarded.
                BinaryFormatter formatter = new BinaryFormatter () ;
                MemoryStream stream = new MemoryStream () ;
                formatter.Serialize ( stream, _formManager ) ;
            }
            catch ( Exception )
            {
                throw;
            }

            // The populated values become the edit baseline that Cancel reverts to.
            _formManager.BeginEdit () ;
            // A new entity has not been stored yet, so deleting it does not apply.
            if ( entity.IsNew )
                DeleteBtn.Visible = false ;
        }

        /// <summary>
        /// This method allows the developer to set up an Entity form manager instance manually. This typically involves manipulation
        /// of controls by application code in the constructor of the derived Web Form.
        /// 
        /// If this method is called, controls will be automatically bound to their corresponding entity properties by looking for those controls
        /// whose names match the convention established in the 'postfix' argument.
        /// </summary>
        /// <param name="appContext">The application context pointer that needs to be passed through for invocations to validation handlers.</param>
        /// <param name="broker">The IDataStoreBroker instance that will be used by this form instance.</param>
        /// <param name="postfix">A string that identifies the naming convention used to bind controls to the entity properties automatically.</param>
        protected void InitializeEntityForm ( object appContext, IDataStoreBroker broker, string postfix )
        {
            // Change handlers are not persisted, so they have to be wired again on every postback.
            this.TagNamedControls ( postfix, this ) ;
            _appContext = appContext ;
            _broker = broker ;
            // This needs the manager stored on first load. If it is missing, the cast yields null
            // and the next call throws.
            _formManager = ViewState["_RetinaFormManager_"] as ControlManager ;
            _formManager.SetViewState ( ViewState ) ;
            _formManager.AddEntityControls ( this ) ;
        }

        /// <summary>
        /// This method will bind an individual control of the Web Form to a single property in the Entity instance.
        /// </summary>
        /// <param name="control">The web control instance to be used as input.</param>
        /// <param name="fieldName">The name of the entity value property to be bound to.</param>
        protected void TagControl ( Control control, string fieldName )
        {
            // All tags refer to the single "entityId" entity.
            ControlEntityTag entityTag = new ControlEntityTag ( ENTITY_ID, fieldName ) ;
            
            /* If this is a new field being bound, add it to the view state. Otherwise, update its old value. */
            ViewState.Add ( control.ID, entityTag ) ;

            // Only these four control types feed changes back into the entity.
            if ( control is TextBox )
                ((TextBox)control).TextChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is CheckBox )
                ((CheckBox) control).CheckedChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is DropDownList )
                ((DropDownList)control).SelectedIndexChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is Calendar )
                ((Calendar) control).SelectionChanged += new EventHandler ( SetEntityValue ) ;

            if ( control is TextBox )
                ((TextBox)control).Attributes.Add ( "onfocus", "this.select()" ) ;
        }

        /// <summary>
        /// This event handler will route to corresponding control instances when they fire an 'OnChange' event notification.
        /// </summary>
        /// <param name="sender">The web control that fired the event.</param>
        /// <param name="e">Infrastructural event arguments.</param>
        protected void SetEntityValue ( object sender, EventArgs e )
        {
            _formManager.SetEntityValue ( _appContext, (Control) sender ) ;
        }

        /// <summary>
        /// This method is a recursive one that runs through all the controls in the page instance and detects whether the control
        /// ID suffix corresponds with any of the pre-defined suffix. If it does, then the name of the control left after removing the
        /// suffix determines which entity and entity property it will be bound to.
        /// </summary>
        /// <param name="postfix">The prefix used to find controls to bind automatically.</param>
        /// <param name="control">The web control to operate on.</param>
        private void TagNamedControls ( string postfix, Control control )
        {
            // If the container control contains other controls then run this method on them, recursively.
            if ( control.HasControls ( ) )
            {
                // Run on child nodes first
                foreach ( Control child in control.Controls )
                    TagNamedControls ( postfix, child ) ;
            }
            else
                // If the ID of this control has a corresponding suffix, then bind it with its fields.
                if ( control.ID != null && control.ID.EndsWith ( postfix ) )
                {
                    // For example, with "_Bind", the ID "City_Bind" binds to the field "City".
                    string fieldName = control.ID.Substring ( 0, control.ID.Length - postfix.Length ) ;
                    TagControl ( control, fieldName ) ;
                }
        }

        private void HighlightText ( object sender, EventArgs e )
        {
            // The walk looks at parents and never at this Page itself, so it can run past the root
            // and throw.
            TextBox tb = ( TextBox ) sender ;
            Page page = null ;
            Control iterator = this ;
            while ( page == null )
            {
                if ( iterator.Parent is Page )
                    page = ( Page ) iterator.Parent;
                else
                    iterator = iterator.Parent ;
            }
            page.RegisterStartupScript ( tb.ID, 
                string.Format ( "document.all.{0}.select();", tb.ID ) ) ;
        }


        /// <summary>
        /// Creates the barebones required for a typical HTML page and initializes the class to manager the management
        /// of entity instance controls.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnInit ( System.EventArgs e )
        {

            // The load handler is attached before the load phase starts.
            Load += new EventHandler ( Page_Load ) ;
            // The page markup is built before base.OnInit, so the user controls are already inside
            // the HtmlForm when child init runs.
            BuildPage ( GenerateHtmlForm ( ) ) ;
            base.OnInit ( e ) ;
            // This is a fresh manager for first load. On postback it is replaced with the one from
            // view state.
            _formManager = new ControlManager () ;
            _formManager.SetViewState ( ViewState ) ;
        }

        /// <summary>
        /// This event handler coordinates the loading of child controls on the form. If this is the first time the form is loaded
        /// (not postback), it will automatically bind controls to their entity fields/properties and, unless user code handles the
        /// 'GetDataStoreInstance' event, store the IDataStoreBroker instance in the session. If this is postback, it will obtain the
        /// IDataStoreBroker instance from the 'GetDataStoreInstance' event or from the session. If neither is available, an
        /// exception is thrown.
        /// </summary>
        /// <param name="sender">Infrastructural event arguments.</param>
        /// <param name="e">Infrastructural event arguments.</param>
        private void Page_Load ( object sender, System.EventArgs e )
        {
            // The hand-off items and the session broker both need the current request context.
            if ( HttpContext.Current == null )
                throw new RetinaCriticalException ( "Entity web forms can only execute with a valid HttpContext." ) ;
            Page page = null;
            Control iterator = this ;
            while ( page == null )
            {
                // Unlike the user control, this walk starts at the page itself, so for a Page it
                // stops at once.
                if ( iterator is Page )
                    page = ( Page ) iterator;
                else
                    iterator = iterator.Parent ;
            }
            if ( !page.IsPostBack )
            {
                // StartEdit fills these items in the request that calls Server.Transfer. Opening
                // the page directly on first load throws here.
                IDataStoreBroker broker = HttpContext.Current.Items[ "_RetinaBroker_" ] as IDataStoreBroker ;
                if ( broker == null )
                    throw new RetinaCriticalException ( "Entity web forms can only be executed using an EntityFormManager instance. IDataStoreBroker instance not found." ) ;

                Entity entity = HttpContext.Current.Items["_RetinaEntity_"] as Entity ;
                if ( entity == null )
                    throw new RetinaCriticalException ( "Entity web forms can only be executed using an EntityFormManager instance. Entity instance information not found." ) ;
                
                InitializeEntityForm ( broker, entity, BindingSuffix ) ;
                // The session holds the broker only when the event will not supply one on
                // postback.
                if ( GetDataStoreInstance == null )
                {
                    if ( HttpContext.Current.Session == null )
                        throw new RetinaCriticalException ( "Session state not enabled. Please use the GetDataStoreInstance event to supply a IDataStoreBroker instance." ) ;
                    HttpContext.Current.Session.Add ( "_RetinaBroker_", broker ) ;
                }
            }
            else
            {
                IDataStoreBroker broker = null ;
                // The event handler wins over the session. If it returns null, the request is
                // rejected just below.
                if ( GetDataStoreInstance != null )
                    broker = GetDataStoreInstance ( ) ;
                else
                {
                    if ( HttpContext.Current.Session == null )
                        throw new RetinaCriticalException ( "Session state not enabled. Please use the GetDataStoreInstance event to supply a IDataStoreBroker instance." ) ;
                    broker = HttpContext.Current.Session["_RetinaBroker_"] as IDataStoreBroker ;
                }
                if ( broker == null )
                    throw new ArgumentNullException ( "broker" ) ;
                // On postback, no entity is passed; it comes back with the restored manager.
                InitializeEntityForm ( broker, BindingSuffix ) ;
            }
        }

        /// <summary>
        /// This method is an override hook in case the developer wants to overload the way the HTML form is built up.
        /// </summary>
        /// <param name="form">The HTML form to be built/rendered.</param>
		protected void BuildPage ( HtmlForm form )
		{
            // The opening markup is inserted at index 0 so that it renders before the form. The
            // title uses PageTitle as it stands at init time.
            this.Controls.AddAt ( 0, new LiteralControl (
                                     "\r\n            <html>" +
                                     "\r\n                <head>" +
                                     "\r\n                    <title>" + PageTitle + "</title>" +
                                     "\r\n                </head>" +
                                     "\r\n                <body>\r\n            "
                                     ) ) ;

            // This closes the page after the form, so the form is the only thing inside the body.
            this.Controls.Add ( form ) ;

            this.Controls.Add(new LiteralControl ( "</body></html>" )) ;
		}

        /// <summary>
        /// This method generates an HTML form and inserts new child controls such as the Save and Cancel buttons, and the status panel.
        /// It also copies any child controls found in the derived Web Form page into the HTML form, including any server-side scripting
        /// logic (e.g. validators).
        /// </summary>
        /// <returns>The HTML form instance that was generated by this method.</returns>
		private HtmlForm GenerateHtmlForm ()
		{
			// The server form wraps everything, so the buttons and the user's inputs post back
			// together.
			HtmlForm form = new HtmlForm();
            
            // Add any user-generated controls from derived page
            AddControlsFromDerivedPage ( form ) ;

            // Now add the buttons, etc.
            AddButtons ( form ) ;

            return form;

		}

        /// <summary>
        /// This method appends the Save, Cancel and Delete buttons as well as the status panel control into the form that
        /// is being generated. It also synchronizes their click event handlers to the local class instance.
        /// </summary>
        /// <param name="masterPage">The HTML form to which the buttons will be added.</param>
        private void AddButtons ( Control masterPage )
        {
            // Captions are read now, during OnInit, so derived pages must set them earlier, for
            // example in the constructor.
            SaveBtn = new Button();
            SaveBtn.Text = CaptionSaveBtn;
            SaveBtn.ID = "SaveBtn";
            
            CancelBtn = new Button();
            CancelBtn.Text = CaptionCancelBtn;
            CancelBtn.ID = "CancelBtn";
            
            DeleteBtn = new Button();
            DeleteBtn.Text = CaptionDeleteBtn;
            DeleteBtn.ID = "DeleteBtn";
            
            ButtonContainer = new Panel();
            ButtonContainer.ID = "ButtonContainer";
            
            StatusPanel = new Label();
            StatusPanel.ID = "StatusPanel";
            
            SaveBtn.Click += new EventHandler(SaveBtn_Click);
            CancelBtn.Click += new EventHandler(CancelBtn_Click);
            DeleteBtn.Click += new EventHandler(DeleteBtn_Click);

            // The render order is Save, Delete, Cancel, a spacer, and then the status text.
            ButtonContainer.Controls.Add (SaveBtn);
            ButtonContainer.Controls.Add (DeleteBtn);
            ButtonContainer.Controls.Add (CancelBtn);
            ButtonContainer.Controls.Add (new LiteralControl("<span>&nbsp;&nbsp;</span>"));
            ButtonContainer.Controls.Add (StatusPanel);
            
            masterPage.Controls.Add (ButtonContainer);
        }

        /// <summary>
        /// This method will basically transfer child controls from this instance of the Web Form into the HTML form that
        /// is being generated.
        /// </summary>
        /// <param name="masterPage">The HTML form to which child controls will be added.</param>
        private void AddControlsFromDerivedPage ( Control masterPage )
        {
            // The count is captured up front, and the control at index 0 is moved each time while
            // the collection shrinks.
            int count = this.Controls.Count;
            
            for (int i = 0; i < count; i++)
            {
                Control ctl = this.Controls[0];
                // Adding a control to another parent detaches it from this page's collection.
                masterPage.Controls.Add(ctl);
                this.Controls.Remove(ctl);
            }
        }

        /// <summary>
        /// This method will be called when the user clicks on the 'Save' button to persist the modified data.
        /// </summary>
        /// <param name="sender">Infrastructural event arguments.</param>
        /// <param name="e">Infrastructural event arguments.</param>
        protected virtual void SaveBtn_Click(object sender, EventArgs e)
        {
            // Errors already known to the form manager block the save before the broker is called.
            if ( _formManager.HasErrors ( _appContext ) )
            {
                StatusPanel.Text = MessageError;
                return;
            }
            try
            {
                /* Get a handle to all the entities being modified in this form. */
                Entity[] entities = _formManager.GetEntities () ;

                /* Get a persistence edit transactional script wrapper. */
                ITxnScript persistenceTxn = new PersistEntitiesTxnScript ( entities ) ;

                // On failure, the code below is skipped, so the edit baseline and the Result value
                // do not change.
                _broker.ExecuteTxnScript ( _appContext, persistenceTxn ) ;

                /* If changes were successfully committed, start the form manager's edit process so that any subsequent
                 * changes can be identified to the user. */
                _formManager.BeginEdit () ;
                // The saved values become the new Cancel baseline.
                _result = EntityFormResult.Saved ;

                /* Set the status message indicating changes were saved. */
                if ( entities.Length == 1 )
                    StatusPanel.Text =
                        string.Format ( MessageEntitySaved, entities[0].GetType ().Name ) ;
                else
                    StatusPanel.Text = MessageAllEntitiesSaved ;
                
                /* Hide the Save button and change the name of the Cancel button, since the '
                 * Cancel button will now be used for 'Back'. */
                SaveBtn.Visible = false ;
                // Cancel now acts as Back until the page is rebuilt.
                CancelBtn.Text = CaptionBackBtn ;

            }
            catch ( ValidationException validationErr )
            {
                // Validation messages are appended one per line. An empty error list shows the
                // generic message.
                if ( validationErr.Errors != null && validationErr.Errors.Length > 0 )
                {
                    foreach ( ValidationError err in validationErr.Errors )
                    {
                        StatusPanel.Text += err.Message ;
                        StatusPanel.Text += "<br>" ;
                    }
                }
                else
                    StatusPanel.Text = MessageError;
            }
            catch ( Exception err )
            {
                    // An inner exception's message replaces the outer message.
                    StatusPanel.Text = err.Message ;
                    if ( err.InnerException != null )
                        StatusPanel.Text = err.InnerException.Message ;
            }
        }

        /// <summary>
        /// This method will be called when the user clicks on the 'Cancel' button to cancel the loaded form.
        /// </summary>
        /// <param name="sender">Infrastructural event arguments.</param>
        /// <param name="e">Infrastructural event arguments.</param>
        protected virtual void CancelBtn_Click(object sender, EventArgs e)
        {
            /* Cancel current edit activity to revert all values in control to their pre-edit state. This is so that the form now
             * has a stateful awareness of the current edit point, and any additional changes can be reverted back to this point. */
            if ( _formManager.IsDirty () )
                _formManager.CancelEdit () ;
        }

        /// <summary>
        /// This method will be called when the user clicks on the 'Delete' button to delete the managed data.
        /// </summary>
        /// <param name="sender">Infrastructural event arguments.</param>
        /// <param name="e">Infrastructural event arguments.</param>
        protected virtual void DeleteBtn_Click(object sender, EventArgs e)
        {
            // The same error gate as Save applies to deleting.
            if ( _formManager.HasErrors ( _appContext ) )
            {
                StatusPanel.Text = MessageError;
                return;
            }

            /* Get a handle to all the entities being modified in this form. */
            Entity[] entities = _formManager.GetEntities () ;

            /* Get a delete transactional script wrapper. */
            ITxnScript deleteTxn = new DeleteEntitiesTxnScript ( entities ) ;

            // Broker failures are not caught here, so they propagate to the page.
            _broker.ExecuteTxnScript ( _appContext, deleteTxn ) ;

            // Delete also reports Saved, so Result does not distinguish the two actions.
            _result = EntityFormResult.Saved ;

            /* Set the status message indicating the entities were deleted. */
            if ( entities.Length == 1 )
                StatusPanel.Text =
                    string.Format ( MessageEntityDeleted, entities[0].GetType ().Name ) ;
            else
                StatusPanel.Text = MessageAllEntitiesDeleted ;
            
            /* Hide the Save and Delete buttons and change the name of the Cancel button, since the '
             * Cancel button will now be used for 'Back'. */
            SaveBtn.Visible = false ;
            // The entity is gone from the store, so Save and Delete are both hidden.
            DeleteBtn.Visible = false ;
            CancelBtn.Text = CaptionBackBtn ;
        }
    }
}
