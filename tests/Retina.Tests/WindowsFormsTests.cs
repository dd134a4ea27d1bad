/*
 * Drives the example WinForms contact dialog and SelectDataStore in-process against a freshly
 * set-up Postgre Contact table. Enter mimics a user by focusing a control, changing it, then
 * moving focus to SaveBtn. CancelRevertsTheEdits shows that the edit already reaches the bound
 * contact by then. Click presses a button through Dialogs.Run and returns its list of strings. The
 * tests expect that list to be empty on success and to hold the constraint message when saving
 * fails. Results are checked through the form's state, its control colours and by reading the
 * store back through the broker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Retina.DataStoreBrokers.Department;
using Retina.Examples;
using Retina.Examples.WinForms;
using Retina.Windows.Forms;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// The example's contact dialog (an EntityForm) and SelectDataStore, driven as a user drives them:
	/// a value is typed into a control and focus moves on, then a button is clicked.
	/// </summary>
	public class WindowsFormsTests
	{
		/// <summary>
		/// Unlike the web tests, no contact is seeded, so each test decides what exists in the
		/// store.
		/// </summary>
		private readonly IDataStoreBroker _broker;

		public WindowsFormsTests()
		{
			IDataStore store = new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(null));
			store.GetBuilder().CreateTable(typeof(Contact), true);
			_broker = new DataStoreBroker(store);
		}

		private static Control Find(Form form, string name)
		{
			// Searches nested containers too; an unknown name throws because the result array is
			// empty.
			return form.Controls.Find(name, true)[0];
		}

		private static void Enter(Form form, string name, Action<Control> edit)
		{
			Control control = Find(form, name);
			control.Focus();
			edit(control);
			// Moving focus away is the step that lets the control's edit take effect before a
			// button is clicked.
			Find(form, "SaveBtn").Focus();
		}

		private static List<string> Click(Form form, string button)
		{
			// The button's PerformClick is handed over as the action to run.
			return Dialogs.Run(form, ((Button)Find(form, button)).PerformClick);
		}

		[Fact]
		public void DialogSavesWhatTheControlsHoldThenShowsAndDeletesIt()
		{
			// The contact has not been persisted yet, which is why the delete button starts
			// hidden.
			ContactForm form = new ContactForm(_broker, new Contact { Id = 1, Born = new DateTime(1990, 1, 2), Kind = "Friend" });
			form.Show();
			Assert.False(Find(form, "DeleteBtn").Visible);
			Enter(form, "NameEdit", c => c.Text = "Ada");
			Enter(form, "ActiveEdit", c => ((CheckBox)c).Checked = true);
			Enter(form, "BornEdit", c => ((DateTimePicker)c).Value = new DateTime(1815, 12, 10));
			Enter(form, "KindEdit", c => ((ComboBox)c).SelectedItem = "Family");
			Assert.Empty(Click(form, "SaveBtn"));
			Assert.Equal(EntityFormResult.Saved, form.Result);

			Contact read = (Contact)_broker.Retrieve(typeof(Contact), 1);
			Assert.Equal("Ada", read.Name);
			Assert.True(read.Active);
			Assert.Equal(new DateTime(1815, 12, 10), read.Born.Date);
			Assert.Equal("Family", read.Kind);

			// Opening the persisted contact loads its values into the controls and shows the
			// delete button.
			ContactForm again = new ContactForm(_broker, read);
			again.Show();
			Assert.Equal("Ada", Find(again, "NameEdit").Text);
			Assert.Equal("Family", ((ComboBox)Find(again, "KindEdit")).SelectedItem);
			Assert.True(Find(again, "DeleteBtn").Visible);
			Assert.Empty(Click(again, "DeleteBtn"));
			Assert.Null(_broker.Retrieve(typeof(Contact), 1));
		}

		[Fact]
		public void BrokenConstraintIsHighlightedAndNothingIsSaved()
		{
			// The contact has no name, so NameEdit starts in the Info colour that marks a broken
			// constraint.
			ContactForm form = new ContactForm(_broker, new Contact { Id = 2, Born = DateTime.Today, Kind = "Friend" });
			form.Show();
			// The finally block closes the form even when an assertion fails, and the close also
			// runs through Dialogs.Run.
			try
			{
				Assert.Equal(SystemColors.Info, Find(form, "NameEdit").BackColor);
				Assert.Equal(new[] { "Please correct errors before persisting." }, Click(form, "SaveBtn"));
				Assert.Equal(EntityFormResult.Cancelled, form.Result);
				Assert.Null(_broker.Retrieve(typeof(Contact), 2));

				// The highlight follows the constraint each time focus moves: a name clears it,
				// and an empty name brings it back.
				Enter(form, "NameEdit", c => c.Text = "Grace");
				Assert.Equal(SystemColors.Window, Find(form, "NameEdit").BackColor);
				Enter(form, "NameEdit", c => c.Text = "");
				Assert.Equal(SystemColors.Info, Find(form, "NameEdit").BackColor);
			}
			finally
			{
				Dialogs.Run(form, form.Close);
			}
		}

		[Fact]
		public void CancelRevertsTheEdits()
		{
			Contact contact = new Contact { Id = 3, Name = "Alan", Born = DateTime.Today, Kind = "Friend" };
			ContactForm form = new ContactForm(_broker, contact);
			form.Show();
			Enter(form, "NameEdit", c => c.Text = "Changed");
			// The edit is already on the contact object before any save; Cancel restores the
			// earlier value.
			Assert.Equal("Changed", contact.Name);
			Click(form, "CancelBtn");
			Assert.Equal("Alan", contact.Name);
			Assert.Equal(EntityFormResult.Cancelled, form.Result);
			Dialogs.Run(form, form.Close);
			// Neither the edit nor the cancel stored anything.
			Assert.Null(_broker.Retrieve(typeof(Contact), 3));
		}

		[Fact]
		public void SelectDataStoreListsTheConfiguredStoresAndSetsTheChosenOne()
		{
			ObjectContext context = new ObjectContext();
			SelectDataStore select = new SelectDataStore(context);
			select.Show();
			ListView list = (ListView)select.Controls["lvwConfig"];
			// The names are sorted before comparing, so the list's display order does not matter.
			Assert.Equal(new[] { "Enterprise", "Retina" }, list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(n => n).ToArray());
			// OK stays disabled until an entry is selected.
			Assert.False(select.Controls["cmdOK"].Enabled);
			list.Items.Cast<ListViewItem>().Single(i => i.Text == "Enterprise").Selected = true;
			((Button)select.Controls["cmdOK"]).PerformClick();
			Assert.False(select.Visible);
			Assert.False(select.Cancelled);

			// The chosen store becomes the context's current one, switching its name and broker
			// type.
			context.SetObjectDataStore(select.Selected);
			Assert.Equal("Enterprise", context.Name);
			Assert.IsType<Retina.DataStoreBrokers.Enterprise.DataStoreBroker>(context.CurrentBroker);
			select.Close();

			SelectDataStore closed = new SelectDataStore(context);
			closed.Show();
			((ListView)closed.Controls["lvwConfig"]).Items[0].Selected = true;
			// An entry is selected but OK is never pressed, so closing the dialog counts as
			// cancelled.
			closed.Close();
			Assert.True(closed.Cancelled);
		}
	}
}
