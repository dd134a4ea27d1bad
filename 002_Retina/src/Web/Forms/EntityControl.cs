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
    /// EntityControl generates a panel that enables editing values of an Entity
    /// instance and persist them back to their store.
    /// </summary>
	public class EntityControl : UserControl
	{
        /// <summary>
        /// Delegate for the 'GetDataStoreInstance' event that is raised as the page loads as an indicator that no
        /// IDataStoreBroker instance is available. User code needs to supply a valid broker in order for the form
        /// to be able to load and persist its data.
        /// </summary>
        /// <returns>A valid IDataStoreBroker instance to be used by the Entity web form.</returns>
        public delegate IDataStoreBroker GetDataStoreDelegate();
        /// <summary>
        /// Called when the 'GetDataStoreInstance' event is raised as the page loads as an indicator that no
        /// IDataStoreBroker instance is available. User code needs to supply a valid broker in order for the form
        /// to be able to load and persist its data. An IDataStoreBroker instance is needed to fetch additional
        /// information for the controls or to persist the data. It can be passed manually by the developer to the
        /// InitializeEntityForm method after the form instance has been initialized, or the developer can adorn
        /// the control creation and load logic to retrieve a new instance of the broker.
        /// </summary>
        public event GetDataStoreDelegate GetDataStoreInstance;
        /// <summary>
        /// The only valid value for the 'entityId' parameter. It points to the primary entity being modified using this class.
        /// </summary>
        private const  string  ENTITY_ID = "entityId" ;

        #region web control members

        /// <summary>
        /// Clicking this button will persist the data modified using this class and its corresponding controls.
        /// </summary>
        protected System.Web.UI.WebControls.Button SaveBtn;
        /// <summary>
        /// Clicking this button will close the current form and return focus to the previous one.
        /// </summary>
        protected System.Web.UI.WebControls.Button CancelBtn;
        /// <summary>
        /// Clicking this button will delete the data managed using this class. If the entity is new, this button
        /// will be hidden since it is irrelevant.
        /// </summary>
        protected System.Web.UI.WebControls.Button DeleteBtn;
        /// <summary>
        /// This panel is a placeholder for status messages, such as errors that might occur while attempting
        /// to validate before saving the entity.
        /// </summary>
        protected System.Web.UI.WebControls.Label StatusPanel;
        /// <summary>
        /// Container panel for the Save, Delete and Cancel buttons.
        /// </summary>
        protected System.Web.UI.WebControls.Panel ButtonContainer;
        #endregion

        #region private members

        /// <summary>
        /// The default message to be displayed to the user if the form manager's HasErrors method returns true
        /// when attempting to save changes.
        /// </summary>
        protected  string  MessageError  = "Please correct errors before persisting." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was saved.
        /// </summary>
        protected  string  MessageAllEntitiesSaved  = "All entities saved." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was saved.
        /// </summary>
        protected  string  MessageEntitySaved  = "{0} saved." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was deleted.
        /// </summary>
        protected  string  MessageAllEntitiesDeleted = "All entities deleted." ;
        /// <summary>
        /// The default message to be displayed to the user when the entity was deleted.
        /// </summary>
        protected  string  MessageEntityDeleted = "{0} deleted." ;
        /// <summary>
        /// The default suffix a control needs to have for it to be automatically bound to a corresponding 
        /// entity property.
        /// </summary>
        protected  string  BindingSuffix = "_Bind" ;
        /// <summary>
        /// The default caption for the Save button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected  string  CaptionSaveBtn  = "Save" ;
        /// <summary>
        /// The default caption for the Cancel button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected  string  CaptionCancelBtn  = "Cancel" ;
        /// <summary>
        /// The default caption for the Delete button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected  string  CaptionDeleteBtn  = "Delete" ;
        /// <summary>
        /// The default caption for the Back button. Can be overridden in a derived forms constructor.
        /// </summary>
        protected  string  CaptionBackBtn  = "Back" ;

        /// <summary>
        /// Contains the indicator as to whether the user saved the a modified entity after the form
        /// was loaded, or whether the user cancelled out of the form before saving.
        /// </summary>
        private  EntityFormResult  _result  = EntityFormResult.Cancelled ;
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
        /// Returns the form manager that binds the controls of this instance to their corresponding entity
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

        public  Entity GetEntity ()
        {
            // Looks up the entity registered under the fixed "entityId" key during first-load
            // initialization. On postback it returns whatever the form manager restored from view
            // state.
            return (Entity) _formManager.GetEntity ( ENTITY_ID ) ;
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
            // Passes a null application context, so validation handlers and the broker get null as
            // their context.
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
            // Passes a null context. Controls are not tagged here, so only controls tagged earlier
            // or already recorded in view state get bound.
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
            // Each control is bound to the entity property that has the same name as its ID. A
            // control with a null ID cannot be recorded in view state.
            for ( int i = 0 ; i < entityValueControls.Length ; i++ )
            {
                Control control = entityValueControls[i] ;
                this.TagControl ( control, control.ID ) ;
            }
            // Tagging has to finish before the three-argument overload runs, because
            // AddEntityControls picks up the controls tagged here.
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
            // Tagging comes before initialization so the form manager sees every suffixed control
            // when it collects entity controls.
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
            // This is the postback path: no entity is passed, and the form manager is rebuilt from
            // view state instead.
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
            // The context and broker are kept in fields because the button handlers and change
            // handlers use them later in the same request.
            _appContext = appContext ;
            _broker = broker ;
            // Everything else looks the entity up by the single "entityId" key, so only one
            // primary entity is registered per form.
            _formManager.AddEntity ( ENTITY_ID, entity ) ;
            _formManager.AddEntityControls ( this ) ;
            // Controls are filled from the entity before errors are highlighted, so the
            // highlighting applies to the values now shown.
            _formManager.PopulateControls ( ) ;
            _formManager.HighlightErrors ( appContext, ENTITY_ID ) ;
            // The manager is stored in view state so that postbacks can restore it. It must be
            // serializable for page state to save.
            ViewState.Add ( "_RetinaFormManager_", _formManager ) ;
            
            try
            {
                // A trial serialization into a throwaway stream is done so that a manager that
                // cannot be serialized fails here, during load, and not later when the page saves
                // its state. The bytes are discarded.
                BinaryFormatter formatter = new BinaryFormatter () ;
                MemoryStream stream = new MemoryStream () ;
                formatter.Serialize ( stream, _formManager ) ;
            }
            catch ( Exception )
            {
                // The exception is rethrown unchanged, so callers see the original serialization
                // error.
                throw;
            }

            // BeginEdit comes after the store into view state and after population. It marks the
            // populated values as the point that Cancel reverts to.
            _formManager.BeginEdit () ;
            // A new entity has nothing stored yet to delete, so the Delete button is hidden.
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
            // Handlers have to be rewired on every request, because event subscriptions are not
            // kept across postbacks.
            this.TagNamedControls ( postfix, this ) ;
            _appContext = appContext ;
            _broker = broker ;
            // This depends on a first load having stored the manager in view state. If it is
            // absent, the cast yields null and the next line throws.
            _formManager = ViewState["_RetinaFormManager_"] as ControlManager ;
            // The restored manager is pointed at this request's ViewState and no longer at the one
            // it was serialized with.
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
            // Every tag points at the same "entityId" entity. Only the field name varies.
            ControlEntityTag entityTag = new ControlEntityTag ( ENTITY_ID, fieldName ) ;
            
            /* If this is a new field being bound, add it to the view state. Otherwise, update its old value. */
            ViewState.Add ( control.ID, entityTag ) ;

            // Only these four control types push edits into the entity. Other tagged controls are
            // recorded but never raise SetEntityValue.
            if ( control is TextBox )
                ((TextBox)control).TextChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is CheckBox )
                ((CheckBox)control).CheckedChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is DropDownList )
                ((DropDownList)control).SelectedIndexChanged += new EventHandler ( SetEntityValue ) ;
            if ( control is Calendar )
                ((Calendar) control).SelectionChanged += new EventHandler ( SetEntityValue ) ;

            // Selecting the text on focus lets the user overwrite a field by typing straight away.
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
            // The sender must be a tagged control; the form manager resolves the field from its
            // tag.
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
                    // For example, with the suffix "_Bind", the ID "Name_Bind" binds to the field
                    // "Name". An ID that is exactly the suffix gives an empty field name.
                    string fieldName = control.ID.Substring ( 0, control.ID.Length - postfix.Length ) ;
                    TagControl ( control, fieldName ) ;
                }
        }

        private void HighlightText ( object sender, EventArgs e )
        {
            // This walks up the parent chain until it finds the Page. It will throw if the control
            // is not inside a page.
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
            // The startup script is keyed by the textbox ID, so registering the same textbox twice
            // adds the script only once.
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

            // Page_Load is hooked here, before the load phase, so that it runs during the standard
            // load event.
            Load += new EventHandler ( Page_Load ) ;
            // The container is built before base.OnInit, so the user's controls are moved into the
            // container before the child init events run.
            BuildPage ( GenerateControlContainer ( ) ) ;
            base.OnInit ( e ) ;
            // A fresh manager is created for every request. On postback it is later replaced by
            // the one restored from view state.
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
            // Both the first-load hand-off through HttpContext.Items and the session-held broker
            // need a live request context.
            if ( HttpContext.Current == null )
                throw new RetinaCriticalException ( "Entity web forms can only execute with a valid HttpContext." ) ;
            Page page = null;
            // The walk starts at this control's parent, because a user control is never the Page
            // itself.
            Control iterator = this ;
            while ( page == null )
            {
                if ( iterator.Parent is Page )
                    page = ( Page ) iterator.Parent;
                else
                    iterator = iterator.Parent ;
            }
            if ( !page.IsPostBack )
            {
                // These items are placed there by EntityFormManager.StartEdit before
                // Server.Transfer. They live only for the current request, so a direct request
                // without that hand-off fails here.
                IDataStoreBroker broker = HttpContext.Current.Items[ "_RetinaBroker_" ] as IDataStoreBroker ;
                if ( broker == null )
                    throw new RetinaCriticalException ( "Entity web forms can only be executed using an EntityFormManager instance. IDataStoreBroker instance not found." ) ;

                Entity entity = HttpContext.Current.Items["_RetinaEntity_"] as Entity ;
                if ( entity == null )
                    throw new RetinaCriticalException ( "Entity web forms can only be executed using an EntityFormManager instance. Entity instance information not found." ) ;
                
                // The first-load overload tags the suffixed controls and registers the entity, and
                // it also stores the manager in view state.
                InitializeEntityForm ( broker, entity, BindingSuffix ) ;
                // The broker is kept in session only when no event handler can supply it on later
                // postbacks.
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
                // A subscribed handler takes precedence over the session. If the handler returns
                // null, the request fails below.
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
                // On postback the entity comes back through the manager restored from view state,
                // not from HttpContext.Items.
                InitializeEntityForm ( broker, BindingSuffix ) ;
            }
        }

        /// <summary>
        /// This method is an override hook in case the developer wants to overload the way the control is built up.
        /// </summary>
        /// <param name="container">The container control to be added to this instance.</param>
		protected void BuildPage ( Control container )
		{
            // The generated container becomes the only top-level child of this control, because
            // all existing children were moved into it.
            this.Controls.Add ( container ) ;
		}

        /// <summary>
        /// This method generates a container panel and inserts new child controls such as the Save and Cancel buttons, and the status panel.
        /// It also copies any child controls found in the derived control into the container, including any server-side scripting
        /// logic (e.g. validators).
        /// </summary>
        /// <returns>The container panel that was generated by this method.</returns>
		private Control GenerateControlContainer ()
		{
            // The user's own controls go in first, so the buttons and status label render after
            // them.
            Panel container = new Panel () ;

            // Add any user-generated controls from derived page
            AddControlsFromDerivedPage ( container ) ;

            // Now add the buttons, etc.
            AddButtons ( container ) ;

            return container ;
		}

        /// <summary>
        /// This method appends the Save, Cancel and Delete buttons as well as the status panel control into the container that
        /// is being generated. It also synchronizes their click event handlers to the local class instance.
        /// </summary>
        /// <param name="container">The container to which the buttons will be added.</param>
        private void AddButtons ( Control container )
        {
            // Captions are read at init time, so derived classes must set the Caption fields
            // before OnInit, for example in their constructor.
            SaveBtn = new Button() ;
            SaveBtn.Text = this.CaptionSaveBtn ;
            SaveBtn.ID = "SaveBtn" ;
            
            CancelBtn = new Button() ;
            CancelBtn.Text = this.CaptionCancelBtn ;
            CancelBtn.ID = "CancelBtn" ;
            
            DeleteBtn = new Button() ;
            DeleteBtn.Text = this.CaptionDeleteBtn ;
            DeleteBtn.ID = "DeleteBtn" ;
            
            ButtonContainer = new Panel() ;
            ButtonContainer.ID = "ButtonContainer" ;
            
            StatusPanel = new Label() ;
            StatusPanel.ID = "StatusPanel" ;
            
            // The buttons are recreated on every request, so click handlers are wired again each
            // time before postback events fire.
            SaveBtn.Click += new EventHandler(SaveBtn_Click) ;
            CancelBtn.Click += new EventHandler(CancelBtn_Click) ;
            DeleteBtn.Click += new EventHandler(DeleteBtn_Click) ;

            // The order here sets the render order: Save, Delete, Cancel, a spacer, and then the
            // status text.
            ButtonContainer.Controls.Add (SaveBtn);
            ButtonContainer.Controls.Add (DeleteBtn);
            ButtonContainer.Controls.Add (CancelBtn);
            ButtonContainer.Controls.Add (new LiteralControl("<span>&nbsp;&nbsp;</span>"));
            ButtonContainer.Controls.Add (StatusPanel);
            
            container.Controls.Add (ButtonContainer);
        }

        /// <summary>
        /// This method transfers child controls from this instance into the container that is being generated.
        /// </summary>
        /// <param name="container">The container to which child controls will be added.</param>
        private void AddControlsFromDerivedPage ( Control container )
        {
            // The count is captured first because each move removes the control from this
            // collection.
            int count = this.Controls.Count;
            
            for (int i = 0; i < count; i++)
            {
                // Because the child collection is dynamic, have to keep inserting the first element out
                // of the collection into the form's collection since it will go away from the former.
                Control ctl = this.Controls[0];
                // Adding a control to a new parent already detaches it from this collection, so
                // the Remove call that follows is a no-op on the emptied slot. Index 0 always
                // points at the next control to move.
                container.Controls.Add(ctl);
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
            // Errors already known to the form manager stop the save before the broker is called.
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

                // If this throws, BeginEdit and the Saved result below are skipped, so the form
                // stays in its editable state.
                _broker.ExecuteTxnScript ( _appContext, persistenceTxn ) ;

                /* If changes were successfully committed, start the form manager's edit process so that any subsequent
                 * changes can be identified to the user. */
                _formManager.BeginEdit () ;
                // After a successful save, BeginEdit resets the revert point to the saved values.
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
                // After saving, Cancel serves as the Back button; Save stays hidden until the page
                // is rebuilt.
                CancelBtn.Text = CaptionBackBtn ;

            }
            catch ( ValidationException validationErr )
            {
                // Messages are appended to the status text, each followed by a line break. An
                // exception with no errors falls back to the generic message.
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
                    // When there is an inner exception, its message replaces the outer one, so
                    // only one message is shown.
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
            // The same error gate as Save is used, so a form with invalid input cannot delete
            // either.
            if ( _formManager.HasErrors ( _appContext ) )
            {
                StatusPanel.Text = MessageError;
                return;
            }

            /* Get a handle to all the entities being modified in this form. */
            Entity[] entities = _formManager.GetEntities () ;

            /* Get a delete transactional script wrapper. */
            ITxnScript deleteTxn = new DeleteEntitiesTxnScript ( entities ) ;

            // There is no try/catch here, so a broker failure propagates to the page instead of
            // appearing in StatusPanel.
            _broker.ExecuteTxnScript ( _appContext, deleteTxn ) ;

            // A delete also reports Saved, so callers cannot tell a save from a delete by Result
            // alone.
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
            // Both actions are hidden because the entity no longer exists in the store.
            DeleteBtn.Visible = false ;
            CancelBtn.Text = CaptionBackBtn ;
        }
    }
}
