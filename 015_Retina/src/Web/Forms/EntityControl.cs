/*
 * Turns a user control into an edit form for one entity. At Init it moves the derived control's
 * own children into a new Panel, appends Save, Delete and Cancel buttons plus a status label, and
 * creates a ControlManager. On first load, Page_Load takes the broker and entity from
 * HttpContext.Items, tags each leaf control whose ID ends in BindingSuffix, fills the controls and
 * stores the manager in view state. On postback it restores that manager and gets the broker from
 * the GetDataStoreInstance event or from Session. Change events on tagged controls push values
 * into the manager, and the button handlers persist, delete or revert its entities through the
 * broker.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Retina.Utility;

namespace Retina.Web.Forms
{
	public class EntityControl : UserControl
	{

		#region Fields

		/// <summary>
		/// Single key under which the entity is registered with the manager and which every
		/// ControlEntityTag names, so tags and entity stay matched.
		/// </summary>
		private const string ENTITY_ID = "entityId";

		protected string MessageError = "Please correct errors before persisting.";
		protected string MessageAllEntitiesSaved = "All entities saved.";
		protected string MessageEntitySaved = "{0} saved.";
		protected string MessageAllEntitiesDeleted = "All entities deleted.";
		protected string MessageEntityDeleted = "{0} deleted.";

		// Configurable
		protected string BindingSuffix = "_Bind";
		/// <summary>
		/// Captions are copied onto the buttons when AddButtons runs during OnInit. A derived
		/// control must change them before then, for example in its constructor; later changes do
		/// not reach the buttons.
		/// </summary>
		protected string CaptionSaveBtn = "Save";
		protected string CaptionCancelBtn = "Cancel";
		protected string CaptionDeleteBtn = "Delete";
		protected string CaptionBackBtn = "Back";

		/// <summary>
		/// Starts as Cancelled and becomes Saved only after a save or delete handler completes its
		/// broker call.
		/// </summary>
		private EntityFormResult _result = EntityFormResult.Cancelled;

		/// <summary>
		/// Created in AddButtons during OnInit, so these references are null before Init has run.
		/// </summary>
		protected Button SaveBtn;
		protected Button CancelBtn;
		protected Button DeleteBtn;
		protected Label StatusPanel;
		protected Panel ButtonContainer;

		/// <summary>
		/// Set by every InitializeEntityForm path. Page_Load always goes through overloads that
		/// pass null, so manager and broker calls get null unless a derived control initializes
		/// with its own context.
		/// </summary>
		private object _appContext;
		private IDataStoreBroker _broker;
		private ControlManager _formManager;

		#endregion

		#region Events

		/// <summary>
		/// Signature for supplying a broker on postback. When the event has a subscriber, Page_Load
		/// calls it instead of reading Session, and on first load it skips storing the broker in
		/// Session.
		/// </summary>
		public delegate IDataStoreBroker GetDataStoreDelegate();
        private GetDataStoreDelegate _delegate;
		/// <summary>
		/// Add and remove lock on this instance, so concurrent subscriptions do not lose each
		/// other's changes to the combined delegate. With several subscribers, invoking it returns
		/// the last subscriber's broker.
		/// </summary>
		public event GetDataStoreDelegate GetDataStoreInstance
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_delegate += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_delegate -= value;
			}
		}

		#endregion

		#region Properties

		public ControlManager ControlManager
		{
			get
			{
				return _formManager;
			}
		}

		public EntityFormResult Result
		{
			get
			{
				return _result;
			}
		}

		#endregion

		/// <summary>
		/// Returns the entity registered under ENTITY_ID in the current manager, which on postback
		/// is the instance restored from view state.
		/// </summary>
		public Entity GetEntity()
		{
			return _formManager.GetEntity(ENTITY_ID);
		}


		#region Protected Initializer Methods

		protected IDataStoreBroker Broker
		{
			get
			{
				return _broker;
			}
		}

		/// <summary>
		/// These convenience overloads fill in a null application context and forward. The
		/// Control[] form tags the given controls by ID, while the postfix forms tag by naming
		/// convention before reaching the core initializer.
		/// </summary>
		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity, Control[] entityValueControls)
		{
			InitializeEntityForm(null, broker, entity, entityValueControls);
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity)
		{
			InitializeEntityForm(null, broker, entity);
		}

		/// <summary>
		/// Each control's ID is used unchanged as the entity field name, so IDs must match field
		/// names exactly.
		/// </summary>
		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity, Control[] entityValueControls)
		{
			foreach (Control control in entityValueControls)
			{
				TagControl(control, control.ID);
			}
			InitializeEntityForm(appContext, broker, entity);
		}

		/// <summary>
		/// Tags are written into view state before the core initializer runs, so they are already
		/// present when the manager is handed this control.
		/// </summary>
		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity, string postfix)
		{
			TagNamedControls(postfix, this);
			InitializeEntityForm(appContext, broker, entity);
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity, string postfix)
		{
			InitializeEntityForm(null, broker, entity, postfix);
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, string postfix)
		{
			InitializeEntityForm(null, broker, postfix);
		}

		#endregion

		#region FormProcessing Methods

		/// <summary>
		/// First-load setup. The entity is registered before controls are added and populated, and
		/// the populated manager is stored in view state before BeginEdit is called.
		/// </summary>
		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity)
		{
			_appContext = appContext;
			_broker = broker;
			_formManager.AddEntity(ENTITY_ID, entity);
			_formManager.AddEntityControls(this);
			_formManager.PopulateControls();
			_formManager.HighlightErrors(appContext, ENTITY_ID);

			// Put the form manager into view state so that we don't have to keep setting up the control mappings every page hit
			this.ViewState.Add("_RetinaFormManager_", _formManager);
			// Serializes the manager into a scratch stream, so a manager that cannot be
			// binary-serialized throws here during setup; the exception is rethrown unchanged.
			try
			{
				BinaryFormatter formatter = new BinaryFormatter();
				System.IO.MemoryStream ms = new System.IO.MemoryStream();
				formatter.Serialize(ms, _formManager);
			}
			catch (Exception e)
			{
				string msg = e.Message;
				throw;
			}

			_formManager.BeginEdit();

			// A new entity has no stored record to remove, so the Delete button is hidden for it.
			if (entity.IsNew == true)
			{
				DeleteBtn.Visible = false;
			}
		}

		/// <summary>
		/// Postback setup. Controls are re-tagged because the event subscriptions made in
		/// TagControl last only for the current request. The fresh manager from OnInit is then
		/// replaced with the one saved in view state, which ASP.NET has already loaded by the time
		/// Load runs.
		/// </summary>
		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, string postfix)
		{
			TagNamedControls(postfix, this);

			_appContext = appContext;
			_broker = broker;
			_formManager = this.ViewState["_RetinaFormManager_"] as ControlManager;
			_formManager.SetViewState(this.ViewState);
			_formManager.AddEntityControls(this);
		}

		#endregion

		#region Control Maintenance Methods

		/// <summary>
		/// Records which entity field a control edits by storing a ControlEntityTag in view state
		/// under the control's ID, then subscribes SetEntityValue to the control's change event.
		/// Only TextBox, CheckBox, DropDownList and Calendar get a handler, and two controls with
		/// the same ID share one view-state key.
		/// </summary>
		protected void TagControl(Control control, string fieldName)
		{
			ControlEntityTag tag = new ControlEntityTag(ENTITY_ID, fieldName);
			this.ViewState.Add(control.ID, tag);

			if (control is TextBox)
                ((TextBox)control).TextChanged += SetEntityValue;
			if (control is CheckBox)
                ((CheckBox)control).CheckedChanged += SetEntityValue;
			if (control is DropDownList)
                ((DropDownList)control).SelectedIndexChanged += SetEntityValue;
			if (control is Calendar)
                ((Calendar)control).SelectionChanged += SetEntityValue;

			// Selects all of a text box's content when it gains focus in the browser.
			if (control is TextBox)
				((TextBox)control).Attributes.Add("onfocus", "this.select()");
		}

		/// <summary>
		/// Runs during postback event processing, after Page_Load, so _formManager is already the
		/// restored instance.
		/// </summary>
		protected void SetEntityValue(object sender, EventArgs e)
		{
			_formManager.SetEntityValue(_appContext, (Control)sender);
		}

		/// <summary>
		/// Depth-first walk that tags only leaf controls; a control with children is never tagged
		/// itself. For example, with postfix "_Bind" a leaf with ID "Name_Bind" is tagged for field
		/// "Name", while an ID of "Name" or a null ID is skipped. An empty postfix matches every
		/// leaf that has an ID.
		/// </summary>
		private void TagNamedControls(string postfix, Control control)
		{
			string fieldName;
			if (control.HasControls())
			{
				foreach (Control c in control.Controls)
				{
					TagNamedControls(postfix, c);
				}
			}
			else
			{
				if (control.ID != null && control.ID.EndsWith(postfix))
				{
					fieldName = control.ID.Substring(0, control.ID.Length - postfix.Length);
					TagControl(control, fieldName);
				}
			}
		}

		#endregion

		#region TextBox Methods

		private void HighlightText(object sender, EventArgs e)
		{
			TextBox myTextBox = (TextBox)sender;

			// Need to find reference to form so that we can register startup script
			Page parentPage = null;
            Control control = this;
            while (parentPage == null)
			{
				if (control.Parent is Page)
				{
					parentPage = (Page)control.Parent;
				}
				else
				{
					control = control.Parent;
				}
			}

			this.Page.ClientScript.RegisterStartupScript(typeof(EntityControl), myTextBox.ID, "document.all." + myTextBox.ID + ".select();");
		}

		#endregion

		#region Event Maintenance

		// Set up default page events when the form object is made
		protected override void OnInit(EventArgs e)
		{
            // When the this is loaded, do the following:
            this.Load += Page_Load;

			// Build the entity form for display
			BuildPage(GenerateControlContainer());

			// Call the base to support event bubbling
			base.OnInit(e);

			// Create new form manager and give it the view state
			_formManager = new ControlManager();
			// This manager serves the first load; on postback Page_Load swaps it for the instance
			// saved in view state.
			_formManager.SetViewState(this.ViewState);
		}

		// Set up the entity form on first load, or restore it on postback.
		// This event happens before any of the control events are fired.
		private void Page_Load(object sender, EventArgs e)
		{
            // The HttpContext.Items and Session lookups below need a live request context.
            if (HttpContext.Current == null)
			{
				throw new RetinaCriticalException("Entity web forms can only execute with a valid HttpContext.");
			}

            // Find the page that holds this control
            Page parentPage = null;
            // Walks up Parent links until it reaches the hosting Page, whose IsPostBack selects
            // between first-load and postback setup.
            Control control = this;
            while (parentPage == null)
            {
                if (control.Parent is Page)
                {
                    parentPage = (Page)control.Parent;
                }
                else
                {
                    control = control.Parent;
                }
            }

            // On first load, EntityFormManager.StartEdit must already have put the broker and
            // entity into HttpContext.Items for this request, or Page_Load throws. Binding uses
            // BindingSuffix, so a derived control must set the suffix before Load.
            if (parentPage.IsPostBack == false)
			{
				IDataStoreBroker broker = HttpContext.Current.Items["_RetinaBroker_"] as IDataStoreBroker;
				if (broker == null)
				{
					throw new RetinaCriticalException("Entity web forms can only be executed using an EntityFormManager instance. IDataStoreBroker instance not found.");
				}

				Entity entity = HttpContext.Current.Items["_RetinaEntity_"] as Entity;
				if (entity == null)
				{
					throw new RetinaCriticalException("Entity web forms can only be executed using an EntityFormManager instance. Entity instance information not found.");
				}

				InitializeEntityForm(broker, entity, BindingSuffix);

				// Without a GetDataStoreInstance subscriber, the broker is kept in Session so the
				// postback branch can recover it, and session state must be enabled.
				if (_delegate == null)
				{
					if (HttpContext.Current.Session == null)
					{
						throw new RetinaCriticalException("Session state not enabled. Please use the GetDataStoreInstance event to supply a IDataStoreBroker instance.");
					}
					HttpContext.Current.Session.Add("_RetinaBroker_", broker);
				}
			}
			else
			{
				// On postback an event subscriber takes precedence over Session. A null broker
				// from either source ends the request with ArgumentNullException.
				IDataStoreBroker broker = null;
				if (_delegate != null)
				{
					broker = _delegate();
				}
				else
				{
					if (HttpContext.Current.Session == null)
					{
						throw new RetinaCriticalException("Session state not enabled. Please use the GetDataStoreInstance event to supply a IDataStoreBroker instance.");
					}
					broker = HttpContext.Current.Session["_RetinaBroker_"] as IDataStoreBroker;
				}

				if (broker == null)
				{
					throw new ArgumentNullException("broker");
				}

				InitializeEntityForm(broker, BindingSuffix);
			}
		}

		#endregion


		#region Helper Methods for Building the Page at Runtime

		/// <summary>
		/// The container holds the moved children followed by the button bar, and becomes this
		/// control's only child because the children were moved out first.
		/// </summary>
		protected void BuildPage(Control container)
		{
			// Add the container to this control
			this.Controls.Add(container);
		}

		/// <summary>
		/// The derived control's children are moved before the buttons are appended, so the button
		/// bar ends up after the form fields.
		/// </summary>
		private Control GenerateControlContainer()
		{
			// Create instance of the new form that will be added to the base form
			Panel container = new Panel();

			// Add controls from this page
			AddControlsFromDerivedPage(container);
			AddButtons(container);

			return container;
		}

		/// <summary>
		/// Builds the button bar in the order Save, Delete, Cancel, spacer, status label. The fixed
		/// IDs keep each button identifiable across postbacks, so its Click reaches the handler
		/// wired here.
		/// </summary>
		private void AddButtons(Control container)
		{
			// Create standard buttons to be added to the form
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

			// Associate event handlers with the new buttons
            SaveBtn.Click += SaveBtn_Click;
            CancelBtn.Click += CancelBtn_Click;
            DeleteBtn.Click += DeleteBtn_Click;

			ButtonContainer.Controls.Add(SaveBtn);
			ButtonContainer.Controls.Add(DeleteBtn);
			ButtonContainer.Controls.Add(CancelBtn);
			ButtonContainer.Controls.Add(new LiteralControl("<span>&nbsp;&nbsp;</span>"));
			ButtonContainer.Controls.Add(StatusPanel);

			container.Controls.Add(ButtonContainer);
		}


		/// <summary>
		/// For example, with three children the count 3 is read before the loop. Each pass moves
		/// whatever is now at index 0, so all three move in their original order.
		/// </summary>
		private void AddControlsFromDerivedPage(Control container)
		{

			int numControls = this.Controls.Count;
			// Move each control of this page into the container,
			// always taking the first one since it is removed afterwards
			for (int i=0; i < numControls; i++)
			{
				Control control = this.Controls[0];
				container.Controls.Add(control);
				this.Controls.Remove(control);
			}
		}
		#endregion

		#region Event Handlers


		// Button Handlers
		protected virtual void SaveBtn_Click(object sender, EventArgs e)
		{

			// Errors already known to the manager stop the save before any broker call.
			if (_formManager.HasErrors(_appContext))
			{
				StatusPanel.Text = MessageError;
				return;
			}

			try
			{
				// All entities in the manager are persisted through one transaction script.
				// BeginEdit is called again only after the broker call returns without throwing.
				Entity[] entities = _formManager.GetEntities();
				ITxnScript save = new PersistEntitiesTxnScript(entities);
				_broker.ExecuteTxnScript(_appContext, save);

				_formManager.BeginEdit();
				_result = EntityFormResult.Saved;

				// For example, one saved entity of type Order shows "Order saved."; zero or
				// several entities show the generic message.
				if (entities.Length == 1)
				{
					StatusPanel.Text = String.Format(MessageEntitySaved, entities[0].GetType().Name);
				}
				else
				{
					StatusPanel.Text = MessageAllEntitiesSaved;
				}

				SaveBtn.Visible = false;
				CancelBtn.Text = CaptionBackBtn;
			}
			catch (ValidationException vex)
			{
				// Each validation message is appended to whatever the label already shows,
				// followed by a <br>; an exception with no errors shows the generic error text
				// instead.
				if (vex.Errors != null && vex.Errors.Length > 0)
				{
					foreach (ValidationError err in vex.Errors)
					{
						StatusPanel.Text += err.Message;
						StatusPanel.Text += "<br>";
					}
				}
				else
				{
					StatusPanel.Text = MessageError;
				}
			}
			catch (Exception ex)
			{
				// When an inner exception exists, its message replaces the outer one.
				StatusPanel.Text = ex.Message;
				if (ex.InnerException != null)
					StatusPanel.Text = ex.InnerException.Message;
			}
		}


		/// <summary>
		/// Reverts edits only when the manager reports changes, and leaves Result unchanged.
		/// </summary>
		protected virtual void CancelBtn_Click(object sender, EventArgs e)
		{
			if (_formManager.IsDirty())
			{
				_formManager.CancelEdit();
			}
		}

		protected virtual void DeleteBtn_Click(object sender, EventArgs e)
		{
			// Same error gate as saving, but exceptions from the broker call below are not caught
			// in this handler.
			if (_formManager.HasErrors(_appContext))
			{
				StatusPanel.Text = MessageError;
				return;
			}

			Entity[] entities = _formManager.GetEntities();
			ITxnScript save = new DeleteEntitiesTxnScript(entities);
			_broker.ExecuteTxnScript(_appContext, save);

			_result = EntityFormResult.Saved;

			// Status text follows the same one-versus-many rule as saving, and Delete is also
			// hidden after removal.
			if (entities.Length == 1)
			{
				StatusPanel.Text = String.Format(MessageEntityDeleted, entities[0].GetType().Name);
			}
			else
			{
				StatusPanel.Text = MessageAllEntitiesDeleted;
			}

			SaveBtn.Visible = false;
			DeleteBtn.Visible = false;
			CancelBtn.Text = CaptionBackBtn;
		}

		#endregion Event Handlers

	}
}
