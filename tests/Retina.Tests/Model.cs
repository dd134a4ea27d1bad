/*
 * Maps the entity types the job tests save and read onto tables through storage attributes: keys
 * and how they are made, plain and nullable columns, child collections and references joined by
 * foreign keys, many-to-many links through an associate type, version checks, inheritance and
 * caching. Customers own orders and check client rules before a save. Orders check a server rule
 * inside the save's transaction and take their keys from a client-side generator. Each type names
 * its table and sets the default persistence policy to None.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Retina;

namespace Retina.Tests
{
	// The entity classes the job tests save and read, mapped as a user of the library maps them.

	[Serializable]
	[TypeStorage(TableName = "Customer", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Customer : Entity
	{
		/// <summary>
		/// The database generates the key on insert, and the tests read it back as a positive
		/// number after the first save.
		/// </summary>
		[FieldStorage(IsKey = true, IsIdentity = true, IdGeneratorLocation = IdentityGenerationLocation.Repository)]
		public virtual int Id { get; set; }

		[FieldStorage]
		public virtual string Name { get; set; }

		/// <summary>
		/// City allows null, and the credit rule depends on that null.
		/// </summary>
		[FieldStorage, NullableStringDataType(40)]
		public virtual string City { get; set; }

		[FieldStorage]
		public virtual bool Active { get; set; }

		[FieldStorage]
		public virtual DateTime Since { get; set; }

		/// <summary>
		/// Credit stays null unless it is set, and only a set value brings in the city rule.
		/// </summary>
		[FieldStorage, NullableDecimalDataType]
		public virtual decimal? Credit { get; set; }

		/// <summary>
		/// Loaded on first access rather than with the customer; the customer's Id matches the
		/// CustomerId of each order.
		/// </summary>
		[ChildStorage(ChildType = typeof(Order), LazyLoad = LazyLoadMode.On)]
		[ForeignKey(ParentFieldName = "Id", ChildFieldName = "CustomerId")]
		public virtual IList<Order> Orders { get; set; }

		// A name must not be empty; a customer with credit must have a city.
		public override ClientConstraint[] GetClientConstraints()
		{
			// Both rules run on each save. A broken result stops the save, and a held result goes
			// to the held-constraint listeners with its message.
			return new ClientConstraint[] { NameGiven, CityForCredit };
		}

		private IConstraintResult NameGiven(object appContext)
		{
			if (string.IsNullOrEmpty(Name))
			{
				return new BrokenConstraint("A customer needs a name.", "Name");
			}
			return new HeldConstraint("Name given.", "Name");
		}

		private IConstraintResult CityForCredit(object appContext)
		{
			if (Credit.HasValue && City == null)
			{
				// Both fields are named, in this order, as the fields in error.
				return new BrokenConstraint("A customer with credit needs a city.", new string[] { "Credit", "City" });
			}
			return new HeldConstraint("Credit rule held.");
		}
	}

	/// <summary>
	/// Gives orders keys of their own, as a client-side IdGenerator.
	/// </summary>
	public sealed class OrderNumberGenerator : IdGenerator
	{
		public override object GenerateId(ITxnContext txnContext, Entity entity, FieldDefn fieldDefn, object appContext)
		{
			// Format N gives the GUID's 32 hex digits without hyphens, and the first 12 follow the
			// prefix, so each number is 16 characters long and starts with ORD-.
			return "ORD-" + Guid.NewGuid().ToString("N").Substring(0, 12);
		}
	}

	[Serializable]
	[TypeStorage(TableName = "CustomerOrder", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Order : Entity
	{
		/// <summary>
		/// The generator runs on the client during the save, so the key exists before the row is
		/// written.
		/// </summary>
		[FieldStorage(IsKey = true, IsIdentity = true, IdGeneratorLocation = IdentityGenerationLocation.Retina, IdGeneratorType = typeof(OrderNumberGenerator))]
		public string Number;

		[FieldStorage]
		public int CustomerId;

		[FieldStorage]
		public string Item;

		[FieldStorage]
		public int Quantity;

		/// <summary>
		/// A lazy reference from CustomerId to the customer's Id; a read order holds a proxy until
		/// the customer is first used.
		/// </summary>
		[ChildStorage(ChildType = typeof(Customer), IsReference = true, LazyLoad = LazyLoadMode.On)]
		[ForeignKey(ParentFieldName = "CustomerId", ChildFieldName = "Id")]
		public Customer Customer;

		// An order of no items is refused inside the save's transaction.
		public override ServerConstraint[] GetServerConstraints(PersistenceAction action)
		{
			return new ServerConstraint[] { HasQuantity };
		}

		private IConstraintResult HasQuantity(ITxnContext txnContext, object appContext)
		{
			return Quantity > 0 ? (IConstraintResult)new HeldConstraint("Quantity given.", "Quantity") : new BrokenConstraint("An order needs a quantity.", "Quantity");
		}
	}

	[Serializable]
	[TypeStorage(TableName = "Product", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Product : Entity
	{
		/// <summary>
		/// The caller sets the Guid key, since no generator is declared.
		/// </summary>
		[FieldStorage(IsKey = true)]
		public Guid Id;

		[FieldStorage]
		public string Name;

		/// <summary>
		/// Links go through ProductTag rows, with Product.Id matching ProductId and Tag.Id matching
		/// TagId; removing a tag from the list deletes only its link row.
		/// </summary>
		[ChildStorage(ChildType = typeof(Tag), AssociateType = typeof(ProductTag))]
		[AssociateParentForeignKey(ParentFieldName = "Id", ParentAssociatedFieldName = "ProductId")]
		[AssociateChildForeignKey(ChildFieldName = "Id", ChildAssociatedFieldName = "TagId")]
		public IList<Tag> Tags;
	}

	[Serializable]
	[TypeStorage(TableName = "Tag", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Tag : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Label;
	}

	[Serializable]
	[TypeStorage(TableName = "ProductTag", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class ProductTag : Entity
	{
		/// <summary>
		/// The two keys together identify one link, so a tag is linked at most once to each
		/// product.
		/// </summary>
		[FieldStorage(IsKey = true)]
		public Guid ProductId;

		[FieldStorage(IsKey = true)]
		public int TagId;
	}

	/// <summary>
	/// Timestamp version control makes the store refuse an update from a copy that was read before
	/// another save.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Note", VersionControl = EntityVersionControl.Timestamp, DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Note : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Text;
	}

	/// <summary>
	/// Only Balance serves as the version check when a stale copy is saved.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Account", VersionControl = EntityVersionControl.SomeFields, VersionControlFields = "Balance", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Account : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public decimal Balance;

		[FieldStorage]
		public string Owner;
	}

	[Serializable]
	[TypeStorage(TableName = "Person", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Person : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Name;
	}

	/// <summary>
	/// Stored as one table per type: the Employee table keeps Title beside the shared Id, while
	/// Name stays in the Person table.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Employee", Inheritance = EntityInheritance.OneTablePerType, DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Employee : Person
	{
		[FieldStorage]
		public string Title;
	}

	// Its own column is a property, listed after the inherited fields.
	[Serializable]
	[TypeStorage(TableName = "Manager", Inheritance = EntityInheritance.OneTablePerType, DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Manager : Person
	{
		[FieldStorage]
		public string Team { get; set; }
	}

	[Serializable]
	[TypeStorage(TableName = "Animal", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Animal : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Name;

		/// <summary>
		/// Readonly with a default value; a Dog is read back with the selector value Dog instead of
		/// this default.
		/// </summary>
		[FieldStorage]
		public readonly string Kind = "Animal";
	}

	/// <summary>
	/// Shares the Animal table with its base, and rows whose Kind is Dog are read as dogs.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Animal", Inheritance = EntityInheritance.TypeBasedMapping, SelectorFieldName = "Kind", SelectorFieldValue = "Dog", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Dog : Animal
	{
	}

	// A team loads its players, and a player its team, at once.
	[Serializable]
	[TypeStorage(TableName = "Team", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Team : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Name;

		/// <summary>
		/// No lazy loading is declared, so a team is read together with its players.
		/// </summary>
		[ChildStorage(ChildType = typeof(Player))]
		[ForeignKey(ParentFieldName = "Id", ChildFieldName = "TeamId")]
		public IList<Player> Players;
	}

	[Serializable]
	[TypeStorage(TableName = "Player", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Player : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public int TeamId;

		[FieldStorage]
		public string Name;

		/// <summary>
		/// Also loaded at once, from TeamId to the team's Id.
		/// </summary>
		[ChildStorage(ChildType = typeof(Team), IsReference = true)]
		[ForeignKey(ParentFieldName = "TeamId", ChildFieldName = "Id")]
		public Team Team;
	}

	/// <summary>
	/// Read-write caching lets a read by key be answered from the cache without going to the
	/// database.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Country", Cacheable = CachingBehavior.ReadWrite, DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Country : Entity
	{
		[FieldStorage(IsKey = true)]
		public string Code;

		[FieldStorage]
		public string Name;
	}

	[Serializable]
	[TypeStorage(TableName = "Photo", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Photo : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		/// <summary>
		/// The column is binary and is read back as a stream that the caller disposes.
		/// </summary>
		[FieldStorage, StreamDataType(true)]
		public Stream Picture;
	}
}
