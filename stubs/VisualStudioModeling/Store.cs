// Stand-in for the Visual Studio Modeling SDK (the DSL Tools runtime that hosts the Retina designer in
// Visual Studio), which no package registry serves: written from the calls 014_RetinaDesigner makes.
// This file: the store of model elements and links, the domain metadata it reads from the attributes
// of the domain model's classes, transactions (rolled back from an undo log) and the rules the store
// fires when the outermost transaction commits (every rule fires then, whatever its FireTime says).

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace Microsoft.VisualStudio.Modeling
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public sealed class DomainObjectIdAttribute : Attribute
	{
		public DomainObjectIdAttribute(string id) { Id = new Guid(id); }
		public Guid Id { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DomainRelationshipAttribute : Attribute
	{
		public bool IsEmbedding { get; set; }
		public bool AllowsDuplicates { get; set; }
	}

	public enum DomainRoleOrder { Source, Target }

	public enum Multiplicity { ZeroOne, One, ZeroMany, OneMany }

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DomainRoleAttribute : Attribute
	{
		public DomainRoleAttribute(DomainRoleOrder order) { Order = order; }
		public DomainRoleOrder Order { get; private set; }
		public string PropertyName { get; set; }
		public string PropertyDisplayNameKey { get; set; }
		public Multiplicity Multiplicity { get; set; }
		public bool PropagatesDelete { get; set; }
	}

	/// <summary>
	/// A domain model: the element, link and rule types a store loads together.
	/// </summary>
	public abstract class DomainModel
	{
		protected DomainModel(Store store, Guid id)
		{
			Store = store;
			Id = id;
		}

		public Store Store { get; private set; }
		public Guid Id { get; private set; }

		protected abstract Type[] GetGeneratedDomainModelTypes();

		internal Type[] Types { get { return GetGeneratedDomainModelTypes(); } }
	}

	public sealed class DomainModelInfo
	{
		internal DomainModelInfo(Guid id) { Id = id; }
		public Guid Id { get; private set; }
	}

	public class DomainClassInfo
	{
		private readonly DomainDataDirectory directory;

		internal DomainClassInfo(DomainDataDirectory directory, Type type, Guid id, DomainModelInfo domainModel)
		{
			this.directory = directory;
			ImplementationClass = type;
			Id = id;
			DomainModel = domainModel;
		}

		public Guid Id { get; private set; }
		public string Name { get { return ImplementationClass.Name; } }
		public Type ImplementationClass { get; private set; }
		public DomainModelInfo DomainModel { get; private set; }
		public DomainClassInfo BaseDomainClass { get { return directory.FindDomainClass(ImplementationClass.BaseType); } }

		public ReadOnlyCollection<DomainClassInfo> AllDescendants
		{
			get { return directory.Classes.Where(c => c != this && c.IsDerivedFrom(Id)).ToList().AsReadOnly(); }
		}

		internal IEnumerable<DomainPropertyInfo> AllDomainProperties
		{
			get { return directory.Properties.Where(p => p.PropertyInfo.DeclaringType.IsAssignableFrom(ImplementationClass)); }
		}

		public bool IsDerivedFrom(Guid domainClassId)
		{
			for (DomainClassInfo c = this; c != null; c = c.BaseDomainClass)
			{
				if (c.Id == domainClassId) return true;
			}
			return false;
		}

		/// <summary>
		/// The element that embeds this one (the source of an embedding link it is the target of).
		/// </summary>
		public static ModelElement FindEmbeddingElement(ModelElement element)
		{
			foreach (ElementLink link in element.Links)
			{
				DomainRelationshipInfo relationship = link.GetDomainRelationship();
				if (relationship.IsEmbedding && link.Player(relationship.DomainRoles[1].Id) == element)
				{
					return link.Player(relationship.DomainRoles[0].Id);
				}
			}
			return null;
		}
	}

	public class DomainRelationshipInfo : DomainClassInfo
	{
		internal DomainRelationshipInfo(DomainDataDirectory directory, Type type, Guid id, DomainModelInfo domainModel, DomainRelationshipAttribute attribute)
			: base(directory, type, id, domainModel)
		{
			IsEmbedding = attribute.IsEmbedding;
			DomainRoles = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
				.Where(p => p.IsDefined(typeof(DomainRoleAttribute), false))
				.Select(p => new DomainRoleInfo(this, p))
				.OrderBy(r => r.IsSource ? 0 : 1).ToList().AsReadOnly();
		}

		public bool IsEmbedding { get; private set; }
		/// <summary>The source role, then the target role.</summary>
		public ReadOnlyCollection<DomainRoleInfo> DomainRoles { get; private set; }
	}

	public sealed class DomainPropertyInfo
	{
		internal DomainPropertyInfo(Guid id, PropertyInfo property)
		{
			Id = id;
			PropertyInfo = property;
		}

		public Guid Id { get; private set; }
		public string Name { get { return PropertyInfo.Name; } }
		public PropertyInfo PropertyInfo { get; private set; }

		public object GetValue(ModelElement element) { return PropertyInfo.GetValue(element, null); }
		public void SetValue(ModelElement element, object value) { PropertyInfo.SetValue(element, value, null); }
	}

	/// <summary>
	/// The classes, relationships, roles and properties of the loaded domain models, read from their
	/// DomainObjectId, DomainRelationship and DomainRole attributes.
	/// </summary>
	public sealed class DomainDataDirectory
	{
		private readonly Dictionary<Guid, DomainClassInfo> classes = new Dictionary<Guid, DomainClassInfo>();
		private readonly Dictionary<Type, DomainClassInfo> classesByType = new Dictionary<Type, DomainClassInfo>();
		private readonly Dictionary<Guid, DomainRoleInfo> roles = new Dictionary<Guid, DomainRoleInfo>();
		private readonly Dictionary<Guid, DomainPropertyInfo> properties = new Dictionary<Guid, DomainPropertyInfo>();

		internal IEnumerable<DomainClassInfo> Classes { get { return classes.Values; } }
		internal IEnumerable<DomainPropertyInfo> Properties { get { return properties.Values; } }

		internal void Add(Type type, DomainModelInfo domainModel)
		{
			DomainObjectIdAttribute id = (DomainObjectIdAttribute)Attribute.GetCustomAttribute(type, typeof(DomainObjectIdAttribute), false);
			if (id == null || classes.ContainsKey(id.Id)) return;
			DomainRelationshipAttribute relationship = (DomainRelationshipAttribute)Attribute.GetCustomAttribute(type, typeof(DomainRelationshipAttribute), false);
			DomainClassInfo info = relationship == null
				? new DomainClassInfo(this, type, id.Id, domainModel)
				: new DomainRelationshipInfo(this, type, id.Id, domainModel, relationship);
			classes.Add(info.Id, info);
			classesByType.Add(type, info);
			DomainRelationshipInfo relationshipInfo = info as DomainRelationshipInfo;
			if (relationshipInfo != null)
			{
				foreach (DomainRoleInfo role in relationshipInfo.DomainRoles) roles.Add(role.Id, role);
			}
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
			{
				DomainObjectIdAttribute propertyId = (DomainObjectIdAttribute)Attribute.GetCustomAttribute(property, typeof(DomainObjectIdAttribute), false);
				if (propertyId != null && !property.IsDefined(typeof(DomainRoleAttribute), false))
				{
					properties.Add(propertyId.Id, new DomainPropertyInfo(propertyId.Id, property));
				}
			}
		}

		public DomainClassInfo GetDomainClass(Guid domainClassId) { return classes[domainClassId]; }
		public DomainRoleInfo GetDomainRole(Guid domainRoleId) { return roles[domainRoleId]; }
		public DomainPropertyInfo GetDomainProperty(Guid domainPropertyId) { return properties[domainPropertyId]; }

		public DomainClassInfo FindDomainClass(Type type)
		{
			DomainClassInfo info = null;
			for (; type != null && !classesByType.TryGetValue(type, out info); type = type.BaseType) { }
			return info;
		}

		public DomainPropertyInfo FindDomainProperty(Guid domainPropertyId)
		{
			DomainPropertyInfo info;
			return properties.TryGetValue(domainPropertyId, out info) ? info : null;
		}
	}

	public class Store : IDisposable
	{
		private readonly List<ModelElement> elements = new List<ModelElement>();
		private readonly List<Action> undoLog = new List<Action>();
		private readonly List<EventArgs> pendingEvents = new List<EventArgs>();
		private readonly List<Moniker> pendingMonikers = new List<Moniker>();
		private bool undoing;

		public Store(params Type[] domainModelTypes)
			: this(null, domainModelTypes)
		{
		}

		/// <summary>
		/// The service provider is ignored in this stub, and this Store is not an IServiceProvider.
		/// The SDK's Store implements IServiceProvider and uses the provider it was given for
		/// GetService.
		/// </summary>
		public Store(IServiceProvider serviceProvider, params Type[] domainModelTypes)
		{
			DomainDataDirectory = new DomainDataDirectory();
			DefaultPartition = new Partition(this);
			ElementDirectory = new ElementDirectory(elements);
			ElementFactory = new ElementFactory(this);
			TransactionManager = new TransactionManager(this);
			RuleManager = new RuleManager();
			LoadDomainModels(domainModelTypes);
		}

		public DomainDataDirectory DomainDataDirectory { get; private set; }
		public Partition DefaultPartition { get; private set; }
		public ElementDirectory ElementDirectory { get; private set; }
		public ElementFactory ElementFactory { get; private set; }
		public TransactionManager TransactionManager { get; private set; }
		public RuleManager RuleManager { get; private set; }

		public void LoadDomainModels(params Type[] domainModelTypes)
		{
			foreach (Type modelType in domainModelTypes)
			{
				DomainModel model = (DomainModel)Activator.CreateInstance(modelType, this);
				DomainModelInfo info = new DomainModelInfo(model.Id);
				foreach (Type type in model.Types)
				{
					if (typeof(Rule).IsAssignableFrom(type)) RuleManager.Add(type);
					else DomainDataDirectory.Add(type, info);
				}
			}
		}

		public void Dispose()
		{
		}

		internal ReadOnlyCollection<Moniker> PendingMonikers { get { return pendingMonikers.ToList().AsReadOnly(); } }
		internal int UndoCount { get { return undoLog.Count; } }
		internal int EventCount { get { return pendingEvents.Count; } }

		internal void Record(Action undo)
		{
			if (!undoing && TransactionManager.InTransaction) undoLog.Add(undo);
		}

		internal void Queue(EventArgs e)
		{
			if (!undoing && TransactionManager.InTransaction) pendingEvents.Add(e);
		}

		internal void AddElement(ModelElement element)
		{
			elements.Add(element);
			Record(() => { elements.Remove(element); element.IsDeleted = true; });
			Queue(new ElementAddedEventArgs(element));
		}

		internal void DeleteElement(ModelElement element, ICollection<Guid> rolesToNotPropagate)
		{
			if (element.IsDeleted) return;
			element.IsDeleted = true;
			elements.Remove(element);
			Record(() => { element.IsDeleted = false; elements.Add(element); });
			ElementLink link = element as ElementLink;
			if (link != null) link.Detach();
			Queue(new ElementDeletedEventArgs(element));
			foreach (ElementLink played in element.Links.ToArray())
			{
				DeleteElement(played, new Guid[0]);
			}
			if (link != null)
			{
				foreach (DomainRoleInfo role in link.GetDomainRelationship().DomainRoles)
				{
					if (role.PropagatesDelete && !rolesToNotPropagate.Contains(role.Id) && link.Player(role.Id) != null)
					{
						DeleteElement(link.Player(role.Id), new Guid[0]);
					}
				}
			}
		}

		internal void PropertyChanged(ModelElement element, Guid domainPropertyId, object oldValue, object newValue, Action undo)
		{
			Record(undo);
			Queue(new ElementPropertyChangedEventArgs(element, DomainDataDirectory.FindDomainProperty(domainPropertyId), oldValue, newValue));
		}

		internal void AddPendingMoniker(Moniker moniker)
		{
			pendingMonikers.Add(moniker);
			Record(() => pendingMonikers.Remove(moniker));
		}

		internal void RemovePendingMoniker(Moniker moniker)
		{
			pendingMonikers.Remove(moniker);
			Record(() => pendingMonikers.Add(moniker));
		}

		internal void FireRules()
		{
			for (int i = 0; i < pendingEvents.Count; i++)
			{
				RuleManager.Fire(pendingEvents[i]);
			}
		}

		internal void Forget()
		{
			undoLog.Clear();
			pendingEvents.Clear();
		}

		internal void Undo(int undoCount, int eventCount)
		{
			undoing = true;
			try
			{
				for (int i = undoLog.Count - 1; i >= undoCount; i--)
				{
					undoLog[i]();
				}
			}
			finally
			{
				undoing = false;
			}
			undoLog.RemoveRange(undoCount, undoLog.Count - undoCount);
			pendingEvents.RemoveRange(eventCount, pendingEvents.Count - eventCount);
		}
	}

	public sealed class Partition
	{
		internal Partition(Store store) { Store = store; }
		public Store Store { get; private set; }
		public DomainDataDirectory DomainDataDirectory { get { return Store.DomainDataDirectory; } }
		public ElementDirectory ElementDirectory { get { return Store.ElementDirectory; } }
	}

	public sealed class ElementDirectory
	{
		private readonly List<ModelElement> elements;

		internal ElementDirectory(List<ModelElement> elements) { this.elements = elements; }

		/// <summary>The elements and links in the store, in the order they were made.</summary>
		public ReadOnlyCollection<ModelElement> AllElements { get { return elements.ToList().AsReadOnly(); } }

		public ReadOnlyCollection<T> FindElements<T>() where T : ModelElement
		{
			return elements.OfType<T>().ToList().AsReadOnly();
		}
	}

	public sealed class ElementFactory
	{
		/// <summary>A property assignment with this id gives a new element its Id.</summary>
		public static readonly Guid IdPropertyAssignment = new Guid("0c3a2a6e-7a5e-4c53-9b1e-6d7c3f3a8e01");

		private readonly Store store;

		internal ElementFactory(Store store) { this.store = store; }

		public ModelElement CreateElement(Guid domainClassId, params PropertyAssignment[] propertyAssignments)
		{
			Type type = store.DomainDataDirectory.GetDomainClass(domainClassId).ImplementationClass;
			return (ModelElement)Activator.CreateInstance(type, store.DefaultPartition, propertyAssignments);
		}

		public ElementLink CreateElementLink(Guid domainRelationshipId, params RoleAssignment[] roleAssignments)
		{
			Type type = store.DomainDataDirectory.GetDomainClass(domainRelationshipId).ImplementationClass;
			return (ElementLink)Activator.CreateInstance(type, store.DefaultPartition, roleAssignments, new PropertyAssignment[0]);
		}
	}

	public sealed class TransactionManager
	{
		private readonly Store store;
		private readonly Stack<Transaction> open = new Stack<Transaction>();

		internal TransactionManager(Store store) { this.store = store; }

		public bool InTransaction { get { return open.Count > 0; } }

		public Transaction BeginTransaction(string transactionName) { return BeginTransaction(transactionName, false); }

		/// <summary>
		/// isSerializing is ignored in this stub, so no code can tell a load from any other change.
		/// The SDK keeps it on the transaction (Transaction.IsSerializing,
		/// Store.InSerializationTransaction), so rules can tell when a model is being read.
		/// </summary>
		public Transaction BeginTransaction(string transactionName, bool isSerializing)
		{
			Transaction transaction = new Transaction(store, transactionName, open.Count == 0);
			open.Push(transaction);
			return transaction;
		}

		internal void End(Transaction transaction)
		{
			if (open.Count == 0 || open.Peek() != transaction) throw new InvalidOperationException("Transaction '" + transaction.Name + "' is not the innermost one.");
			open.Pop();
		}
	}

	/// <summary>
	/// Changes made while a transaction is open are undone by Rollback (or by disposing it without a
	/// commit); committing the outermost one fires the enabled rules on what changed.
	/// </summary>
	public sealed class Transaction : IDisposable
	{
		private readonly Store store;
		private readonly int undoStart;
		private readonly int eventStart;

		internal Transaction(Store store, string name, bool isTopLevel)
		{
			this.store = store;
			Name = name;
			IsTopLevel = isTopLevel;
			undoStart = store.UndoCount;
			eventStart = store.EventCount;
			IsActive = true;
		}

		public string Name { get; private set; }
		public bool IsTopLevel { get; private set; }
		public bool IsActive { get; private set; }

		public void Commit()
		{
			if (!IsActive) throw new InvalidOperationException("Transaction '" + Name + "' has ended.");
			if (IsTopLevel)
			{
				try
				{
					store.FireRules();
				}
				catch
				{
					Rollback();
					throw;
				}
				store.Forget();
			}
			IsActive = false;
			store.TransactionManager.End(this);
		}

		public void Rollback()
		{
			if (!IsActive) throw new InvalidOperationException("Transaction '" + Name + "' has ended.");
			store.Undo(undoStart, eventStart);
			IsActive = false;
			store.TransactionManager.End(this);
		}

		public void Dispose()
		{
			if (IsActive) Rollback();
		}
	}
}
