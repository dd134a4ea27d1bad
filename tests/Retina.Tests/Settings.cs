using System;
using System.Collections.Specialized;

// The job tests of every store share the databases, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Retina.Tests
{
	/// <summary>
	/// Where the test servers are: environment variables, defaulting to what .ci/run starts on this machine.
	/// </summary>
	internal static class Settings
	{
		internal static string Get(string name, string fallback)
		{
			return Environment.GetEnvironmentVariable(name) ?? fallback;
		}

		/// <summary>
		/// The SQL Server stand-in (stubs/SqlServer) that .ci/run starts, as a connection string for a catalog.
		/// </summary>
		internal static string SqlServer(string catalog)
		{
			return "Server=" + Get("RETINA_MSSQL_SERVER", "127.0.0.1,14333") + ";User ID=sa;Password=x;Initial Catalog=" + catalog;
		}

		/// <summary>
		/// The example web site (examples/WebForms) behind the nginx that .ci/run starts.
		/// </summary>
		internal static string WebSite
		{
			get { return Get("RETINA_WEB_URL", "http://127.0.0.1:8089/"); }
		}

		internal static NameValueCollection MySql(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Server", Get("RETINA_MY_HOST", "127.0.0.1"));
			parameters.Add("Port", Get("RETINA_MY_PORT", "13306"));
			parameters.Add("Database", database ?? Get("RETINA_MY_DATABASE", "retina"));
			parameters.Add("User", Get("RETINA_MY_USER", "retina"));
			parameters.Add("Password", Get("RETINA_MY_PASSWORD", "retina"));
			return parameters;
		}

		internal static NameValueCollection Postgre(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Server", Get("RETINA_PG_HOST", "127.0.0.1"));
			parameters.Add("Port", Get("RETINA_PG_PORT", "15432"));
			parameters.Add("Database", database ?? Get("RETINA_PG_DATABASE", "retina"));
			parameters.Add("User", Get("RETINA_PG_USER", "retina"));
			parameters.Add("Password", Get("RETINA_PG_PASSWORD", "retina"));
			return parameters;
		}
	}
}
