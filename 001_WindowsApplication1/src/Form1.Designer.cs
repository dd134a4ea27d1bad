using System;
using WindowsApplication1.My;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Diagnostics;
using Retina.DataStoreBrokers.Department;
using Retina.DataStore.MsSql;
using Retina.DataStore;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
namespace WindowsApplication1
{
    public partial class Form1
    {

        //Form overrides dispose to clean up the component list.




        private System.ComponentModel.IContainer components;

        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }

            }
            finally
            {
                base.Dispose(disposing);
            }

        }


        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.txtConnectionString = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.Button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            //txtConnectionString
            this.txtConnectionString.Location = new System.Drawing.Point(51, 55);
            this.txtConnectionString.Name = "txtConnectionString";
            this.txtConnectionString.Size = new System.Drawing.Size(449, 20);
            this.txtConnectionString.TabIndex = 0;
            this.txtConnectionString.Text = "UID=sa;PWD=<password>;Initial Catalog=G3Db;Server=dbhost.example\\SQLINSTANCE";
            //Label1
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(29, 30);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(88, 13);
            this.Label1.TabIndex = 1;
            this.Label1.Text = "ConnectionString";
            //Button1
            this.Button1.Location = new System.Drawing.Point(339, 81);
            this.Button1.Name = "Button1";
            this.Button1.Size = new System.Drawing.Size(161, 40);
            this.Button1.TabIndex = 2;
            this.Button1.Text = "Button1";
            this.Button1.UseVisualStyleBackColor = true;
            //Form1
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(749, 324);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.txtConnectionString);
            this.Name = "Form1";
            this.Text = "Form1";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.TextBox _txtConnectionString;

        internal virtual System.Windows.Forms.TextBox txtConnectionString
        {
            [DebuggerNonUserCode()]
            get
            {
                return _txtConnectionString;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set
            {
                _txtConnectionString = value;
            }
        }

        private System.Windows.Forms.Label _Label1;

        internal virtual System.Windows.Forms.Label Label1
        {
            [DebuggerNonUserCode()]
            get
            {
                return _Label1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set
            {
                _Label1 = value;
            }
        }

        private System.Windows.Forms.Button _Button1;

        internal virtual System.Windows.Forms.Button Button1
        {
            [DebuggerNonUserCode()]
            get
            {
                return _Button1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            [DebuggerNonUserCode()]
            set
            {
                EventHandler val = new EventHandler(Button1_Click);
                if (_Button1 != null)
                {
                    _Button1.Click -= val;
                }

                _Button1 = value;
                if (_Button1 != null)
                {
                    _Button1.Click += val;
                }

            }
        }
    }

}
