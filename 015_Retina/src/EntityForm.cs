/*
 * Provides a base edit dialog for one entity. A derived form tags its value controls, then calls
 * InitializeEntityForm, which hands the entity and those controls to a ControlManager. The manager
 * fills the controls, marks validation errors and begins an edit, and each tagged control's
 * Validated event copies its value back into the entity. Save and Delete run a persist or delete
 * transaction script through the broker, set Result and close the form. When the form closes with
 * changes, it asks before discarding them, and every close that goes ahead ends with CancelEdit.
 */
namespace Retina {
    public enum EntityFormResult {
        Cancelled = 1,
        Saved = 2
    }
}

namespace Retina.Windows.Forms {
    using System;
    using System.Drawing;
    using System.ComponentModel;
    using System.Windows.Forms;
    using Retina.Utility;

    public class EntityForm : Form {
        /// <summary>
        /// Fixed key under which the single entity, and every control tagged by this form, is
        /// registered in the ControlManager.
        /// </summary>
        private const string ENTITY_ID = "entityId";
        /// <summary>
        /// Stays Cancelled unless Save or Delete completes; both set it to Saved.
        /// </summary>
        private EntityFormResult _result = EntityFormResult.Cancelled;
        private object _appContext;
        private IDataStoreBroker _broker;
        private ControlManager _formManager;

        protected Button CancelBtn, SaveBtn, DeleteBtn;
        /// <summary>
        /// Shown by Save and Delete when any managed entity still has validation errors.
        /// </summary>
        protected string MessageError = "Please correct errors before persisting.";
        protected string MessageAllEntitiesSaved = "All entities saved.";
        protected string MessageEntitySaved = "{0} saved.";
        protected string MessageAllEntitiesDeleted = "All entities deleted.";
        protected string MessageEntityDeleted = "{0} deleted.";
        protected string MessageDiscardChanges = "Discard changes?";
        private Panel _panel0;
        private Panel _panel1;
        private Panel _panel2;
        private System.ComponentModel.Container components;

        public EntityForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            _formManager = new ControlManager();
        }

        public EntityFormResult Result {
            get {
                return _result;
            }
        }

        public Entity GetEntity() {
            return _formManager.GetEntity(ENTITY_ID);
        }

        protected IDataStoreBroker Broker {
            get {
                return _broker;
            }
        }

        /// <summary>
        /// Controls must already carry a ControlEntityTag, because AddEntityControls collects only
        /// tagged controls. The entity is then registered under the fixed key with Hashtable.Add,
        /// so a second call on the same form throws on the duplicate key.
        /// </summary>
        protected void InitializeEntityForm(
            object appContext,
            IDataStoreBroker broker,
            Entity entity) {
            _appContext = appContext;
            _broker = broker;
            _formManager.AddEntity(ENTITY_ID, entity);
            _formManager.AddEntityControls(this);
            _formManager.PopulateControls();
            // Throws RetinaCriticalException when no tagged control was found, so a form that
            // tagged nothing fails here.
            _formManager.HighlightErrors(appContext, ENTITY_ID);
            _formManager.BeginEdit();
            // A new entity has nothing stored to delete, so the Delete button and its spacer panel
            // are hidden.
            if (entity.IsNew) {
                _panel1.Visible = false;
                DeleteBtn.Visible = false;
            }
        }
        
        protected void InitializeEntityForm(IDataStoreBroker broker, Entity entity) {
            InitializeEntityForm(null, broker, entity);
        }

        protected void InitializeEntityForm(
            object appContext,
            IDataStoreBroker broker,
            Entity entity,
            Control[] entityValueControls) {
            // Tag all (important) controls with metadata
            foreach (Control control in entityValueControls) {
                // The control's own Name becomes the field name, so a control named Surname binds
                // to the entity field Surname.
                TagControl(control, control.Name);
            }
            InitializeEntityForm(appContext, broker, entity);
        }

        protected void InitializeEntityForm(
            IDataStoreBroker broker,
            Entity entity,
            Control[] entityValueControls) {
            InitializeEntityForm(null, broker, entity, entityValueControls);
        }


        protected void InitializeEntityForm(
            object appContext,
            IDataStoreBroker broker,
            Entity entity,
            string postfix) {
            // Tag all (important) controls with metadata
            TagNamedControls(postfix, this);
            InitializeEntityForm(appContext, broker, entity);
        }

        protected void InitializeEntityForm(
            IDataStoreBroker broker,
            Entity entity,
            string postfix) {
            InitializeEntityForm(null, broker, entity, postfix);
        }

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// After tagging, leaving a valid control copies its value into the entity; text boxes also
        /// select all their text on entry.
        /// </summary>
        protected void TagControl(Control control, string fieldName) {
            control.Tag = new ControlEntityTag(ENTITY_ID, fieldName);
            control.Validated += new EventHandler(SetEntityValue);
            if (control is TextBoxBase) {
                control.Enter += new EventHandler(HighlightText);
            }
        }

        /// <summary>
        /// The manager reads the control, stores the value in the entity, writes the entity's value
        /// back into the control and recolours error fields.
        /// </summary>
        protected void SetEntityValue(object sender, EventArgs e) {
            _formManager.SetEntityValue(_appContext, (Control)sender);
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
        /// The No button is the default, so pressing Enter keeps the form open with its changes;
        /// only Yes lets the close go on.
        /// </summary>
        private void EntityWinFor_closing(object sender, CancelEventArgs e) {
            if (_formManager.IsDirty()) {
                DialogResult result = MessageBox.Show(
                    MessageDiscardChanges,
                    CancelBtn.Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2);
                if (result == DialogResult.No) {
                    e.Cancel = true;
                    return;
                }
            }
            // This runs on every close that is not refused, including the close that follows Save
            // or Delete.
            _formManager.CancelEdit();
        }

        /// <summary>
        /// Only leaf controls are matched; a control with children is searched but never tagged
        /// itself. For example, with the postfix "Txt", a text box named "NameTxt" binds to the
        /// field "Name".
        /// </summary>
        private void TagNamedControls(string postfix, Control control) {
            if (control.HasChildren) {
                foreach (Control c in control.Controls) {
                    TagNamedControls(postfix, c);
                }
            }
            else {
                if (control.Name.EndsWith(postfix)) {
                    string fieldName = control.Name.Substring(0, control.Name.Length - postfix.Length);
                    TagControl(control, fieldName);
                }
            }
        }

        private void HighlightText(object sender, EventArgs e) {
            TextBoxBase text = (TextBoxBase)sender;
            text.SelectAll();
        }

        /// <summary>
        /// Save is refused while errors remain. Otherwise all managed entities are persisted in one
        /// transaction script, a new edit begins, Result becomes Saved and the form closes.
        /// </summary>
        protected virtual void SaveBtn_Click(object sender, EventArgs e) {
            if (_formManager.HasErrors(_appContext)) {
                MessageBox.Show(
                    MessageError,
                    SaveBtn.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
            try {
                Entity[] entities = _formManager.GetEntities();
                ITxnScript tx = new PersistEntitiesTxnScript(entities);
                _broker.ExecuteTxnScript(_appContext, tx);
                _formManager.BeginEdit();
                Cursor.Current = Cursors.Default;

                _result = EntityFormResult.Saved;
				Close();
            }
            catch (ValidationException veException) {
                Cursor.Current = Cursors.Default;
                MessageBox.Show(
                    veException.Errors[0].Message,
                    "Invalid Object",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
            }
        }

        /// <summary>
        /// The same flow as Save but with a delete script and no catch, so any exception from the
        /// broker reaches the caller; Result is also set to Saved.
        /// </summary>
        protected virtual void DeleteBtn_Click(object sender, EventArgs e) {
            if (_formManager.HasErrors(_appContext)) {
                MessageBox.Show(
                    MessageError,
                    DeleteBtn.Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Stop);
                return;
            }
            Cursor.Current = Cursors.WaitCursor;
                Entity[] entities = _formManager.GetEntities();
                ITxnScript tx = new DeleteEntitiesTxnScript(entities);
                _broker.ExecuteTxnScript(_appContext, tx);
                _formManager.BeginEdit();
            Cursor.Current = Cursors.Default;

            _result = EntityFormResult.Saved;
			Close();
        }

        /// <summary>
        /// The button's DialogResult of Cancel is what closes a modal form; this handler only
        /// undoes unsaved edits.
        /// </summary>
        protected virtual void CancelBtn_Click(object sender, System.EventArgs e) {
            if (_formManager.IsDirty()) {
                _formManager.CancelEdit();
            }
        }
    }
}
