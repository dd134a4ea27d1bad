/*
 * Shows one entity in a dialog for editing, then saves or deletes it through a data store broker.
 * A derived form calls one of the InitializeEntityForm overloads. These link its value controls to
 * a field of the entity, either from a list or by a name suffix, and then hand everything to a
 * ControlManager, which fills the controls, marks errors and starts editing. Each control writes
 * its value back when it is validated. Save and Delete run a transaction script, record the result
 * and close the form, while closing with unsaved edits asks the user first.
 */
namespace Retina.Windows.Forms
{
	using System;
	using System.Windows.Forms;
	using Retina.Utility;

	/// <summary>
	/// Summary description for EntityWinForm.
	/// </summary>
	public class EntityForm : System.Windows.Forms.Form
	{
		// required designer variable
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Key under which the single entity is registered in the manager; control tags,
		/// highlighting and GetEntity all use the same key.
		/// </summary>
		private const string ENTITY_ID = "entityId";

		/// <summary>
		/// Application context passed by application.
		/// </summary>
		private object _appContext;

		/// <summary>
		/// Data store broker containing entity forms.
		/// </summary>
		private IDataStoreBroker _broker;

		/// <summary>
		/// Form manager.
		/// </summary>
		private ControlManager _formManager;

		private System.Windows.Forms.Panel _panel0;
		private System.Windows.Forms.Panel _panel1;
		private System.Windows.Forms.Panel _panel2;
		protected System.Windows.Forms.Button CancelBtn;
		protected System.Windows.Forms.Button DeleteBtn;
		protected System.Windows.Forms.Button SaveBtn;

		/// <summary>
		/// Result.
		/// </summary>
		private EntityFormResult _result = EntityFormResult.Cancelled;

		/// <summary>
		/// Protected so derived forms can replace the text; MessageError is shown when Save or
		/// Delete find errors, and MessageDiscardChanges when closing with unsaved edits.
		/// </summary>
		protected string MessageError = "Please correct errors before persisting.";
		protected string MessageAllEntitiesSaved = "All entities saved.";
		protected string MessageEntitySaved = "{0} saved.";
		protected string MessageAllEntitiesDeleted = "All entities deleted.";
		protected string MessageEntityDeleted = "{0} deleted.";
		protected string MessageDiscardChanges = "Discard changes?";


		public EntityForm()
		{
			InitializeComponent();
			_formManager = new ControlManager();
		}

		/// <summary>
		/// Starts as Cancelled and becomes Saved only once a Save or Delete transaction has run.
		/// </summary>
		public EntityFormResult Result
		{
			get { return _result; }
		}

		public Entity GetEntity()
		{
			return _formManager.GetEntity(ENTITY_ID);
		}

		protected IDataStoreBroker Broker
		{
			get { return _broker; }
		}

		/// <summary>
		/// Order matters: the entity is added before the manager scans the form, and controls are
		/// populated before errors are highlighted and editing begins. The overloads that tag
		/// controls do so before calling here, so tags exist when AddEntityControls(this) runs.
		/// </summary>
		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity)
		{
			// Save reference to application context.
			_appContext = appContext;

			// Save broker reference.
			_broker = broker;

			// Add entity to manager.
			_formManager.AddEntity(ENTITY_ID, entity);

			// Add controls to manager.
			_formManager.AddEntityControls(this);

			// Populate controls.
			_formManager.PopulateControls();

			// Highlight controls containing entity errors.
			_formManager.HighlightErrors(appContext, ENTITY_ID);

			// Turn on edit mode.
			_formManager.BeginEdit();

			// NEW ENTITY ?
			if (entity.IsNew)
			{
				// HIDE DELETE BUTTON.
				_panel1.Visible = false;
				// The spacer panel next to Delete is hidden too, so no gap is left in the docked
				// button row.
				DeleteBtn.Visible = false;
			}
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity)
		{
			InitializeEntityForm(null, broker, entity);
		}

		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity, Control[] entityValueControls)
		{
			// Attach each value control.
			foreach (Control control in entityValueControls)
			{
				TagControl(control, control.Name);
			}
			InitializeEntityForm(appContext, broker, entity);
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity, Control[] entityValueControls)
		{
			InitializeEntityForm(null, broker, entity, entityValueControls);
		}

		protected void InitializeEntityForm(object appContext, IDataStoreBroker broker, Entity entity, string postfix)
		{
			// Assume all controls that will contain the value are named appropriately.
			TagNamedControls(postfix, this);
			InitializeEntityForm(appContext, broker, entity);
		}

		protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity, string postfix)
		{
			InitializeEntityForm(null, broker, entity, postfix);		
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Each tag pairs ENTITY_ID with the field name, and hooking Validated means the value is
		/// written to the entity when the control loses focus after validating.
		/// </summary>
		protected void TagControl(Control control, string fieldName)
		{
			control.Tag = new ControlEntityTag(ENTITY_ID, fieldName);

			control.Validated += new EventHandler(SetEntityValue);

			if (control is TextBoxBase)
				control.Enter += new EventHandler(HighlightText);
		}

		protected void SetEntityValue(object sender, EventArgs e)
		{
			_formManager.SetEntityValue(_appContext, (Control) sender);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._panel0 = new System.Windows.Forms.Panel();
			this.SaveBtn = new System.Windows.Forms.Button();
			this._panel1 = new System.Windows.Forms.Panel();
			this.DeleteBtn = new System.Windows.Forms.Button();
			this._panel2 = new System.Windows.Forms.Panel();
			this.CancelBtn = new System.Windows.Forms.Button();
			this._panel0.SuspendLayout();
			this.SuspendLayout();
			// 
			// _panel0
			// 
			this._panel0.Controls.Add(this.SaveBtn);
			this._panel0.Controls.Add(this._panel1);
			this._panel0.Controls.Add(this.DeleteBtn);
			this._panel0.Controls.Add(this._panel2);
			this._panel0.Controls.Add(this.CancelBtn);
			this._panel0.Dock = System.Windows.Forms.DockStyle.Bottom;
			this._panel0.DockPadding.All = 8;
			this._panel0.Location = new System.Drawing.Point(0, 246);
			this._panel0.Name = "_panel0";
			this._panel0.Size = new System.Drawing.Size(456, 48);
			this._panel0.TabIndex = 0;
			// 
			// SaveBtn
			// 
			this.SaveBtn.Dock = System.Windows.Forms.DockStyle.Right;
			this.SaveBtn.Location = new System.Drawing.Point(168, 8);
			this.SaveBtn.Name = "SaveBtn";
			this.SaveBtn.Size = new System.Drawing.Size(88, 32);
			this.SaveBtn.TabIndex = 8;
			this.SaveBtn.Text = "Save";
			this.SaveBtn.Click += new System.EventHandler(this.SaveBtn_Click);
			// 
			// _panel1
			// 
			this._panel1.Dock = System.Windows.Forms.DockStyle.Right;
			this._panel1.Location = new System.Drawing.Point(256, 8);
			this._panel1.Name = "_panel1";
			this._panel1.Size = new System.Drawing.Size(8, 32);
			this._panel1.TabIndex = 7;
			// 
			// DeleteBtn
			// 
			this.DeleteBtn.Dock = System.Windows.Forms.DockStyle.Right;
			this.DeleteBtn.Location = new System.Drawing.Point(264, 8);
			this.DeleteBtn.Name = "DeleteBtn";
			this.DeleteBtn.Size = new System.Drawing.Size(88, 32);
			this.DeleteBtn.TabIndex = 5;
			this.DeleteBtn.Text = "Delete";
			this.DeleteBtn.Click += new System.EventHandler(this.DeleteBtn_Click);
			// 
			// _panel2
			// 
			this._panel2.Dock = System.Windows.Forms.DockStyle.Right;
			this._panel2.Location = new System.Drawing.Point(352, 8);
			this._panel2.Name = "_panel2";
			this._panel2.Size = new System.Drawing.Size(8, 32);
			this._panel2.TabIndex = 4;
			// 
			// CancelBtn
			// 
			this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CancelBtn.Dock = System.Windows.Forms.DockStyle.Right;
			this.CancelBtn.Location = new System.Drawing.Point(360, 8);
			this.CancelBtn.Name = "CancelBtn";
			this.CancelBtn.Size = new System.Drawing.Size(88, 32);
			this.CancelBtn.TabIndex = 2;
			this.CancelBtn.Text = "Cancel";
			this.CancelBtn.Click += new System.EventHandler(this.CancelBtn_Click);
			// 
			// EntityForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.CancelBtn;
			this.ClientSize = new System.Drawing.Size(456, 294);
			this.Controls.Add(this._panel0);
			this.Name = "EntityForm";
			this.Text = "EntityWinForm";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.EntityWinFor_closing);
			this._panel0.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The question defaults to No (Button2), so accepting it by default keeps the form open;
		/// answering Yes, or having no unsaved edits, ends with CancelEdit.
		/// </summary>
		private void EntityWinFor_closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Does the form need to be saved?
			if (_formManager.IsDirty())
			{
				DialogResult result = MessageBox.Show(MessageDiscardChanges, CancelBtn.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
				if (result == DialogResult.No)
				{
					e.Cancel = true;
					return;
				}
			}
			_formManager.CancelEdit();
		}

		/// <summary>
		/// Recursion tags only controls without children, and containers themselves are never
		/// tagged. For example, with postfix "Txt", a text box named "NameTxt" is tagged with field
		/// "Name", while a control named "Name" is skipped.
		/// </summary>
		private void TagNamedControls(string postfix, Control control)
		{
			if (control.HasChildren)
			{
				foreach (Control child in control.Controls)
				{
					TagNamedControls(postfix, child);
				}
				return;
			}
			else
			{
				if (control.Name.EndsWith(postfix))
				{
					// Messy but effective String trim.Right
					string fieldName = control.Name.Substring(0, control.Name.Length - postfix.Length);
					TagControl(control, fieldName);
				}
			}
		}

		private void HighlightText(object sender, EventArgs e)
		{
			TextBoxBase c = (TextBoxBase) sender;
			c.SelectAll();
		}

		/// <summary>
		/// If a ValidationException is thrown, the form stays open with Result unchanged and only
		/// the first error is shown.
		/// </summary>
		protected virtual void SaveBtn_Click(object sender, EventArgs e)
		{
			// Validate before persisting.
			if (_formManager.HasErrors(_appContext))
			{
				// Tell user.
				MessageBox.Show(MessageError, SaveBtn.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Hourglass.
			Cursor.Current = Cursors.WaitCursor;

			try
			{
				// Save.
				Entity[] entities = _formManager.GetEntities();
				ITxnScript txnScript = new PersistEntitiesTxnScript(entities);
				_broker.ExecuteTxnScript(_appContext, txnScript);

				// Clear state. 
				_formManager.BeginEdit();

				Cursor.Current = Cursors.Default;

				_result = EntityFormResult.Saved;
				Close();
			}
			catch (ValidationException ex)
			{
				// Reset cursor.
				Cursor.Current = Cursors.Default;

				// Show error.
				MessageBox.Show(ex.Errors[0].Message, "Invalid Object", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Unlike Save, any exception from the broker is not caught here, so the cursor is not
		/// reset on that path.
		/// </summary>
		protected virtual void DeleteBtn_Click(object sender, EventArgs e)
		{
			// Validate before persisting.
			if (_formManager.HasErrors(_appContext))
			{
				// Tell user.
				MessageBox.Show(MessageError, DeleteBtn.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// Hourglass.
			Cursor.Current = Cursors.WaitCursor;

			// Delete.
			Entity[] entities = _formManager.GetEntities();
			ITxnScript txnScript = new DeleteEntitiesTxnScript(entities);
			_broker.ExecuteTxnScript(_appContext, txnScript);

			// Clear state.
			_formManager.BeginEdit();

			Cursor.Current = Cursors.Default;

			_result = EntityFormResult.Saved;
			Close();
		}

		/// <summary>
		/// Because CancelBtn also has DialogResult.Cancel, the Closing handler still runs its own
		/// IsDirty check after this.
		/// </summary>
		protected virtual void CancelBtn_Click(object sender, EventArgs e)
		{
			if (_formManager.IsDirty())
			{
				_formManager.CancelEdit();
			}
		}
	}
}
