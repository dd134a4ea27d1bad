/*
 * Lets the user pick one of the object stores defined in an ObjectContext. On load, each
 * configuration becomes a row showing its name, data store, broker and default flag. The caller
 * reads the outcome from two public fields: Selected holds the chosen row's name and Cancelled
 * tells whether the user backed out. OK, Cancel and double-click hide the form rather than close
 * it.
 */
namespace Retina.Windows.Forms
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Summary description for SelectDataStore.
	/// </summary>
	public class SelectDataStore : System.Windows.Forms.Form
	{
		private ObjectContext _oc;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Button cmdCancel;
		private System.Windows.Forms.ListView lvwConfig;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		/// <summary>
		/// Indicates user cancelled the operation.
		/// </summary>
		public bool Cancelled = false;
		/// <summary>
		/// The data source chosen to open.
		/// </summary>
		public string Selected = null;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oc"></param>
		public SelectDataStore(ObjectContext oc)
		{
			// Required designer support.
			InitializeComponent();

			// Get handle to the object context.
			_oc = oc;

			// Closing from the title bar counts as cancelling; OK and Cancel hide the form first.
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SelectDataStore_Closing);
		}

		/// <summary>
		/// Cancelled is set to true here and in cmdCancel_Click and is never reset to false.
		/// </summary>
		private void SelectDataStore_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (Visible)
				Cancelled = true;
		}

		/// <summary>
		/// Dispose of the form.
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.lvwConfig = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lvwConfig
			// 
			this.lvwConfig.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						this.columnHeader1,
																						this.columnHeader2,
																						this.columnHeader3,
																						this.columnHeader4});
			this.lvwConfig.Location = new System.Drawing.Point(8, 8);
			this.lvwConfig.MultiSelect = false;
			this.lvwConfig.Name = "lvwConfig";
			this.lvwConfig.Size = new System.Drawing.Size(344, 232);
			this.lvwConfig.TabIndex = 0;
			this.lvwConfig.View = System.Windows.Forms.View.Details;
			this.lvwConfig.DoubleClick += new System.EventHandler(this.lvwConfig_DoubleClick);
			this.lvwConfig.SelectedIndexChanged += new System.EventHandler(this.lvwConfig_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Name";
			this.columnHeader1.Width = 100;
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "DataStore";
			this.columnHeader2.Width = 100;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Broker";
			this.columnHeader3.Width = 80;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Is Default";
			// 
			// cmdOK
			// 
			this.cmdOK.Enabled = false;
			this.cmdOK.Location = new System.Drawing.Point(360, 8);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.TabIndex = 1;
			this.cmdOK.Text = "&OK";
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cmdCancel.Location = new System.Drawing.Point(360, 40);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.TabIndex = 2;
			this.cmdCancel.Text = "&Cancel";
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// SelectDataStore
			// 
			this.AcceptButton = this.cmdOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(440, 246);
			this.Controls.Add(this.cmdCancel);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.lvwConfig);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "SelectDataStore";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Please select the Object Storage to use";
			this.Load += new System.EventHandler(this.SelectDataStore_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void cmdCancel_Click(object sender, System.EventArgs e)
		{			
			Cancelled = true;
			Hide();
		}

		private void SelectDataStore_Load(object sender, System.EventArgs e)
		{
			Retina.Configuration.ObjectDataStoreConfiguration[] list = _oc.DefinedObjectStores;

			// A null or empty list just leaves the view empty, and OK stays disabled.
			if (list != null && list.Length > 0)
			{
				foreach (Retina.Configuration.ObjectDataStoreConfiguration c in list)
				{
					ListViewItem item = new ListViewItem();

					item.Text = c.Name;
					// The sub-items follow the column order: DataStore, Broker, Is Default.
					item.SubItems.AddRange(new string[] {c.DataStore.Name, c.DataStoreBroker.Name, c.Default.ToString()});

					lvwConfig.Items.Add(item);
				}
			}
		}

		private void lvwConfig_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// The event also fires when the selection is cleared. Returning early then leaves OK
			// enabled and Selected at its previous value.
			if (lvwConfig.SelectedItems.Count == 0)
				return;

			cmdOK.Enabled = true;
			// Selected is the row text, which is the configuration's Name.
			Selected = lvwConfig.SelectedItems[0].Text;
		}

		/// <summary>
		/// OK starts disabled and is enabled only after a row is selected, so Selected is set by
		/// the time this runs.
		/// </summary>
		private void cmdOK_Click(object sender, System.EventArgs e)
		{
			Hide();
		}

		private void lvwConfig_DoubleClick(object sender, System.EventArgs e)
		{
			if (lvwConfig.SelectedItems.Count == 0)
				return;

			Selected = lvwConfig.SelectedItems[0].Text;
			Hide();
		}
	}
}
