/*
 * Runs the shared jobs on three SQL Server setups that differ only in store class or persister.
 * Each subclass names its own catalog, and CreateStore opens the store on it. Parameters builds
 * the server, database and login from RETINA_MSSQL_SERVER or its local default. Unlike the file
 * stores, these create the tag_count procedure through the broker and report true. The 2008 setup
 * also checks that its date types round-trip.
 */
using System;
using System.Collections.Specialized;
using Retina;
using Retina.DataStore.MsSql;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// The jobs on the SQL Server providers, through the SQL Server stand-in.
	/// </summary>
	public abstract class SqlServerJobTests : JobTests
	{
		/// <summary>
		/// A separate catalog per subclass, so the three setups never share tables.
		/// </summary>
		protected abstract string Catalog { get; }

		protected override IDataStore CreateStore()
		{
			return CreateStoreOnDatabase(Catalog);
		}

		protected static NameValueCollection Parameters(string database)
		{
			NameValueCollection parameters = new NameValueCollection();
			parameters.Add("Server", Settings.Get("RETINA_MSSQL_SERVER", "127.0.0.1,14333"));
			parameters.Add("Database", database);
			parameters.Add("User", "sa");
			parameters.Add("Password", "x");
			return parameters;
		}

		protected override bool CreateTagCountProcedure()
		{
			Broker.ExecuteQueryScript(new SqlQueryScript("CREATE PROCEDURE tag_count AS SELECT COUNT(*) FROM [Tag]"));
			return true;
		}
	}

	public class SqlServer2000JobTests : SqlServerJobTests
	{
		protected override string Catalog { get { return "Retina2000"; } }

		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			return new SqlDataStore(Parameters(database));
		}
	}

	public class SqlServer2005JobTests : SqlServerJobTests
	{
		protected override string Catalog { get { return "Retina2005"; } }

		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			IDataStore store = new SqlDataStore(Parameters(database));
			store.SetPersister(new Sql2005EntityPersister());
			return store;
		}
	}

	public class SqlServer2008JobTests : SqlServerJobTests
	{
		protected override string Catalog { get { return "Retina2008"; } }

		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			return new Sql2008DataStore(Parameters(database));
		}

		[Fact(Skip = "FILESTREAM columns are read through the SQL Server Native Client on Windows only.")]
		public override void BinaryColumnIsReadThroughAStream()
		{
		}

		[Fact]
		public void DatesKeepTheirSqlServer2008Types()
		{
			Store.GetBuilder().CreateTable(typeof(Appointment), true);
			Assert.Contains("[Day] date NOT NULL", Store.GetBuilder().GetTableCreateScript(typeof(Appointment), false));
			// The added 1234567 ticks put the time at 10:30:15.1234567, so the At assertion holds
			// only if all seven fractional digits survive the round trip.
			DateTime at = new DateTime(2021, 3, 4, 10, 30, 15).AddTicks(1234567);
			DateTimeOffset stamp = new DateTimeOffset(2021, 3, 4, 10, 30, 0, TimeSpan.FromHours(2));
			Broker.Persist(new Appointment { Id = 1, Day = at, At = at, Stamp = stamp });
			Appointment read = (Appointment)Broker.Retrieve(typeof(Appointment), 1);
			// Day carries DateDataType and is created as date, so only the date part comes back.
			Assert.Equal(at.Date, read.Day);
			Assert.Equal(at, read.At);
			Assert.Equal(stamp, read.Stamp);
			// DateTimeOffset equality compares instants only, so this line separately checks that
			// the +2 hour offset itself was kept.
			Assert.Equal(TimeSpan.FromHours(2), read.Stamp.Value.Offset);
		}
	}

	[TypeStorage(TableName = "Appointment", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Appointment : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage, DateDataType]
		public DateTime Day;

		[FieldStorage]
		public DateTime At;

		[FieldStorage, NullableDateTimeOffsetDataType]
		public DateTimeOffset? Stamp;
	}
}
