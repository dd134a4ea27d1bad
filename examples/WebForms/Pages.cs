using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Retina.Web.Forms;

namespace Retina.Examples.WebForms
{
	/// <summary>
	/// Lists the contacts; ?edit=id (or new) hands that contact to Edit.aspx through EntityFormManager, and
	/// ?create (the first time) makes the Contact table.
	/// </summary>
	public class ContactsPage : Page
	{
		protected Repeater List;

		protected void Page_Load(object sender, EventArgs e)
		{
			ObjectContext context = new ObjectContext();
			if (Request.QueryString["create"] != null)
			{
				context.CurrentDataStore.GetBuilder().CreateTable(typeof(Contact), true);
			}
			string edit = Request.QueryString["edit"];
			if (edit != null)
			{
				Contact contact = edit == "new" ? new Contact { Id = NextId(context), Born = DateTime.Today, Kind = "Friend" } : context.Retrieve<Contact>(int.Parse(edit));
				EntityFormManager.StartEdit(context.CurrentBroker, contact, "Edit.aspx");
			}
			List.DataSource = context.Retrieve<Contact>(new Conjunction(typeof(Contact), CriteriaConjunction.And));
			List.DataBind();
		}

		private static int NextId(ObjectContext context)
		{
			int next = 1;
			foreach (Contact contact in context.Retrieve<Contact>(new Conjunction(typeof(Contact), CriteriaConjunction.And)))
			{
				next = Math.Max(next, contact.Id + 1);
			}
			return next;
		}
	}

	/// <summary>
	/// Edits the contact EntityFormManager handed over: the controls whose IDs end in _Bind.
	/// </summary>
	public class EditPage : EntityForm
	{
		public EditPage()
		{
			PageTitle = "Contact";
		}
	}

	/// <summary>
	/// Hosts ContactPanel, and hands it contact ?id= on the first request.
	/// </summary>
	public class PanelPage : Page
	{
		protected void Page_Load(object sender, EventArgs e)
		{
			if (!IsPostBack)
			{
				ObjectContext context = new ObjectContext();
				EntityFormManager.StartEdit(context.CurrentBroker, context.Retrieve<Contact>(int.Parse(Request.QueryString["id"])));
			}
		}
	}

	/// <summary>
	/// Edits a contact inside a page, as an EntityControl.
	/// </summary>
	public class ContactPanel : EntityControl
	{
	}
}
