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
		protected static readonly Type[] TableTypes = { typeof(Customer), typeof(Order), typeof(Product), typeof(Tag), typeof(ProductTag), typeof(Note), typeof(Account), typeof(Person), typeof(Employee), typeof(Animal) };

		protected readonly IDataStore Store;
		protected readonly IDataStoreBroker Broker;

		protected JobTests()
		{
			Store = CreateStore();
			Broker = CreateBroker(Store);
			IDataStoreBuilder builder = Store.GetBuilder();
			foreach (Type type in TableTypes)
			{
				builder.CreateTable(type, true);
			}
		}

		protected abstract IDataStore CreateStore();

		protected virtual IDataStoreBroker CreateBroker(IDataStore store)
		{
			return new DataStoreBroker(store);
		}

		protected Customer NewCustomer(string name, string city)
		{
			return new Customer { Name = name, City = city, Active = true, Since = new DateTime(2020, 5, 17) };
		}

		protected static Criteria Where(Type type, string field, CriteriaOperator op, object value)
		{
			return new Expression(new FieldArgument(type, field), op, new Argument(value));
		}

		[Fact]
		public void SaveInsertsThenUpdatesWithKeysFromTheDatabase()
		{
			Customer customer = NewCustomer("Ada", "London");
			Broker.Persist(customer);
			Assert.True(customer.Id > 0);
			Assert.False(customer.IsNew);

			customer.City = "Paris";
			Broker.Persist(customer);

			Customer read = (Customer)Broker.Retrieve(typeof(Customer), customer.Id);
			Assert.Equal("Ada", read.Name);
			Assert.Equal("Paris", read.City);
			Assert.Equal(new DateTime(2020, 5, 17), read.Since);
			Assert.False(read.IsDirty);
		}
	}

	public class PostgreJobTests : JobTests
	{
		protected override IDataStore CreateStore()
		{
			return new Retina.DataStore.Postgre.Postgre7DataStore(Settings.Postgre(null));
		}
	}
}
