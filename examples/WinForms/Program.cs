using System;
using System.Windows.Forms;
using Retina.Windows.Forms;

namespace Retina.Examples.WinForms
{
	/// <summary>
	/// Picks one of the stores Retina.config names, then edits contact 1 in it ("create" first makes
	/// the Contact table).
	/// </summary>
	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			ObjectContext context = new ObjectContext();
			SelectDataStore select = new SelectDataStore(context);
			select.ShowDialog();
			if (select.Cancelled || select.Selected == null)
			{
				return;
			}
			context.SetObjectDataStore(select.Selected);
			if (args.Length > 0 && args[0] == "create")
			{
				context.CurrentDataStore.GetBuilder().CreateTable(typeof(Contact), true);
			}
			Contact contact = (Contact)context.Retrieve(typeof(Contact), 1) ?? new Contact { Id = 1, Born = DateTime.Today, Kind = "Friend" };
			ContactForm form = new ContactForm(context.CurrentBroker, contact);
			form.ShowDialog();
			Console.WriteLine(form.Result == EntityFormResult.Saved ? "Saved." : "Cancelled.");
		}
	}
}
