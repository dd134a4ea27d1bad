/*
 * Checks the SQL of stores that cannot be reached here by reading the text their builders and
 * persisters produce. Created clears a recording connection, runs CreateTable and returns the
 * recorded DDL. Sql calls a persister's command method by reflection and returns its text. Matches
 * builds one Name criterion on Customer and keeps only its WHERE condition. The tests compare
 * these strings exactly or by prefix, suffix or substring, so any change in spacing or quoting
 * shows up here.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// Oracle (009, 010) and Access (003) can't run here, so their jobs are checked by the SQL their
	/// builders and persisters give, on stores made from configuration parameters whose connections keep
	/// the statements instead of sending them.
	/// </summary>
	public class SqlTextTests
	{
		private static NameValueCollection OracleParameters()
		{
			// The Database value becomes the schema qualifier in Oracle's CREATE TABLE, as in
			// "retina"."Customer".
			return new NameValueCollection { { "DataSource", "orcl" }, { "Database", "retina" }, { "User", "retina" }, { "Password", "retina" } };
		}

		private static List<string> Created(IDataStore store, RecordingConnection connection, Type type)
		{
			// Clearing drops statements left from earlier calls on the same store; the returned
			// list is the connection's own, so a later call changes it.
			connection.Statements.Clear();
			store.GetBuilder().CreateTable(type, true);
			return connection.Statements;
		}

		private static string Sql(IDataStore store, Type type, string command)
		{
			EntityStorageDefn defn = EntityDefnCache.Get(type);
			// Found by name and exact signature with non-public binding, so protected command
			// builders can be called as well as public ones.
			MethodInfo method = typeof(BaseEntityPersister).GetMethod(command, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IDataStore), typeof(EntityStorageDefn) }, null);
			return ((IDbCommand)method.Invoke(store.GetPersister(), new object[] { store, defn })).CommandText;
		}

		private static string Matches(IDataStore store, CriteriaOperator op)
		{
			Criteria criteria = new Expression(new FieldArgument(typeof(Customer), "Name"), op, new Argument("x"));
			string sql = ((BaseEntityPersister)store.GetPersister()).GetSelectMatchesCommand(store, EntityDefnCache.Get(typeof(Customer)), criteria).CommandText;
			// " WHERE " is seven characters, so the substring starts right after it and keeps only
			// the condition.
			return sql.Substring(sql.IndexOf(" WHERE ") + 7);
		}

		[Fact]
		public void Oracle9CreatesKeysFromASequenceThroughATrigger()
		{
			RecordedOracle9DataStore store = new RecordedOracle9DataStore(OracleParameters());
			List<string> ddl = Created(store, store.Connection, typeof(Customer));
			// Dropping runs in the reverse of the creation order checked below: trigger, then
			// sequence, then table.
			Assert.Equal(new[] { "DROP TRIGGER \"Customer_bir\"", "DROP SEQUENCE \"Customer_seq\"", "DROP TABLE \"Customer\"" }, ddl.Take(3));
			Assert.Equal("CREATE TABLE \"retina\".\"Customer\" (\"Id\" INT NOT NULL,\"Name\" VARCHAR2(255) NOT NULL,\"City\" VARCHAR2(40) NULL,\"Active\" SMALLINT NOT NULL,\"Since\" DATE NOT NULL,\"Credit\" NUMERIC NULL, PRIMARY KEY(\"Id\" ))", ddl[3]);
			Assert.Equal("CREATE SEQUENCE \"Customer_seq\"", ddl[4]);
			Assert.StartsWith("CREATE OR REPLACE TRIGGER \"Customer_bir\" BEFORE INSERT ON \"Customer\"", ddl[5]);
			Assert.Contains("SELECT \"Customer_seq\".NEXTVAL INTO :new.\"Id\" FROM dual;", ddl[5]);

			// Id is filled by the trigger and left out; parameter suffixes follow field position,
			// so with Id at 0 omitted the first is :Name1.
			Assert.Equal("INSERT INTO \"Customer\" ( \"Name\", \"City\", \"Active\", \"Since\", \"Credit\" )  VALUES ( :Name1, :City2, :Active3, :Since4, :Credit5 )", Sql(store, typeof(Customer), "GetInsertCommand"));
			// CURRVAL returns the value NEXTVAL last gave in this session, which is the key the
			// trigger just assigned.
			Assert.Equal("SELECT \"Customer_seq\".CURRVAL AS \"Id\" FROM dual", ((BaseEntityPersister)store.GetPersister()).GetIdentitySelectString(store, ":Id0", EntityDefnCache.Get(typeof(Customer)).KeyDefns[0]));
			Assert.Equal("SELECT \"Customer\".\"Name\", \"Customer\".\"City\", \"Customer\".\"Active\", \"Customer\".\"Since\", \"Customer\".\"Credit\" FROM \"Customer\" WHERE \"Customer\".\"Id\" = :Id0", Sql(store, typeof(Customer), "GetSelectCommand"));
			Assert.Equal("DELETE FROM \"Customer\" WHERE \"Customer\".\"Id\" = :Id0", Sql(store, typeof(Customer), "GetDeleteCommand"));
		}

		[Fact]
		public void OracleTimestampsAreSetByTheDatabaseOnInsertAndUpdate()
		{
			RecordedOracle9DataStore oracle9 = new RecordedOracle9DataStore(OracleParameters());
			// Index 1 is the CREATE TABLE, as Note's DDL has a single DROP before it; unlike
			// Customer, Note's Id is passed in the insert as :Id0.
			Assert.Contains("\"Timestamp\" TIMESTAMP DEFAULT SYSTIMESTAMP NOT NULL", Created(oracle9, oracle9.Connection, typeof(Note))[1]);
			Assert.Equal("INSERT INTO \"Note\" ( \"Id\", \"Text\", \"Timestamp\" )  VALUES ( :Id0, :Text1, SYSTIMESTAMP )", Sql(oracle9, typeof(Note), "GetInsertCommand"));
			// The update writes a fresh database time and matches the old one in WHERE, so a row
			// changed since it was read is not updated.
			Assert.Equal("UPDATE \"Note\" SET \"Text\" = :Text0, \"Timestamp\" = SYSTIMESTAMP WHERE \"Id\" = :Id1 AND \"Timestamp\" = :Timestamp2", Sql(oracle9, typeof(Note), "GetUpdateCommand"));

			RecordedOracle8DataStore oracle8 = new RecordedOracle8DataStore(OracleParameters());
			// The Oracle 8 store writes DATE with SYSDATE where the Oracle 9 store writes
			// TIMESTAMP with SYSTIMESTAMP.
			Assert.Contains("\"Timestamp\" DATE DEFAULT SYSDATE NOT NULL", Created(oracle8, oracle8.Connection, typeof(Note))[1]);
			Assert.Equal("INSERT INTO \"Note\" ( \"Id\", \"Text\", \"Timestamp\" )  VALUES ( :Id0, :Text1, SYSDATE )", Sql(oracle8, typeof(Note), "GetInsertCommand"));
		}

		[Fact]
		public void OracleCriteriaJoinPatternsWithTheirConcatenationAndPageByRownum()
		{
			foreach (IDataStore store in new IDataStore[] { new RecordedOracle9DataStore(OracleParameters()), new RecordedOracle8DataStore(OracleParameters()) })
			{
				// Both Oracle stores build LIKE patterns by || concatenation around the bound
				// value; the NOT forms wrap the same text in NOT (...).
				Assert.Equal("\"Customer\".\"Name\" LIKE ('%' || :Name0 || '%')", Matches(store, CriteriaOperator.Contains));
				Assert.Equal("\"Customer\".\"Name\" LIKE (:Name0 || '%')", Matches(store, CriteriaOperator.StartsWith));
				Assert.Equal("\"Customer\".\"Name\" LIKE ('%' || :Name0)", Matches(store, CriteriaOperator.EndsWith));
				Assert.Equal("NOT (\"Customer\".\"Name\" LIKE ('%' || :Name0 || '%'))", Matches(store, CriteriaOperator.NotContains));
				Assert.Equal("NOT (\"Customer\".\"Name\" LIKE (:Name0 || '%'))", Matches(store, CriteriaOperator.NotStartsWith));
				Assert.Equal("NOT (\"Customer\".\"Name\" LIKE ('%' || :Name0))", Matches(store, CriteriaOperator.NotEndsWith));
				// Between binds two values, named from the field's parameter with From and To
				// suffixes.
				Assert.Equal("\"Customer\".\"Name\" BETWEEN :Name0BetweenFrom AND :Name0BetweenTo", Matches(store, CriteriaOperator.Between));
			}

			RecordedOracle8DataStore oracle8 = new RecordedOracle8DataStore(OracleParameters());
			Conjunction byItem = new Conjunction(typeof(Customer), CriteriaConjunction.And);
			// A criterion on an Order field inside a Customer conjunction makes the persister add
			// CustomerOrder to FROM and join it on CustomerId = Customer.Id.
			byItem.Add(new Expression(new FieldArgument(typeof(Order), "Item"), CriteriaOperator.Equal, new Argument("i")));
			IDbCommand command = ((BaseEntityPersister)oracle8.GetPersister()).GetSelectMatchesCommand(oracle8, EntityDefnCache.Get(typeof(Customer)), byItem);
			Assert.EndsWith("FROM \"Customer\" , \"CustomerOrder\" WHERE \"CustomerOrder\".\"CustomerId\" = \"Customer\".\"Id\" AND \"CustomerOrder\".\"Item\" = :Item0", command.CommandText);
			// Saved before paging, because PrepareCommandForPaging replaces this command's text in
			// place.
			string select = command.CommandText;
			((BaseEntityPersister)oracle8.GetPersister()).PrepareCommandForPaging(oracle8, EntityDefnCache.Get(typeof(Customer)), command, 11, 20);
			// With first row 11 and last row 20, the inner query stops at rownum 20 and the outer
			// keeps row_num above 10, so rows 11 to 20 come back.
			Assert.Equal("SELECT t2.* FROM ( SELECT t1.*, rownum AS row_num FROM ( " + select + " ) t1 WHERE rownum <= 20 ) t2 WHERE row_num > 10", command.CommandText);
		}

		[Fact]
		public void AccessCreatesJetTablesAndReadsIdentities()
		{
			RecordedAccessDataStore store = new RecordedAccessDataStore(new NameValueCollection { { "Database", "retina.mdb" } });
			List<string> ddl = Created(store, store.Connection, typeof(Customer));
			Assert.Equal("DROP TABLE [Customer];\n\n", ddl[0]);
			// Each NOT NULL column gets a constraint named Table_Column, the nullable City gets
			// none, and Id is a counter through LONG IDENTITY (1, 1).
			Assert.Equal("CREATE TABLE [Customer] (\n [Id] LONG IDENTITY (1, 1) CONSTRAINT [Customer_Id] NOT NULL  ,\n  [Name] TEXT (255) CONSTRAINT [Customer_Name] NOT NULL  ,\n  [City] TEXT (40)  ,\n  [Active] BIT CONSTRAINT [Customer_Active] NOT NULL  ,\n  [Since] DATETIME CONSTRAINT [Customer_Since] NOT NULL  ,\n  [Credit] CURRENCY \n);\n", ddl[1]);
			// The primary key is a separate CREATE INDEX ... WITH PRIMARY, the third statement,
			// not a clause of CREATE TABLE.
			Assert.Equal("CREATE INDEX [PK_Customer] ON [Customer] ([Id] )  WITH PRIMARY;\n", ddl[2]);
			Assert.Equal("SELECT @@IDENTITY AS [Id];", ((BaseEntityPersister)store.GetPersister()).GetIdentitySelectString(store, "@Id0", EntityDefnCache.Get(typeof(Customer)).KeyDefns[0]));
			// Access sets Note's timestamp with Now(), and its LIKE patterns join with + rather
			// than ||.
			Assert.Equal("INSERT INTO [Note] ( [Id], [Text], [Timestamp] )  VALUES ( @Id0, @Text1, Now() )", Sql(store, typeof(Note), "GetInsertCommand"));
			Assert.Equal("[Customer].[Name] LIKE ('%' + @Name0)", Matches(store, CriteriaOperator.EndsWith));
		}
	
		[Fact]
		public void StoredProcedurePersistersCallTheTablesProcedures()
		{
			RecordedOracle9DataStore oracle = new RecordedOracle9DataStore(OracleParameters());
			// SetPersister replaces the default persister, so the commands below come from the
			// procedure variants on the same recording stores.
			oracle.SetPersister(new Retina.DataStore.Oracle.Oracle9EntityPersisterSP(new NameValueCollection()));
			RecordedAccessDataStore access = new RecordedAccessDataStore(new NameValueCollection { { "Database", "retina.mdb" } });
			access.SetPersister(new Retina.DataStore.Access.AccessEntityPersisterSP(new NameValueCollection()));
			foreach (IDataStore store in new IDataStore[] { oracle, access })
			{
				BaseEntityPersister persister = (BaseEntityPersister)store.GetPersister();
				EntityStorageDefn defn = EntityDefnCache.Get(typeof(Customer));
				IDbCommand insert = persister.GetInsertCommand(store, defn);
				Assert.Equal(CommandType.StoredProcedure, insert.CommandType);
				// Expected names come from the store's GetQualifiedName, so the check holds
				// whatever quoting each store applies.
				Assert.Equal(store.GetQualifiedName("Customer_Insert"), insert.CommandText);
				// Unlike the plain insert, the procedure call passes Id0 too; prefixes differ by
				// store, colon for Oracle and @ for Access, so they are trimmed first.
				Assert.Equal(new[] { "Id0", "Name1", "City2", "Active3", "Since4", "Credit5" }, insert.Parameters.Cast<IDataParameter>().Select(p => p.ParameterName.TrimStart(':', '@')));
				Assert.Equal(store.GetQualifiedName("Customer_Select"), persister.GetSelectCommand(store, defn).CommandText);
				Assert.Equal(store.GetQualifiedName("Customer_Update"), Sql(store, typeof(Customer), "GetUpdateCommand"));
				Assert.Equal(store.GetQualifiedName("Customer_Delete"), Sql(store, typeof(Customer), "GetDeleteCommand"));
			}
		}
	}
}
