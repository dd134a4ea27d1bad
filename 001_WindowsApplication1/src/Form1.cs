/*
 * Clicking the button rebuilds the DiscardableTestingType table on the database named in the text
 * box, then stores one sample row in it. An Installer drops any existing table and creates it
 * again. A separate SqlDataStore and DataStoreBroker then persist a populated object. Any
 * exception stops the sequence, and its message is shown in a message box.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using Retina.DataStoreBrokers.Department;
using Retina.DataStore.MsSql;
using Retina.DataStore;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
namespace WindowsApplication1
{
    [DesignerGenerated()]
    public partial class Form1 : Form
    {
        private Installer _Installer;

        private static List<WeakReference> __ENCList = new List<WeakReference>();

        public Form1()
        {
            // The static list is shared by every Form1, hence the lock; weak references do not
            // keep closed forms alive.
            lock (__ENCList)
            {
                __ENCList.Add(new WeakReference(this));
            }
            InitializeComponent();
        }



        private void Button1_Click(object sender, EventArgs e)
        {
            try
            {
                _Installer = new Installer(txtConnectionString.Text);
                // isTable runs a select first, which creates the command that the drop below
                // reuses.
                if (_Installer.isTable("DiscardableTestingType"))
                    _Installer.ExecuteNonQuery("drop table DiscardableTestingType");
                _Installer.Install();
                var Obj = new DiscardableTestingType();
                Obj.ObjectKey = System.Guid.NewGuid().ToString();
                Obj.StringData = "some string data";
                Obj.BooleanData = true;
                Obj.DoubleData = 10343.09d;
                var store = new SqlDataStore(txtConnectionString.Text);
                var broker = new Retina.DataStoreBrokers.Department.DataStoreBroker(store);
                broker.Persist(Obj);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

    }
}
