/*
 * Runs the shared jobs on stores that keep their data in a local file. Each subclass only says how
 * to make its store from a database name. The base class builds the file path, makes the store on
 * the default file and has its builder create the schema before the jobs run. It declines the
 * tag-count procedure step by returning false.
 */
using System.Collections.Specialized;
using System.IO;
using Retina;
using Retina.DataStore.MsSql;

namespace Retina.Tests
{
	/// <summary>
	/// The jobs on the stores kept in a file of their own, run on their SQLite stand-ins.
	/// </summary>
	public abstract class EmbeddedJobTests : JobTests
	{
		/// <summary>
		/// Every database file goes in a retina-tests folder under the temp path, which is created
		/// if missing; a null name falls back to retina, so File(null, ".sdf") gives
		/// &lt;temp&gt;/retina-tests/retina.sdf.
		/// </summary>
		protected static string File(string database, string extension)
		{
			string folder = Path.Combine(Path.GetTempPath(), "retina-tests");
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, (database ?? "retina") + extension);
		}

		protected override IDataStore CreateStore()
		{
			IDataStore store = CreateStoreOnDatabase(null);
			store.GetBuilder().Create(false);
			return store;
		}

		protected override bool CreateTagCountProcedure()
		{
			return false;
		}
	}

	public class SqlServerCeJobTests : EmbeddedJobTests
	{
		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Database", File(database, ".sdf"));
			return new CompactSqlDataStore(parameters);
		}
	}

	public class SharpHsqlJobTests : EmbeddedJobTests
	{
		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Database", File(database, string.Empty));
			return new Retina.DataStore.SharpHsql.SharpHsqlDataStore(parameters);
		}
	}

	public class VistaDB3JobTests : EmbeddedJobTests
	{
		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			// NameValueCollection keys compare case-insensitively by default, so this lowercase
			// key matches Database.
			parameters.Add("database", File(database, ".vdb3"));
			return new Retina.DataStore.VistaDB3.VistaDB3DataStore(parameters);
		}
	}
}
