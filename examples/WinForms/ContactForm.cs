using System.Drawing;
using System.Windows.Forms;
using Retina.Windows.Forms;

namespace Retina.Examples.WinForms
{
	/// <summary>
	/// Edits one contact: each control whose name ends in "Edit" is bound to the field the rest of its
	/// name gives.
	/// </summary>
	public class ContactForm : EntityForm
	{
		public ContactForm(IDataStoreBroker broker, Contact contact)
		{
			Text = "Contact";
			AddField("Name", new TextBox { Name = "NameEdit" }, 16);
			AddField("Active", new CheckBox { Name = "ActiveEdit" }, 56);
			AddField("Born", new DateTimePicker { Name = "BornEdit" }, 96);
			ComboBox kind = new ComboBox { Name = "KindEdit", DropDownStyle = ComboBoxStyle.DropDownList };
			kind.Items.AddRange(new object[] { "Friend", "Colleague", "Family" });
			AddField("Kind", kind, 136);
			InitializeEntityForm(broker, contact, "Edit");
		}

		private void AddField(string label, Control control, int top)
		{
			Controls.Add(new Label { Text = label, Location = new Point(16, top + 4), Width = 80 });
			control.Location = new Point(104, top);
			control.Width = 240;
			Controls.Add(control);
		}
	}
}
