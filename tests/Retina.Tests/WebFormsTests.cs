/*
 * Drives the example web pages over HTTP the way a browser does and checks both the returned HTML
 * and the Postgre store behind them. Each test gets a fresh instance. The constructor sets up the
 * Contact table and persists one contact with Id 1, so every test starts from that single row.
 * Send issues the GET or POST through a shared cookie jar. PostBack scrapes a fetched page for its
 * hidden state fields and form action, then replays them with the test's fields. Value and Status
 * pull single values back out of the HTML with regexes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Retina.DataStoreBrokers.Department;
using Retina.Examples;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// The example site's pages (an EntityForm page and an EntityControl), driven over HTTP as a browser
	/// drives them: a GET, then a postback of the form with the fields changed and a button pressed.
	/// </summary>
	public class WebFormsTests
	{
		private readonly IDataStoreBroker _broker;
		/// <summary>
		/// One container per test instance, so the session cookie from the first GET is sent with
		/// every postback in the same test.
		/// </summary>
		private readonly CookieContainer _cookies = new CookieContainer();

		public WebFormsTests()
		{
			IDataStore store = new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(null));
			store.GetBuilder().CreateTable(typeof(Contact), true);
			_broker = new DataStoreBroker(store);
			_broker.Persist(new Contact { Id = 1, Name = "Ada", Active = true, Born = new DateTime(1815, 12, 10), Kind = "Family" });
		}

		private string Send(string path, byte[] form)
		{
			// The leading slash is trimmed so that paths written with or without one, including
			// scraped form actions, are appended to Settings.WebSite the same way.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Settings.WebSite + path.TrimStart('/'));
			request.CookieContainer = _cookies;
			request.Timeout = 120000;
			if (form != null)
			{
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				// The body must be written before GetResponse, which is what sends the request.
				request.GetRequestStream().Write(form, 0, form.Length);
			}
			using (WebResponse response = request.GetResponse())
			{
				return new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();
			}
		}

		/// <summary>
		/// Posts the page's form back with its hidden fields, the given fields and the button pressed.
		/// </summary>
		private string PostBack(string page, NameValueCollection fields, string button)
		{
			// Copies the caller's fields, so the collection passed in is left unchanged.
			NameValueCollection form = new NameValueCollection(fields);
			// Picks up inputs whose names start with two underscores, such as the ASP.NET
			// view-state fields, and relies on the attributes appearing in exactly the order type,
			// name, id, value.
			foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"(__\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
			{
				// A scraped hidden value overwrites any caller field with the same name.
				form[hidden.Groups[1].Value] = hidden.Groups[2].Value;
			}
			// WebForms identifies the clicked submit button by its name being present in the
			// posted data.
			form[button] = "pressed";
			// Only values are escaped, so names such as "Panel$SaveBtn" go out raw; a value "a
			// b/c" becomes "a%20b%2Fc".
			string body = string.Join("&", form.AllKeys.Select(key => key + "=" + Uri.EscapeDataString(form[key])));
			// The action attribute is HTML-encoded in the markup, so an "&amp;" in its query
			// string has to become "&" before the URL is requested.
			string action = WebUtility.HtmlDecode(Regex.Match(page, "<form method=\"post\" action=\"([^\"]*)\"").Groups[1].Value);
			return Send(action, Encoding.ASCII.GetBytes(body));
		}

		private static string Value(string page, string name)
		{
			// Matches only when the value attribute comes before the name attribute.
			return Regex.Match(page, "value=\"([^\"]*)\" name=\"" + Regex.Escape(name) + "\"").Groups[1].Value;
		}

		private static string Status(string page, string id)
		{
			// The non-greedy group returns the inner text of the first span with that id.
			return Regex.Match(page, "<span id=\"" + id + "\">(.*?)</span>").Groups[1].Value;
		}

		[Fact]
		public void EditPageShowsSavesAndDeletesTheContact()
		{
			string page = Send("Default.aspx?edit=1", null);
			Assert.Equal("Ada", Value(page, "Name_Bind"));
			Assert.Contains("name=\"Active_Bind\" checked=\"checked\"", page);
			Assert.Contains("<option selected=\"selected\" value=\"Family\">", page);

			// Active_Bind is not posted, just as a browser omits an unchecked checkbox, which is
			// why Active reads back false below.
			page = PostBack(page, new NameValueCollection { { "Name_Bind", "Grace" }, { "Born_Bind", "12/09/1906 00:00:00" }, { "Kind_Bind", "Colleague" } }, "SaveBtn");
			Assert.Equal("Contact saved.", Status(page, "StatusPanel"));
			Contact read = (Contact)_broker.Retrieve(typeof(Contact), 1);
			Assert.Equal("Grace", read.Name);
			Assert.False(read.Active);
			Assert.Equal(new DateTime(1906, 12, 9), read.Born);
			Assert.Equal("Colleague", read.Kind);

			// A fresh GET supplies new hidden state for the delete postback.
			page = Send("Default.aspx?edit=1", null);
			page = PostBack(page, new NameValueCollection { { "Name_Bind", "Grace" }, { "Born_Bind", "12/09/1906 00:00:00" }, { "Kind_Bind", "Colleague" } }, "DeleteBtn");
			Assert.Equal("Contact deleted.", Status(page, "StatusPanel"));
			Assert.Null(_broker.Retrieve(typeof(Contact), 1));
		}

		[Fact]
		public void BrokenConstraintShowsItsMessageAndSavesNothing()
		{
			// A new, empty contact already shows the constraint message on the first GET.
			string page = Send("Default.aspx?edit=new", null);
			Assert.Contains("A contact needs a name.", page);
			page = PostBack(page, new NameValueCollection { { "Name_Bind", "" }, { "Born_Bind", "01/01/2000 00:00:00" }, { "Kind_Bind", "Friend" } }, "SaveBtn");
			Assert.Equal("Please correct errors before persisting.", Status(page, "StatusPanel"));
			// The count stays 1, meaning only the seeded contact exists.
			Assert.Equal(1L, _broker.RetrieveMatchCount(new Conjunction(typeof(Contact), CriteriaConjunction.And)));
		}

		[Fact]
		public void EntityControlEditsTheContactInsideAPage()
		{
			// Inside the EntityControl, field names gain a "Panel$" prefix and element ids a
			// "Panel_" prefix.
			string page = Send("Panel.aspx?id=1", null);
			Assert.Equal("Ada", Value(page, "Panel$Name_Bind"));
			page = PostBack(page, new NameValueCollection { { "Panel$Name_Bind", "Ada Lovelace" }, { "Panel$Active_Bind", "on" }, { "Panel$Kind_Bind", "Family" } }, "Panel$SaveBtn");
			Assert.Equal("Contact saved.", Status(page, "Panel_StatusPanel"));
			Assert.Equal("Ada Lovelace", ((Contact)_broker.Retrieve(typeof(Contact), 1)).Name);
		}
	}
}
