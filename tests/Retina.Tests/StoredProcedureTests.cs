/*
 * Runs one save, change, read and delete of a customer through each stored-procedure persister
 * against a live database. The constructor makes the store, wraps it in a broker and recreates the
 * Customer and Order tables. It then runs each subclass's procedure scripts, so the procedures are
 * made after the tables they use. Subclasses give only the store with its persister and the four
 * scripts. The SQL Server variants share one script set and differ only in store class and
 * persister.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Retina.DataStore.MsSql;
using Retina.DataStoreBrokers.Department;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// The stored-procedure persisters: a customer saved, read by id and deleted through the procedures
	/// Customer_Insert, Customer_Update, Customer_Select and Customer_Delete that the database holds.
	/// </summary>
	public abstract class StoredProcedureTests
	{
		protected readonly IDataStore Store;
		protected readonly IDataStoreBroker Broker;

		protected StoredProcedureTests()
		{
			Store = CreateStore();
			Broker = new DataStoreBroker(Store);
			Store.GetBuilder().CreateTable(typeof(Customer), true);
			Store.GetBuilder().CreateTable(typeof(Order), true);
			foreach (string procedure in Procedures)
			{
				Broker.ExecuteQueryScript(new SqlQueryScript(procedure));
			}
		}

		/// <summary>
		/// The store, with its stored-procedure persister.
		/// </summary>
		protected abstract IDataStore CreateStore();

		/// <summary>
		/// The statements that make the four procedures.
		/// </summary>
		protected abstract string[] Procedures { get; }

		[Fact]
		public void ProceduresSaveRetrieveAndDeleteACustomer()
		{
			List<string> called = new List<string>();
			// CommandText is trimmed of quotes and brackets, so quoted or bracketed names compare
			// equal to the bare procedure name.
			PersistenceActionDelegate listener = (defn, entity, action, txnId, command) => called.Add(command.CommandType + " " + command.CommandText.Trim('"', '[', ']'));
			// The event is static, so the listener is removed in finally, even when an assertion
			// fails, to keep it out of later tests.
			AuditManager.OnPersistenceAction += listener;
			Customer customer = new Customer { Name = "Ada", City = "London", Active = true, Since = new DateTime(2020, 5, 17), Credit = 10m };
			Customer read;
			try
			{
				Broker.Persist(customer);
				// The key is only known after the insert procedure returns it, so a positive Id
				// shows the persister read it back into the entity.
				Assert.True(customer.Id > 0);

				customer.City = "Paris";
				Broker.Persist(customer);
				read = (Customer)Broker.Retrieve(typeof(Customer), customer.Id);
				Assert.Equal("Ada", read.Name);
				Assert.Equal("Paris", read.City);
				Assert.Equal(10m, read.Credit);

				Broker.Delete(read);
			}
			finally
			{
				AuditManager.OnPersistenceAction -= listener;
			}
			// The expected list has no Customer_Select, so the reads made between the writes are
			// not reported through this event.
			Assert.Equal(new[] { "StoredProcedure Customer_Insert", "StoredProcedure Customer_Update", "StoredProcedure Customer_Delete" }, called.ToArray());
			Assert.Null(Broker.Retrieve(typeof(Customer), customer.Id));
			// An empty And conjunction puts no condition on Customer, so a count of zero means the
			// table is empty again.
			Assert.Equal(0L, Broker.RetrieveMatchCount(new Conjunction(typeof(Customer), CriteriaConjunction.And)));
		}
	}

	public class PostgreStoredProcedureTests : StoredProcedureTests
	{
		protected override IDataStore CreateStore()
		{
			// Settings.Postgre(null) takes the database name from RETINA_PG_DATABASE or its
			// default.
			IDataStore store = new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(null));
			store.SetPersister(new Retina.DataStore.Postgre.Postgre7EntityPersisterSP(new NameValueCollection()));
			return store;
		}

		// Functions: the persister calls them as SELECT * FROM "Customer_Insert"("Name1" := ..., ...).
		protected override string[] Procedures
		{
			get
			{
				// Positional $1 to $n follow the declared argument order, whose names match the
				// persister's numbering: insert starts at Name1 with no Id, and update puts the
				// key last as Id5.
				return new[]
				{
					"CREATE OR REPLACE FUNCTION \"Customer_Insert\"(\"Name1\" varchar, \"City2\" varchar, \"Active3\" boolean, \"Since4\" timestamp, \"Credit5\" numeric) RETURNS TABLE(\"Id\" int) AS " +
						"'INSERT INTO \"Customer\" (\"Name\", \"City\", \"Active\", \"Since\", \"Credit\") VALUES ($1, $2, $3, $4, $5) RETURNING \"Id\"' LANGUAGE sql",
					"CREATE OR REPLACE FUNCTION \"Customer_Update\"(\"Name0\" varchar, \"City1\" varchar, \"Active2\" boolean, \"Since3\" timestamp, \"Credit4\" numeric, \"Id5\" int) RETURNS SETOF int AS " +
						"'UPDATE \"Customer\" SET \"Name\" = $1, \"City\" = $2, \"Active\" = $3, \"Since\" = $4, \"Credit\" = $5 WHERE \"Id\" = $6 RETURNING 1' LANGUAGE sql",
					"CREATE OR REPLACE FUNCTION \"Customer_Select\"(\"Id0\" int) RETURNS TABLE(\"Name\" varchar, \"City\" varchar, \"Active\" boolean, \"Since\" timestamp, \"Credit\" numeric) AS " +
						"'SELECT \"Name\", \"City\", \"Active\", \"Since\", \"Credit\" FROM \"Customer\" WHERE \"Id\" = $1' LANGUAGE sql",
					"CREATE OR REPLACE FUNCTION \"Customer_Delete\"(\"Id0\" int) RETURNS void AS 'DELETE FROM \"Customer\" WHERE \"Id\" = $1' LANGUAGE sql"
				};
			}
		}
	}

	public class SqlServerStoredProcedureTests : StoredProcedureTests
	{
		protected static NameValueCollection Parameters
		{
			// Builds a new collection on every read, pointing all SQL Server variants at the
			// RetinaProcedures database.
			get { return new NameValueCollection { { "Server", Settings.Get("RETINA_MSSQL_SERVER", "127.0.0.1,14333") }, { "Database", "RetinaProcedures" }, { "User", "sa" }, { "Password", "x" } }; }
		}

		protected override IDataStore CreateStore()
		{
			// The plain store with the base stored-procedure persister; the subclasses below keep
			// the scripts and replace only these two choices.
			IDataStore store = new SqlDataStore(Parameters);
			store.GetBuilder().Create(false);
			store.SetPersister(new SqlEntityPersisterSP());
			return store;
		}

		// The key comes back in the output parameter @Id0.
		protected override string[] Procedures
		{
			get
			{
				// Each CREATE PROCEDURE is its own script, since SQL Server requires it to be the
				// only statement in its batch.
				return new[]
				{
					"CREATE PROCEDURE Customer_Insert @Id0 int OUTPUT, @Name1 nvarchar(255), @City2 nvarchar(40), @Active3 bit, @Since4 datetime, @Credit5 decimal AS " +
						"INSERT INTO [Customer] ([Name], [City], [Active], [Since], [Credit]) VALUES (@Name1, @City2, @Active3, @Since4, @Credit5); SET @Id0 = SCOPE_IDENTITY()",
					"CREATE PROCEDURE Customer_Update @Name0 nvarchar(255), @City1 nvarchar(40), @Active2 bit, @Since3 datetime, @Credit4 decimal, @Id5 int AS " +
						"UPDATE [Customer] SET [Name] = @Name0, [City] = @City1, [Active] = @Active2, [Since] = @Since3, [Credit] = @Credit4 WHERE [Id] = @Id5",
					"CREATE PROCEDURE Customer_Select @Id0 int AS SELECT [Name], [City], [Active], [Since], [Credit] FROM [Customer] WHERE [Id] = @Id0",
					"CREATE PROCEDURE Customer_Delete @Id0 int AS DELETE FROM [Customer] WHERE [Id] = @Id0"
				};
			}
		}
	}

	/// <summary>
	/// Same scripts and database, with the 2005 persister on the plain store.
	/// </summary>
	public class SqlServer2005StoredProcedureTests : SqlServerStoredProcedureTests
	{
		protected override IDataStore CreateStore()
		{
			IDataStore store = new SqlDataStore(Parameters);
			store.GetBuilder().Create(false);
			store.SetPersister(new Sql2005EntityPersisterSP());
			return store;
		}
	}

	/// <summary>
	/// Same scripts and database, with the 2008 store class and its own persister.
	/// </summary>
	public class SqlServer2008StoredProcedureTests : SqlServerStoredProcedureTests
	{
		protected override IDataStore CreateStore()
		{
			IDataStore store = new Sql2008DataStore(Parameters);
			store.GetBuilder().Create(false);
			store.SetPersister(new Sql2008EntityPersisterSP());
			return store;
		}
	}
}
