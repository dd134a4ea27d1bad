/*
 * Checks Retina's mapping and query core. The small entity classes at the top each carry one
 * attribute setup that EntityDefnCache.Get must either map or reject. The tests then cover the
 * storage definitions built for the sample entities, the conversion, validation and storage values
 * of data types, and the SQL and parameters a Criteria renders for a Postgre7DataStore. The last
 * three check how IdentityMap compares keys, constraint checks through a DataStoreBroker, and
 * dirty tracking on new entities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Retina;
using Retina.DataStore.Postgre;
using Retina.DataStoreBrokers.Department;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// Under the PublicFields policy unmarked public fields are mapped. The test expects only Name
	/// and Count: Id is the key and stays out of FieldDefns, Scratch is ignored, and neither the
	/// private field hidden nor the property Hidden is taken.
	/// </summary>
	[TypeStorage(DefaultPersistencePolicy = PersistencePolicy.PublicFields)]
	public class PublicFieldsEntity : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;
		public string Name;
		public int? Count;
		[FieldStorage(IgnoreMember = true)]
		public string Scratch;
		private string hidden = "x";
		public string Hidden { get { return hidden; } }
	}

	/// <summary>
	/// Under PrivateProtectedFields the mapped fields are the private secret and the protected
	/// shared. The public Open and the property Secret are left out, and the key Id is not among
	/// FieldDefns.
	/// </summary>
	[TypeStorage(DefaultPersistencePolicy = PersistencePolicy.PrivateProtectedFields)]
	public class PrivateProtectedFieldsEntity : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;
		private string secret;
		protected string shared;
		public string Open;
		public string Secret { get { return secret; } }
	}

	/// <summary>
	/// No member is marked as key, so building its definition throws MissingPrimaryKeyException.
	/// </summary>
	public class NoKeyEntity : Entity
	{
		[FieldStorage]
		public string Name;
	}

	/// <summary>
	/// VersionControlFields names a member, Missing, that the class lacks, so building the
	/// definition throws VersionFieldNotFoundException.
	/// </summary>
	[TypeStorage(VersionControl = EntityVersionControl.SomeFields, VersionControlFields = "Missing")]
	public class WrongVersionEntity : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;
	}

	/// <summary>
	/// The selector field Kind is also a stored field here, and building this definition is
	/// expected to throw RetinaPersistenceException.
	/// </summary>
	[TypeStorage(Inheritance = EntityInheritance.TypeBasedMapping, SelectorFieldName = "Kind", SelectorFieldValue = "K")]
	public class WritableSelectorEntity : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;
		[FieldStorage]
		public string Kind;
	}

	/// <summary>
	/// The core rules the jobs rest on that need no server.
	/// </summary>
	public class CoreTests
	{
		[Fact]
		public void StorageDefinitionComesFromTheMappingAttributes()
		{
			EntityStorageDefn customer = EntityDefnCache.Get(typeof(Customer));
			Assert.Equal("Customer", customer.TableName);
			Assert.Equal("Id", customer.KeyDefns[0].ColumnName);
			Assert.True(customer.HasRepositoryGeneratedKeys);
			// FieldDefns holds the non-key members in this order, while Id appears in KeyDefns.
			Assert.Equal(new[] { "Name", "City", "Active", "Since", "Credit" }, customer.FieldDefns.Cast<FieldDefn>().Select(f => f.Member.Name).ToArray());
			ChildCollectionDefn orders = customer.ChildCollectionDefns["Orders"];
			Assert.Equal("CustomerId", orders.ChildKeyFieldDefns[0].ColumnName);
			Assert.Equal(LazyLoadMode.On, orders.LazyLoad);
			Assert.True(EntityDefnCache.Get(typeof(Order)).ChildEntityDefns["Customer"].IsReference);
			Assert.True(EntityDefnCache.Get(typeof(Product)).ChildCollectionDefns["Tags"].IsManyToMany);

			// Note's version field is virtual and not saved, whereas Account's version field is
			// the Balance column.
			FieldDefn timestamp = EntityDefnCache.Get(typeof(Note)).VersionFieldDefns[0];
			Assert.True(timestamp.IsVirtual);
			Assert.False(timestamp.IsSaved);
			Assert.Equal("Balance", EntityDefnCache.Get(typeof(Account)).VersionFieldDefns[0].ColumnName);
			// Employee's definition points to a parent definition on the Person table.
			Assert.Equal("Person", EntityDefnCache.Get(typeof(Employee)).ParentEntityStorageDefn.TableName);
		}

		[Fact]
		public void PersistencePolicyMapsUnmarkedMembersButNotEntityState()
		{
			EntityStorageDefn defn = EntityDefnCache.Get(typeof(PublicFieldsEntity));
			Assert.Equal(new[] { "Name", "Count" }, defn.FieldDefns.Cast<FieldDefn>().Select(f => f.Member.Name).ToArray());
			Assert.True(defn.FieldDefns["Count"].DataType.IsNullable);
			Assert.Equal(new[] { "secret", "shared" }, EntityDefnCache.Get(typeof(PrivateProtectedFieldsEntity)).FieldDefns.Cast<FieldDefn>().Select(f => f.Member.Name).OrderBy(n => n).ToArray());
			Assert.Throws<MissingPrimaryKeyException>(() => EntityDefnCache.Get(typeof(NoKeyEntity)));
			Assert.Throws<VersionFieldNotFoundException>(() => EntityDefnCache.Get(typeof(WrongVersionEntity)));
			Assert.Throws<RetinaPersistenceException>(() => EntityDefnCache.Get(typeof(WritableSelectorEntity)));
		}

		[Fact]
		public void DataTypesConvertValidateAndStore()
		{
			BaseDataType number = BaseDataType.InferDataType(typeof(int));
			// ConvertValue parses strings and narrows other numbers. "42" gives 42, and the long 7
			// gives 7 as an int, since a boxed long would not equal the boxed int.
			Assert.Equal(42, number.ConvertValue("42"));
			Assert.Equal(7, number.ConvertValue(7L));
			// A non-nullable int rejects null as well as text that doesn't parse.
			Assert.False(number.IsValidValue(null));
			Assert.False(number.IsValidValue("seven"));
			// For int? the base type name stays Int32, and null becomes a valid value.
			Assert.Equal("Int32", BaseDataType.InferDataType(typeof(int?)).BaseTypeName);
			Assert.True(BaseDataType.InferDataType(typeof(int?)).IsValidValue(null));
			// A null nullable DateTime is stored as DBNull.Value.
			Assert.Equal(DBNull.Value, BaseDataType.InferDataType(typeof(DateTime?)).GetStorageValue(null));

			// City's type takes its length of 40 from the mapping. Null is valid there, but a
			// 41-character string is not.
			BaseDataType text = EntityDefnCache.Get(typeof(Customer)).FieldDefns["City"].DataType;
			Assert.Equal(40, text.StorageLength);
			Assert.True(text.IsValidValue(null));
			Assert.False(text.IsValidValue(new string('x', 41)));
			// A string type inferred from the CLR type alone rejects null until it is wrapped by
			// GetNullableDataType.
			Assert.False(BaseDataType.InferDataType(typeof(string)).IsValidValue(null));
			Assert.True(BaseDataType.GetNullableDataType(BaseDataType.InferDataType(typeof(string))).IsValidValue(null));
			Assert.Equal(new Guid("0f8fad5b-d9cb-469f-a165-70867728950e"), BaseDataType.InferDataType(typeof(Guid)).ConvertValue("0f8fad5b-d9cb-469f-a165-70867728950e"));
			// DateDataType drops the time of day from a DateTime.
			Assert.Equal(new DateTime(2021, 3, 4), new DateDataType(false).ConvertValue(new DateTime(2021, 3, 4, 10, 30, 0)));
			// TimeDataType stores a TimeSpan as a long, so zero gives 0L.
			Assert.Equal(0L, new TimeDataType(false).GetStorageValue(TimeSpan.Zero));
			// These time and binary instances reject null.
			Assert.False(new TimeDataType(false).IsValidValue(null));
			Assert.False(new BinaryDataType(0, 10, false).IsValidValue(null));
			Assert.True(new SqlMoneyDataType().IsValidValue(new System.Data.SqlTypes.SqlMoney(1.5m)));
		}

		[Fact]
		public void CriteriaRenderSqlAndParametersOnADataStore()
		{
			// The store is used here only to render SQL and build parameters; no command is
			// executed.
			IDataStore store = new Postgre7DataStore("Server=127.0.0.1");
			Criteria criteria = Criteria.Parse(typeof(Customer), store, "[City] = 'London' And ([Name] STARTSWITH 'A' Or [Credit] > 5)");
			// index is the running parameter number. Each parameter is named after its column plus
			// the current index (City0, Name1, Credit2), and the call advances index through ref,
			// so it is reset to 0 before every rendering.
			int index = 0;
			Assert.Equal("\"Customer\".\"City\" = :City0 AND (\"Customer\".\"Name\" LIKE (:Name1 || '%') OR \"Customer\".\"Credit\" > :Credit2)",
				criteria.GetCriteriaString(store, ref index));

			// AddParameters creates the parameters and FillParameters sets their values. Both walk
			// the same numbering, so index is reset before each call. The values come out in
			// clause order, with the literal 5 parsed as the double 5.0.
			IDbCommand command = store.GetCommand("");
			index = 0;
			criteria.AddParameters(store, command, ref index);
			index = 0;
			criteria.FillParameters(store, command, ref index);
			Assert.Equal(new object[] { "London", "A", 5.0 }, command.Parameters.Cast<IDataParameter>().Select(p => p.Value).ToArray());

			// NotBetween takes a two-element array and renders two parameters under one index,
			// suffixed BetweenFrom and BetweenTo.
			Expression between = new Expression(new FieldArgument(typeof(Customer), "Credit"), CriteriaOperator.NotBetween, new Argument(new object[] { 1, 2 }));
			index = 0;
			Assert.Equal(" NOT (\"Customer\".\"Credit\" BETWEEN :Credit0BetweenFrom AND :Credit0BetweenTo)", between.GetCriteriaString(store, ref index));
			// IN writes its values as literals rather than parameters and doubles a single quote
			// inside a string, so O'Hare becomes 'O''Hare'.
			Expression among = new Expression(new FieldArgument(typeof(Customer), "City"), CriteriaOperator.In, new Argument(new[] { "Oslo", "O'Hare" }));
			index = 0;
			Assert.Equal("\"Customer\".\"City\" IN ('Oslo','O''Hare')", among.GetCriteriaString(store, ref index));
			// de-DE uses a comma as its decimal separator. The expected 1.5 shows that IN literals
			// are formatted regardless of the thread culture, and finally restores the culture so
			// later tests aren't affected.
			System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
			System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			try
			{
				index = 0;
				Assert.Equal("\"Customer\".\"Credit\" IN (1.5,2)", new Expression(new FieldArgument(typeof(Customer), "Credit"), CriteriaOperator.In, new Argument(new[] { 1.5m, 2m })).GetCriteriaString(store, ref index));
			}
			finally
			{
				System.Threading.Thread.CurrentThread.CurrentCulture = culture;
			}
			index = 0;
			// An empty IN list renders 1 = 0, a condition that matches no row.
			Assert.Equal("1 = 0", new Expression(new FieldArgument(typeof(Customer), "City"), CriteriaOperator.In, new Argument(new string[0])).GetCriteriaString(store, ref index));
			// An aggregate on the left renders as MAX over the qualified column, and its parameter
			// is named after the column.
			Conjunction highest = new Conjunction(typeof(Customer), CriteriaConjunction.And, new Expression(new AggregateFunction("Credit", AggregateFunctionType.Max), CriteriaOperator.GreaterThan, new Argument(10)));
			index = 0;
			Assert.Equal("MAX(\"Customer\".\"Credit\") > :Credit0", highest.GetCriteriaString(store, ref index));

			// Parse rejects both a field the entity lacks and an unclosed parenthesis with
			// InvalidCriteriaInformationException.
			Assert.Throws<InvalidCriteriaInformationException>(() => Criteria.Parse(typeof(Customer), store, "[Nothing] = 1"));
			Assert.Throws<InvalidCriteriaInformationException>(() => Criteria.Parse(typeof(Customer), store, "([City] = 'x'"));
		}

		[Fact]
		public void IdentityMapComparesIdsByValue()
		{
			IdentityMap map = new IdentityMap();
			Tag tag = new Tag { Id = 3 };
			// A single key is stored as a plain value, and a lookup with a one-element array finds
			// the same object. The type is part of the key, so Customer 3 is absent.
			map.AddItem(typeof(Tag), 3, tag);
			Assert.Same(tag, map.GetItem(typeof(Tag), new object[] { 3 }));
			Assert.False(map.ContainsKey(typeof(Customer), 3));
			// The long 3L doesn't match the int 3, so ids are compared by value and type.
			Assert.False(map.ContainsKey(typeof(Tag), 3L));

			ProductTag link = new ProductTag();
			Guid product = Guid.NewGuid();
			// Composite keys are compared element by element. A new array with equal elements
			// finds the link, while a different second element doesn't.
			map.AddItem(typeof(ProductTag), new object[] { product, 1 }, link);
			Assert.True(map.ContainsKey(typeof(ProductTag), new object[] { product, 1 }));
			Assert.False(map.ContainsKey(typeof(ProductTag), new object[] { product, 2 }));
			// NormalizeId returns a scalar unchanged and gives equal results for two distinct
			// arrays with equal elements.
			Assert.Equal(5, IdentityMap.NormalizeId(5));
			Assert.Equal(IdentityMap.NormalizeId(new object[] { product, 1 }), IdentityMap.NormalizeId(new object[] { product, 1 }));
		}

		[Fact]
		public void ValidateReportsBrokenConstraintsAndPublishesHeldOnes()
		{
			// OnHeldConstraint is a static event, so the handler is removed in finally to keep it
			// from collecting messages in other tests.
			List<string> held = new List<string>();
			HeldConstraintDelegate onHeld = (e, constraints) => held.AddRange(constraints.Select(c => c.Message));
			ConstraintManager.OnHeldConstraint += onHeld;
			try
			{
				IDataStoreBroker broker = new DataStoreBroker(new Postgre7DataStore("Server=127.0.0.1"));
				Customer customer = new Customer { Name = "", City = null, Credit = 3m };
				// Both rules are broken here: the name is empty, and there is credit without a
				// city. The errors come in this order, the first names Name as its field, and no
				// held constraint is published.
				ValidationError[] errors = broker.Validate(customer);
				Assert.Equal(new[] { "A customer needs a name.", "A customer with credit needs a city." }, errors.Select(e => e.Message).ToArray());
				Assert.Equal(new[] { "Name" }, errors[0].FieldsInError);
				Assert.Empty(held);

				// Once both rules hold, validation gives no error and each held constraint is
				// published, in this order.
				customer.Name = "Ada";
				customer.City = "Oslo";
				Assert.Empty(broker.Validate(customer));
				Assert.Equal(new[] { "Name given.", "Credit rule held." }, held.ToArray());

				// For a 256-character name, the first error reports the 0 to 255 character range.
				Assert.Equal("Value must contain between 0 and 255 character(s)", broker.Validate(new Customer { Name = new string('n', 256) })[0].Message);
			}
			finally
			{
				ConstraintManager.OnHeldConstraint -= onHeld;
			}
		}

		[Fact]
		public void NewEntitiesReportTheFieldsSetAsDirty()
		{
			// Fields set in the initializer of a new entity count as dirty, while Active, which is
			// never set, does not.
			Customer example = new Customer { City = "Boston" };
			EntityStorageDefn defn = EntityDefnCache.Get(typeof(Customer));
			Assert.True(example.IsNew);
			Assert.True(example.GetFieldIsDirty(defn.FieldDefns["City"]));
			Assert.False(example.GetFieldIsDirty(defn.FieldDefns["Active"]));
			// Orders is already a collection on a new entity, not null.
			Assert.NotNull(example.Orders);
			// QueryByExampleCriteria needs an entity in the Criteria role, and a criteria-role
			// example with no field set is rejected as well.
			Assert.Throws<EntityNotCriteriaException>(() => new QueryByExampleCriteria(example));
			Assert.Throws<InvalidCriteriaInformationException>(() => new QueryByExampleCriteria(new Customer { EntityRole = EntityRole.Criteria }));
		}
	}
}
