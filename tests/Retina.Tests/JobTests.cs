/*
 * Runs one set of persistence tests against each database store, driving a broker the way an
 * application would: save, read, query, delete, version checks, inheritance, transactions,
 * scripts, auditing and caching. The abstract base makes a fresh store and broker in its
 * constructor and builds the tables of TableTypes, so each test starts from empty tables.
 * Subclasses say only how a store is made, which broker wraps it and how the tag_count procedure
 * is created. Tests that need something only one database offers live in that store's subclass.
 * PostgreSQL connection strings and pooled connections are tested on their own, outside the shared
 * bodies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Retina;
using Retina.DataStoreBrokers.Department;
using Retina.Proxy;
using Retina.Utility;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// One test a job, run through the broker the way a program calls it. Each data store runs the same
	/// bodies through a subclass that says how its store is made.
	/// </summary>
	public abstract class JobTests
	{
		/// <summary>
		/// One entry per table the tests use; Dog is left out because it maps to the Animal table,
		/// which Animal already creates.
		/// </summary>
		protected static readonly Type[] TableTypes = { typeof(Customer), typeof(Order), typeof(Product), typeof(Tag), typeof(ProductTag), typeof(Note), typeof(Account), typeof(Person), typeof(Employee), typeof(Manager), typeof(Animal), typeof(Country), typeof(Photo), typeof(Team), typeof(Player) };

		/// <summary>
		/// Made anew for each test, since xUnit builds a new instance of the class for every test
		/// method.
		/// </summary>
		protected readonly IDataStore Store;
		protected readonly IDataStoreBroker Broker;

		protected JobTests()
		{
			// The store comes first because CreateBroker wraps it, and the tables are built before
			// any test body runs.
			Store = CreateStore();
			Broker = CreateBroker(Store);
			IDataStoreBuilder builder = Store.GetBuilder();
			foreach (Type type in TableTypes)
			{
				// Tables are built in array order; a test that saves a type missing from the array
				// has no table to write to.
				builder.CreateTable(type, true);
			}
		}

		protected abstract IDataStore CreateStore();

		/// <summary>
		/// Virtual so a subclass can supply its own broker while every test body stays the same.
		/// </summary>
		protected virtual IDataStoreBroker CreateBroker(IDataStore store)
		{
			return new DataStoreBroker(store);
		}

		/// <summary>
		/// Credit is left null, so the credit rule in Customer holds and the save goes through.
		/// </summary>
		protected Customer NewCustomer(string name, string city)
		{
			return new Customer { Name = name, City = city, Active = true, Since = new DateTime(2020, 5, 17) };
		}

		/// <summary>
		/// Builds a single field comparison, the field given by type and name and the value wrapped
		/// as a plain argument; callers add several to a Conjunction to combine them.
		/// </summary>
		protected static Criteria Where(Type type, string field, CriteriaOperator op, object value)
		{
			return new Expression(new FieldArgument(type, field), op, new Argument(value));
		}

		[Fact]
		public void SaveInsertsThenUpdatesWithKeysFromTheDatabase()
		{
			Customer customer = NewCustomer("Ada", "London");
			Broker.Persist(customer);
			// The database generates the key on insert and it is written back into the entity,
			// which stops being new, so the second Persist takes the update path.
			Assert.True(customer.Id > 0);
			Assert.False(customer.IsNew);

			customer.City = "Paris";
			Broker.Persist(customer);

			// Reading back checks that the update changed only City and that a freshly read entity
			// carries no pending changes.
			Customer read = (Customer)Broker.Retrieve(typeof(Customer), customer.Id);
			Assert.Equal("Ada", read.Name);
			Assert.Equal("Paris", read.City);
			Assert.Equal(new DateTime(2020, 5, 17), read.Since);
			Assert.False(read.IsDirty);
		}

		[Fact]
		public void CreateMakesTheDatabaseItsStoreNames()
		{
			// The store points at a separate database named by the test, and Create(true) makes
			// that database before any table goes into it.
			IDataStore created = CreateStoreOnDatabase("retina_created");
			created.GetBuilder().Create(true);
			created.GetBuilder().CreateTable(typeof(Tag), true);
			new DataStoreBroker(created).Persist(new Tag { Id = 1, Label = "new" });
			Assert.Equal("new", ((Tag)new DataStoreBroker(created).Retrieve(typeof(Tag), 1)).Label);

			// After the database is created a second time, its Tag table is gone, so the next read
			// is expected to throw.
			created.GetBuilder().Create(true);
			Assert.ThrowsAny<Exception>(() => new DataStoreBroker(created).Retrieve(typeof(Tag), 1));
		}

		[Fact]
		public void KeysGeneratedByRetinaAndChildrenAreSavedWithTheirParent()
		{
			Customer customer = NewCustomer("Grace", "Arlington");
			// No Number is set on the orders; the client-side generator fills it during the save.
			customer.Orders.Add(new Order { Customer = customer, Item = "Compiler", Quantity = 2 });
			customer.Orders.Add(new Order { Customer = customer, Item = "Nanosecond", Quantity = 5 });
			// Saving the customer saves its orders too, and each order's CustomerId ends up equal
			// to the key the customer received.
			Broker.Persist(customer);

			Order first = customer.Orders[0];
			Assert.StartsWith("ORD-", first.Number);
			Assert.Equal(customer.Id, first.CustomerId);

			Order read = (Order)Broker.Retrieve(typeof(Order), first.Number);
			Assert.Equal("Compiler", read.Item);
			// The customer reference is lazy, so the read order holds a proxy that loads the
			// customer when it is first used.
			Assert.IsAssignableFrom<IRetinaProxy>(read.Customer);
			Assert.Equal("Grace", read.Customer.Name);

			Customer owner = (Customer)Broker.Retrieve(typeof(Customer), customer.Id);
			// Items are sorted before the comparison because the collection comes in no set order.
			Assert.Equal(new[] { "Compiler", "Nanosecond" }, owner.Orders.Select(o => o.Item).OrderBy(i => i).ToArray());
		}

		[Fact]
		public void ManyToManyLinksAreAddedAndRemoved()
		{
			Tag red = new Tag { Id = 1, Label = "red" }, big = new Tag { Id = 2, Label = "big" };
			Broker.Persist(red);
			Broker.Persist(big);
			Product product = new Product { Id = Guid.NewGuid(), Name = "Ball" };
			product.Tags.Add(red);
			product.Tags.Add(big);
			// The tags are saved on their own first; the product's save then writes one ProductTag
			// row for each tag in its list.
			Broker.Persist(product);

			Product read = (Product)Broker.Retrieve(typeof(Product), product.Id);
			Assert.Equal(2, read.Tags.Count);
			// Removing a tag from the list and saving deletes only the link row, and the last
			// assertion shows the tag itself is still stored.
			read.Tags.Remove(read.Tags.First(t => t.Id == 1));
			read.Name = "Red-less ball";
			Broker.Persist(read);

			Product again = (Product)Broker.Retrieve(typeof(Product), product.Id);
			Assert.Equal(new[] { "big" }, again.Tags.Select(t => t.Label).ToArray());
			Assert.NotNull(Broker.Retrieve(typeof(Tag), 1));
		}

		[Fact]
		public void TimestampVersionRefusesAStaleUpdate()
		{
			Broker.Persist(new Note { Id = 1, Text = "first" });
			Note mine = (Note)Broker.Retrieve(typeof(Note), 1);
			Note theirs = (Note)Broker.Retrieve(typeof(Note), 1);
			// The pause lets the next save write a timestamp different from the one both copies
			// read, so the stale copy can be told apart.
			System.Threading.Thread.Sleep(20);
			theirs.Text = "theirs";
			Broker.Persist(theirs);
			mine.Text = "mine";
			// This copy still carries the old timestamp, so its update is refused and the other
			// save's text stays in place.
			Assert.Throws<ConcurrencyException>(() => Broker.Persist(mine));
			Assert.Equal("theirs", ((Note)Broker.Retrieve(typeof(Note), 1)).Text);
		}

		[Fact]
		public void FieldVersionRefusesAStaleUpdate()
		{
			Broker.Persist(new Account { Id = 1, Balance = 10m, Owner = "Ann" });
			Account mine = (Account)Broker.Retrieve(typeof(Account), 1);
			Account theirs = (Account)Broker.Retrieve(typeof(Account), 1);
			// Balance is the version field: after this save the stored balance is 20, while the
			// first copy still expects 10, so its update is refused.
			theirs.Balance = 20m;
			Broker.Persist(theirs);
			mine.Balance = 30m;
			Assert.Throws<ConcurrencyException>(() => Broker.Persist(mine));
		}

		[Fact]
		public void InheritanceMapsOneTablePerTypeAndTypeBasedMapping()
		{
			// With one table per type, an employee is written as a Person row holding Id and Name
			// and an Employee row holding Title, both with key 7, so a read as either type finds
			// it.
			Broker.Persist(new Employee { Id = 7, Name = "Linus", Title = "Engineer" });
			Employee employee = (Employee)Broker.Retrieve(typeof(Employee), 7);
			Assert.Equal("Linus", employee.Name);
			Assert.Equal("Engineer", employee.Title);
			Assert.Equal("Linus", ((Person)Broker.Retrieve(typeof(Person), 7)).Name);
			Broker.Persist(new Manager { Id = 8, Name = "Grace", Team = "Compilers" });
			Assert.Equal("Compilers", ((Manager)Broker.Retrieve(typeof(Manager), 8)).Team);

			// Animal and Dog share the Animal table, and the Kind column tells a Dog row apart.
			Broker.Persist(new Animal { Id = 1, Name = "Tom" });
			Broker.Persist(new Dog { Id = 2, Name = "Rex" });
			Broker.Persist(new Dog { Id = 3, Name = "Fido" });
			// The selector keeps only rows whose Kind is Dog, which leaves out the plain animal;
			// NotEqual then leaves out one of the two dogs, so one name remains.
			IEntitySet dogs = Broker.RetrieveMatches(Where(typeof(Dog), "Name", CriteriaOperator.NotEqual, "Fido"));
			Assert.Equal(new[] { "Rex" }, dogs.Cast<Dog>().Select(d => d.Name).ToArray());
			Assert.Equal("Dog", ((Dog)Broker.Retrieve(typeof(Dog), 2)).Kind);
			// Id 1 was saved as a plain Animal, so a read of it as a Dog finds nothing.
			Assert.Null(Broker.Retrieve(typeof(Dog), 1));
		}

		[Fact]
		public void RetrieveStopsAtMaxDepth()
		{
			Product product = new Product { Id = Guid.NewGuid(), Name = "Kite" };
			Tag tag = new Tag { Id = 5, Label = "air" };
			Broker.Persist(tag);
			product.Tags.Add(tag);
			Broker.Persist(product);
			// Depth 0 stops at the product itself and leaves its tag collection unloaded, while
			// depth 1 goes one level down and loads it.
			BaseChildCollection shallow = (BaseChildCollection)((Product)Broker.Retrieve(typeof(Product), product.Id, 0)).Tags;
			Assert.False(shallow.IsLoaded);
			Assert.True(((BaseChildCollection)((Product)Broker.Retrieve(typeof(Product), product.Id, 1)).Tags).IsLoaded);
		}

		[Fact]
		public void EagerCollectionsHoldChildrenTheIdentityMapAlreadyHolds()
		{
			Team blue = new Team { Id = 1, Name = "Blue" };
			blue.Players.Add(new Player { Id = 1, Team = blue, Name = "Ann" });
			blue.Players.Add(new Player { Id = 2, Team = blue, Name = "Abe" });
			Broker.Persist(blue);
			// The players are read before their team loads its collection.
			Assert.Equal(2, Broker.RetrieveMatches<Player>(new Conjunction(typeof(Player), CriteriaConjunction.And))[0].Team.Players.Count);
			// The join gives the team once a player; the second row finds its collection in the identity map.
			Conjunction byPlayer = new Conjunction(typeof(Team), CriteriaConjunction.And);
			// The criterion on Player joins Team to Player, and both player names start with A, so
			// the join yields the team's row twice.
			byPlayer.Add(Where(typeof(Player), "Name", CriteriaOperator.StartsWith, "A"));
			Assert.All(Broker.RetrieveMatches(byPlayer).Cast<Team>(), team => Assert.Equal(2, team.Players.Count));
		}

		protected void SaveCustomers()
		{
			// Five customers, indexes 0 to 4: even indexes live in London and odd ones in Boston,
			// credit is ten times the index (0, 10, 20, 30, 40), and each has one order whose
			// quantity is the index plus one, so the order rule always holds.
			string[] names = { "Ada", "Alan", "Barbara", "Edsger", "Grace" };
			for (int i = 0; i < names.Length; i++)
			{
				Customer customer = NewCustomer(names[i], i % 2 == 0 ? "London" : "Boston");
				customer.Credit = i * 10;
				customer.Orders.Add(new Order { Customer = customer, Item = "Item of " + names[i], Quantity = i + 1 });
				Broker.Persist(customer);
			}
		}

		[Fact]
		public void QueriesByCriteriaAnswerEveryForm()
		{
			SaveCustomers();
			// Parsing takes the store so field names come out in its quoting. Only index 0 is both
			// in London and starts with A, since index 1 starts with A but lives in Boston.
			Criteria london = Criteria.Parse(typeof(Customer), Store, "[City] = 'London' And [Name] STARTSWITH 'A'");
			Assert.Equal("Ada", ((Customer)Broker.RetrieveMatch(london)).Name);
			Assert.Equal(1, Broker.RetrieveMatches(london).Count);
			Assert.Equal(1, Broker.RetrieveMatches<Customer>(london).Count);
			Assert.Equal(1L, Broker.RetrieveMatchCount(london));
			Assert.True(Broker.RetrieveMatchExists(london));
			Assert.False(Broker.RetrieveMatchExists(Where(typeof(Customer), "Name", CriteriaOperator.EndsWith, "xyz")));
			// All three London customers (indexes 0, 2 and 4) match an In given one value.
			Assert.Equal(3, Broker.RetrieveMatches(Where(typeof(Customer), "City", CriteriaOperator.In, "London")).Count);
			// Key matches return keys only, one for the single match.
			Assert.Single(Broker.RetrieveKeyMatches(london));
			// The reader and enumerable forms yield entities one at a time rather than filling a
			// set, and both give the same single customer.
			Assert.Equal(new[] { "Ada" }, Broker.RetrieveEntityReader<Customer>(null, london, 0).Select(c => c.Name).ToArray());
			Assert.Equal(new[] { "Ada" }, Broker.RetrieveEnumerable(null, london, 0).Cast<Customer>().Select(c => c.Name).ToArray());
			DataSet dataSet = Broker.RetrieveDataSet(london);
			Assert.Equal(1, dataSet.Tables[0].Rows.Count);
			// The raw reader exposes columns by name and is disposed at the end of the block.
			using (IDataReader reader = Broker.RetrieveDataReader(london))
			{
				Assert.True(reader.Read());
				Assert.Equal("Ada", reader["Name"]);
			}
		}

		[Fact]
		public void QueriesOrderPageJoinAndAggregate()
		{
			SaveCustomers();
			Conjunction all = new Conjunction(typeof(Customer), CriteriaConjunction.And);
			// Descending by name reverses the alphabetical order of the five saved names.
			all.OrderBy.Add(new OrderBy(Entity.GetField(typeof(Customer), "Name"), OrderByDirection.Descending));
			Assert.Equal(new[] { "Grace", "Edsger", "Barbara", "Alan", "Ada" }, Broker.RetrieveMatches<Customer>(all).Select(c => c.Name).ToArray());
			Conjunction page = new Conjunction(typeof(Customer), CriteriaConjunction.And);
			page.OrderBy.Add(new OrderBy(Entity.GetField(typeof(Customer), "Name"), OrderByDirection.Ascending));
			page.PageSize = 2;
			// Page numbers start at one: with the names sorted ascending, page 2 of size 2 holds
			// the third and fourth names.
			page.PageNumber = 2;
			Assert.Equal(new[] { "Barbara", "Edsger" }, Broker.RetrieveMatches<Customer>(page).Select(c => c.Name).ToArray());

			Conjunction byItem = new Conjunction(typeof(Customer), CriteriaConjunction.And);
			// A criterion on Order joins each customer to its orders, and only one order item
			// contains that name.
			byItem.Add(Where(typeof(Order), "Item", CriteriaOperator.Contains, "Edsger"));
			Assert.Equal("Edsger", ((Customer)Broker.RetrieveMatch(byItem)).Name);

			Conjunction credit = new Conjunction(typeof(Customer), CriteriaConjunction.Or);
			// Credits are 0, 10, 20, 30 and 40, so Between 15 and 25 matches only 20 (index 2); no
			// city is null, so the Or adds no rows.
			credit.Add(Where(typeof(Customer), "Credit", CriteriaOperator.Between, new object[] { 15m, 25m }));
			credit.Add(new Expression(new FieldArgument(typeof(Customer), "City"), CriteriaOperator.IsNull));
			Assert.Equal("Barbara", ((Customer)Broker.RetrieveMatch(credit)).Name);

			Conjunction custom = new Conjunction(typeof(Customer), CriteriaConjunction.And);
			// The custom function wraps the store-quoted column in LOWER, so a lowercase name
			// matches the one customer whose name lowercases to it.
			custom.Add(new Expression(new CustomFunction("LOWER({0})", new StringDataType(0, 40, false, false), new Argument(Store.GetQualifiedName("Customer", "Name"))), CriteriaOperator.Equal, new Argument("grace")));
			Assert.Equal(1L, Broker.RetrieveMatchCount(custom));
		}

		[Fact]
		public void QueryByExampleMatchesTheFieldsSet()
		{
			SaveCustomers();
			// The Criteria role makes the entity an example: only the fields set on it, here City,
			// become conditions, so the two Boston customers (indexes 1 and 3) match.
			Customer example = new Customer { EntityRole = EntityRole.Criteria, City = "Boston" };
			Assert.Equal(new[] { "Alan", "Edsger" }, Broker.RetrieveMatches<Customer>(new QueryByExampleCriteria(example)).Select(c => c.Name).OrderBy(n => n).ToArray());
			// An entity in the criteria role cannot be saved; persisting it throws.
			Assert.Throws<RetinaPersistenceException>(() => Broker.Persist(example));
		}

		[Fact]
		public virtual void BinaryColumnIsReadThroughAStream()
		{
			// A binary value of 70000 bytes, which the stream read back must reproduce byte for
			// byte.
			byte[] picture = Enumerable.Range(0, 70000).Select(i => (byte)(i % 251)).ToArray();
			Broker.Persist(new Photo { Id = 1, Picture = new MemoryStream(picture) });
			Photo read = (Photo)Broker.Retrieve(typeof(Photo), 1);
			MemoryStream copy = new MemoryStream();
			read.Picture.CopyTo(copy);
			read.Picture.Dispose();
			Assert.Equal(picture, copy.ToArray());
		}

		[Fact]
		public void DeleteRemovesByEntityByIdAndByMatch()
		{
			SaveCustomers();
			Customer ada = (Customer)Broker.RetrieveMatch(Where(typeof(Customer), "Name", CriteriaOperator.Equal, "Ada"));
			// Deleting the customer also removes its orders, as the zero count of orders with its
			// key shows.
			Broker.Delete(ada);
			Assert.Null(Broker.Retrieve(typeof(Customer), ada.Id));
			Assert.Equal(0L, Broker.RetrieveMatchCount(Where(typeof(Order), "CustomerId", CriteriaOperator.Equal, ada.Id)));

			Customer alan = (Customer)Broker.RetrieveMatch(Where(typeof(Customer), "Name", CriteriaOperator.Equal, "Alan"));
			// Deleting by type and key needs no loaded entity.
			Broker.Delete(typeof(Customer), alan.Id);
			Assert.Null(Broker.Retrieve(typeof(Customer), alan.Id));

			// Index 0 is already gone, so this removes the remaining London customers, indexes 2
			// and 4, and leaves only index 3 from Boston.
			Broker.DeleteMatches(Where(typeof(Customer), "City", CriteriaOperator.Equal, "London"));
			Assert.Equal(new[] { "Edsger" }, Broker.RetrieveMatches<Customer>(new Conjunction(typeof(Customer), CriteriaConjunction.And)).Select(c => c.Name).ToArray());
		}

		[Fact]
		public void BrokenConstraintStopsTheSaveAndConstraintManagerHearsBoth()
		{
			List<string> broken = new List<string>(), held = new List<string>();
			// The handler sets ignore to false so a broken rule is not waived and the save is
			// refused; each message is collected.
			BrokenConstraintDelegate onBroken = delegate (Entity e, ValidationError[] errors, out bool ignore) { ignore = false; broken.AddRange(errors.Select(x => x.Message)); };
			HeldConstraintDelegate onHeld = (e, constraints) => held.AddRange(constraints.Select(x => x.Message));
			// The events are static, so the handlers are removed in finally to keep them from
			// hearing other tests.
			ConstraintManager.OnBrokenConstraint += onBroken;
			ConstraintManager.OnHeldConstraint += onHeld;
			try
			{
				// A null city with a credit breaks the credit rule while the name rule holds, so
				// both events fire during one save.
				Customer customer = NewCustomer("Ada", null);
				customer.Credit = 5m;
				BrokenConstraintException refused = Assert.Throws<BrokenConstraintException>(() => Broker.Persist(customer));
				// The fields in error come in the order the constraint listed them.
				Assert.Equal(new[] { "Credit", "City" }, refused.Errors[0].FieldsInError);
				// A refused save leaves the entity new and writes no row.
				Assert.True(customer.IsNew);
				Assert.Equal(0L, Broker.RetrieveMatchCount(new Conjunction(typeof(Customer), CriteriaConjunction.And)));
				Assert.Contains("A customer with credit needs a city.", broken);
				Assert.Contains("Name given.", held);

				Customer owner = NewCustomer("Bob", "Oslo");
				// A quantity of zero breaks the order's server constraint inside the save's
				// transaction, and the zero customer count afterwards shows that the parent's
				// insert was undone with it.
				owner.Orders.Add(new Order { Customer = owner, Item = "Nothing", Quantity = 0 });
				Assert.Throws<BrokenConstraintException>(() => Broker.Persist(owner));
				Assert.Equal(0L, Broker.RetrieveMatchCount(new Conjunction(typeof(Customer), CriteriaConjunction.And)));
			}
			finally
			{
				ConstraintManager.OnBrokenConstraint -= onBroken;
				ConstraintManager.OnHeldConstraint -= onHeld;
			}
		}

		[Fact]
		public void TransactionsCommitAndRollBack()
		{
			Broker.BeginTransaction();
			Broker.Persist(new Tag { Id = 1, Label = "kept" });
			Broker.Commit();
			Broker.BeginTransaction();
			Broker.Persist(new Tag { Id = 2, Label = "dropped" });
			// Only the committed tag survives; the rolled-back one is never stored.
			Broker.Rollback();
			Assert.NotNull(Broker.Retrieve(typeof(Tag), 1));
			Assert.Null(Broker.Retrieve(typeof(Tag), 2));

			// Tracking returns an id that names the change set. Tag 3 is stored once that set is
			// persisted, and a second set discarded at once changes nothing.
			Guid changes = Broker.StartTrackingChanges();
			Broker.Persist(new Tag { Id = 3, Label = "tracked" });
			Broker.PersistChanges(changes);
			Broker.DiscardChanges(Broker.StartTrackingChanges());
			Assert.NotNull(Broker.Retrieve(typeof(Tag), 3));

			// A script saves or deletes all of its entities as one unit.
			Broker.ExecuteTxnScript(new PersistEntitiesTxnScript(new Entity[] { new Tag { Id = 4, Label = "a" }, new Tag { Id = 5, Label = "b" } }));
			Broker.ExecuteTxnScript(new DeleteEntitiesTxnScript(new Entity[] { (Tag)Broker.Retrieve(typeof(Tag), 4) }));
			Assert.Null(Broker.Retrieve(typeof(Tag), 4));
			Assert.NotNull(Broker.Retrieve(typeof(Tag), 5));
			// The customer with an empty name breaks its rule, so the whole script is refused and
			// tag 6, listed first in the same script, is not stored.
			Assert.Throws<BrokenConstraintException>(() => Broker.ExecuteTxnScript(new PersistEntitiesTxnScript(new Entity[] { new Tag { Id = 6, Label = "c" }, NewCustomer("", "x") })));
			Assert.Null(Broker.Retrieve(typeof(Tag), 6));
		}

		[Fact]
		public void QueryScriptsRunSqlProceduresAndCommands()
		{
			Broker.Persist(new Tag { Id = 1, Label = "one" });
			Broker.Persist(new Tag { Id = 2, Label = "two" });
			// The store quotes the table and column names and supplies the parameter placeholder,
			// so the same SQL text works on each database.
			string table = Store.GetQualifiedName("Tag"), label = Store.GetQualifiedName("Label"), id = Store.GetQualifiedName("Id");
			string parameter = Store.GetParameterText("Id", 0);
			// Parameter names and values go in as parallel arrays, and the one value selects the
			// second tag.
			SqlQueryScript select = new SqlQueryScript("SELECT " + label + " FROM " + table + " WHERE " + id + " = " + parameter, new[] { parameter }, new object[] { 2 });
			Assert.Equal("two", Broker.RunQueryScript(select).Tables[0].Rows[0][0]);
			using (IDataReader reader = Broker.RunQueryScriptReader(select))
			{
				Assert.True(reader.Read());
				Assert.Equal("two", reader.GetString(0));
			}
			// There is no WHERE clause, so both tags are changed.
			Broker.ExecuteQueryScript(new SqlQueryScript("UPDATE " + table + " SET " + label + " = 'changed'"));
			Assert.Equal("changed", ((Tag)Broker.Retrieve(typeof(Tag), 1)).Label);

			IDbCommand command = Store.GetCommand("SELECT COUNT(*) FROM " + table);
			// Convert.ToInt64 keeps the check independent of the numeric type the provider returns
			// for COUNT.
			Assert.Equal(2L, Convert.ToInt64(Broker.RunQueryScript(new DbCommandQueryScript(command)).Tables[0].Rows[0][0]));
			// A store without procedures returns false, and the procedure check is skipped.
			if (CreateTagCountProcedure())
			{
				Assert.Equal(2L, Convert.ToInt64(Broker.RunQueryScript(new StoredProcedureQueryScript(TagCountProcedure)).Tables[0].Rows[0][0]));
			}
		}

		[Fact]
		public void AuditManagerHearsEveryCommand()
		{
			List<string> heard = new List<string>();
			// Each command the broker runs is recorded as its action followed by its table name.
			PersistenceActionDelegate listener = (defn, entity, action, txnId, command) => heard.Add(action + " " + defn.TableName);
			AuditManager.OnPersistenceAction += listener;
			try
			{
				Tag tag = new Tag { Id = 1, Label = "audited" };
				Broker.Persist(tag);
				tag.Label = "again";
				Broker.Persist(tag);
				Broker.Delete(tag);
			}
			finally
			{
				// Removed in finally because the event is static and would go on recording in
				// later tests.
				AuditManager.OnPersistenceAction -= listener;
			}
			// Insert, update and delete each reach the listener once, in that order.
			Assert.Equal(new[] { "Insert Tag", "Update Tag", "Delete Tag" }, heard.ToArray());
		}

		[Fact]
		public void CacheAnswersRetrievesOfCacheableTypes()
		{
			// The cache outlives a single test, so it is cleared first to keep earlier entries
			// from answering.
			CacheManager.Instance.ClearCache();
			Broker.Persist(new Country { Code = "NO", Name = "Norway" });
			// The raw SQL changes the row behind the cache.
			Broker.ExecuteQueryScript(new SqlQueryScript("UPDATE " + Store.GetQualifiedName("Country") + " SET " + Store.GetQualifiedName("Name") + " = 'changed'"));

			// Country is cacheable, so the read returns the cached name, flagged as coming from
			// the cache, instead of the changed row.
			Country cached = (Country)Broker.Retrieve(typeof(Country), "NO");
			Assert.Equal("Norway", cached.Name);
			Assert.True(cached.FromCache);

			// Once the entry is removed, the next read goes to the database and sees the changed
			// name.
			CacheManager.Instance.Remove(typeof(Country), "NO");
			Assert.Equal("changed", ((Country)Broker.Retrieve(typeof(Country), "NO")).Name);
		}

		/// <summary>
		/// Makes a store on a database the test names; both store subclasses pass null from
		/// CreateStore.
		/// </summary>
		protected abstract IDataStore CreateStoreOnDatabase(string database);

		protected const string TagCountProcedure = "tag_count";

		/// <summary>
		/// Makes the procedure tag_count, which returns the number of tags; false where the database has no procedures.
		/// </summary>
		protected abstract bool CreateTagCountProcedure();
	}

	public class PostgreJobTests : JobTests
	{
		protected override IDataStore CreateStore()
		{
			return CreateStoreOnDatabase(null);
		}

		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			return new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(database));
		}

		protected override bool CreateTagCountProcedure()
		{
			// A SQL function serves as the procedure, and OR REPLACE lets a second run redefine it
			// instead of failing.
			Broker.ExecuteQueryScript(new SqlQueryScript("CREATE OR REPLACE FUNCTION tag_count() RETURNS bigint AS 'SELECT COUNT(*) FROM \"Tag\"' LANGUAGE sql"));
			return true;
		}

		[Fact]
		public void DeleteRemovesASubtypeRowBeforeTheParentRowItReferences()
		{
			// The foreign key makes the Employee row depend on its Person row, so the delete
			// succeeds only if the Employee row is removed first.
			Broker.ExecuteQueryScript(new SqlQueryScript("ALTER TABLE \"Employee\" ADD CONSTRAINT employee_person FOREIGN KEY (\"Id\") REFERENCES \"Person\" (\"Id\")"));
			try
			{
				Broker.Persist(new Employee { Id = 7, Name = "Linus", Title = "Engineer" });
				Broker.Delete((Employee)Broker.Retrieve(typeof(Employee), 7));
				Assert.Null(Broker.Retrieve(typeof(Person), 7));
			}
			finally
			{
				// Dropped in finally so the constraint does not outlive the test.
				Broker.ExecuteQueryScript(new SqlQueryScript("ALTER TABLE \"Employee\" DROP CONSTRAINT employee_person"));
			}
		}
	}

	/// <summary>
	/// The jobs through the Enterprise broker, whose writes run in COM+ transactions (here System.Transactions,
	/// through the stand-in in stubs/EnterpriseServices) that PostgreSQL connections enlist in.
	/// </summary>
	public class PostgreEnterpriseJobTests : PostgreJobTests
	{
		protected override IDataStoreBroker CreateBroker(IDataStore store)
		{
			return new Retina.DataStoreBrokers.Enterprise.DataStoreBroker(store);
		}

		[Fact]
		public void CommitReportsATransactionThatAnotherBrokerRolledBack()
		{
			// A second broker on the same store begins its own transaction while the outer one is
			// open.
			IDataStoreBroker inner = CreateBroker(Store);
			Broker.BeginTransaction();
			Broker.Persist(new Tag { Id = 1, Label = "outer" });
			inner.BeginTransaction();
			inner.Persist(new Tag { Id = 2, Label = "inner" });
			// After the inner rollback, the outer Commit throws and the outer tag is not stored
			// either.
			inner.Rollback();
			Assert.Throws<RetinaPersistenceException>(() => Broker.Commit());
			Assert.Null(Broker.Retrieve(typeof(Tag), 1));
		}
	}

	/// <summary>
	/// The PostgreSQL store's connection strings, and the connections the Department broker's transactions hold.
	/// </summary>
	public class PostgreConnectionTests
	{
		[Fact]
		public void APortOfMinusOneIsTheDefaultPort()
		{
			// A port of -1 asks for the default, which the store writes into its connection string
			// as 5432.
			Retina.DataStore.Postgre.Postgre7DataStore store = new Retina.DataStore.Postgre.Postgre7DataStore("127.0.0.1", "retina", "retina", "retina", -1);
			Assert.Equal(5432, new Npgsql.NpgsqlConnectionStringBuilder(store.ConnectionString).Port);
		}

		[Fact]
		public void TransactionsGiveTheirConnectionBackAndAFailedBeginLeavesNone()
		{
			// A pool of one connection: a transaction that kept it would leave none for the next call.
			IDataStore store = new Retina.DataStore.Postgre.Postgre7DataStore(new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(null)).ConnectionString + "Maximum Pool Size=1;Timeout=2;");
			store.GetBuilder().CreateTable(typeof(Tag), true);
			DataStoreBroker broker = new DataStoreBroker(store);
			// The commit and the rollback must each hand the single connection back, or the next
			// call would wait until the timeout.
			broker.BeginTransaction();
			broker.Persist(new Tag { Id = 1, Label = "kept" });
			broker.Commit();
			broker.BeginTransaction();
			broker.Persist(new Tag { Id = 2, Label = "dropped" });
			broker.Rollback();
			using (IDbConnection held = store.GetConnection())
			{
				// While this connection holds the pool's only slot, BeginTransaction cannot get
				// one and fails after the two-second timeout.
				held.Open();
				Assert.ThrowsAny<Exception>(() => broker.BeginTransaction());
			}
			// Once the held connection is disposed, a plain save works, which shows the failed
			// begin kept no connection.
			broker.Persist(new Tag { Id = 3, Label = "alone" });
			Assert.NotNull(broker.Retrieve(typeof(Tag), 3));
			Assert.Null(broker.Retrieve(typeof(Tag), 2));
		}
	}

	public class MySqlJobTests : JobTests
	{
		protected override IDataStore CreateStore()
		{
			return CreateStoreOnDatabase(null);
		}

		protected override IDataStore CreateStoreOnDatabase(string database)
		{
			return new Retina.DataStore.MySql.MySql4DataStore(Settings.MySql(database));
		}

		protected override bool CreateTagCountProcedure()
		{
			// Dropped first because CREATE PROCEDURE refuses a name that already exists.
			Broker.ExecuteQueryScript(new SqlQueryScript("DROP PROCEDURE IF EXISTS tag_count"));
			Broker.ExecuteQueryScript(new SqlQueryScript("CREATE PROCEDURE tag_count() SELECT COUNT(*) FROM `Tag`"));
			return true;
		}

		[Fact]
		public void CreateMakesTheDatabaseAPlainConnectionStringNames()
		{
			// The store is built from the connection string alone, so the database name comes only
			// from that string, and Create must still make that database.
			IDataStore plain = new Retina.DataStore.MySql.MySql4DataStore(((Retina.DataStore.BaseDataStore)CreateStoreOnDatabase("retina_plain")).ConnectionString);
			plain.GetBuilder().Create(true);
			plain.GetBuilder().CreateTable(typeof(Tag), true);
			new DataStoreBroker(plain).Persist(new Tag { Id = 1, Label = "plain" });
			Assert.Equal("plain", ((Tag)new DataStoreBroker(plain).Retrieve(typeof(Tag), 1)).Label);
		}
	}
}
