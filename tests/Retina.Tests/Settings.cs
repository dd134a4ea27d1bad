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
			return Server("RETINA_MY_", "13306", database);
		}

		internal static NameValueCollection Postgre(string database)
		{
			return Server("RETINA_PG_", "15432", database);
		}

		/// <summary>
		/// A database server's parameters, read from the environment variables with the prefix.
		/// </summary>
		private static NameValueCollection Server(string prefix, string port, string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Server", Get(prefix + "HOST", "127.0.0.1"));
			parameters.Add("Port", Get(prefix + "PORT", port));
			parameters.Add("Database", database ?? Get(prefix + "DATABASE", "retina"));
			parameters.Add("User", Get(prefix + "USER", "retina"));
			parameters.Add("Password", Get(prefix + "PASSWORD", "retina"));
			return parameters;
		}
	}
}
