// Stand-in for the Visual Studio Modeling SDK (see Store.cs): model elements, links and their role
// players, the collections of linked elements, domain property handlers, element groups (the
// prototypes toolbox items carry) and the merge of a prototype into a target element.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.VisualStudio.Modeling
{
	public sealed class PropertyAssignment
	{
		public PropertyAssignment(Guid propertyId, object value)
		{
			PropertyId = propertyId;
			Value = value;
		}

		public Guid PropertyId { get; private set; }
		public object Value { get; private set; }
	}

	public sealed class RoleAssignment
	{
		public RoleAssignment(Guid domainRoleId, ModelElement rolePlayer)
		{
			DomainRoleId = domainRoleId;
			RolePlayer = rolePlayer;
		}

		/// <summary>A role played by an element not yet read: the moniker is resolved after loading.</summary>
		public RoleAssignment(Guid domainRoleId, Moniker rolePlayerMoniker)
		{
			DomainRoleId = domainRoleId;
			Moniker = rolePlayerMoniker;
		}

		public static RoleAssignment CreatePlaceholderRoleAssignment(Guid domainRoleId)
		{
			return new RoleAssignment(domainRoleId, (ModelElement)null);
		}

		public Guid DomainRoleId { get; private set; }
		public ModelElement RolePlayer { get; private set; }
		public Moniker Moniker { get; private set; }
	}

	public class ModelElement
	{
		private readonly List<ElementLink> links = new List<ElementLink>();

		public ModelElement(Partition partition, params PropertyAssignment[] propertyAssignments)
		{
			if (partition == null) throw new ArgumentNullException("partition");
			Partition = partition;
			Id = Guid.NewGuid();
			PropertyAssignment[] assignments = propertyAssignments ?? new PropertyAssignment[0];
			foreach (PropertyAssignment assignment in assignments.Where(a => a.PropertyId == ElementFactory.IdPropertyAssignment))
			{
				Id = (Guid)assignment.Value;
			}
			Store.AddElement(this);
			foreach (PropertyAssignment assignment in assignments.Where(a => a.PropertyId != ElementFactory.IdPropertyAssignment))
			{
				Store.DomainDataDirectory.GetDomainProperty(assignment.PropertyId).SetValue(this, assignment.Value);
			}
		}

		public Guid Id { get; private set; }
		public Partition Partition { get; private set; }
		public Store Store { get { return Partition.Store; } }
		public bool IsDeleted { get; internal set; }

		/// <summary>The links this element plays a role in.</summary>
		internal List<ElementLink> Links { get { return links; } }

		public DomainClassInfo GetDomainClass()
		{
			return Store.DomainDataDirectory.FindDomainClass(GetType());
		}

		/// <summary>
		/// Deletes the element with the links it plays a role in; a deleted link deletes the players of
		/// its roles that propagate deletion (the embedded end of an embedding), except the roles named.
		/// </summary>
		public void Delete(params Guid[] rolesToNotPropagate)
		{
			Store.DeleteElement(this, rolesToNotPropagate);
		}

		protected virtual bool CanMerge(ProtoElementBase rootElement, ElementGroupPrototype elementGroupPrototype)
		{
			return false;
		}

		protected virtual void MergeRelate(ModelElement sourceElement, ElementGroup elementGroup)
		{
		}

		protected virtual void MergeDisconnect(ModelElement sourceElement)
		{
		}

		internal bool CanMergeElement(ProtoElementBase rootElement, ElementGroupPrototype elementGroupPrototype)
		{
			return CanMerge(rootElement, elementGroupPrototype);
		}

		internal void MergeRelateElement(ModelElement sourceElement, ElementGroup elementGroup)
		{
			MergeRelate(sourceElement, elementGroup);
		}
	}

	public class ElementLink : ModelElement
	{
		private readonly Dictionary<Guid, ModelElement> players = new Dictionary<Guid, ModelElement>();

		public ElementLink(Partition partition, RoleAssignment[] roleAssignments, PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
			foreach (RoleAssignment assignment in roleAssignments)
			{
				if (assignment.Moniker != null) DomainRoleInfo.SetRolePlayerMoniker(this, assignment.DomainRoleId, assignment.Moniker);
				else SetPlayer(assignment.DomainRoleId, assignment.RolePlayer, false);
			}
		}

		public DomainRelationshipInfo GetDomainRelationship()
		{
			return (DomainRelationshipInfo)GetDomainClass();
		}

		/// <summary>The role players, source first.</summary>
		public ReadOnlyCollection<ModelElement> LinkedElements
		{
			get { return GetDomainRelationship().DomainRoles.Select(r => Player(r.Id)).ToList().AsReadOnly(); }
		}

		/// <summary>The player of a role; a deleted link keeps its players.</summary>
		internal ModelElement Player(Guid domainRoleId)
		{
			ModelElement player;
			return players.TryGetValue(domainRoleId, out player) ? player : null;
		}

		internal bool Plays(Guid domainRoleId, ModelElement element)
		{
			return players.ContainsKey(domainRoleId) && players[domainRoleId] == element;
		}

		internal void SetPlayer(Guid domainRoleId, ModelElement player, bool notify)
		{
			ModelElement old = Player(domainRoleId);
			if (old == player && players.ContainsKey(domainRoleId)) return;
			if (old != null && !IsDeleted) old.Links.Remove(this);
			players[domainRoleId] = player;
			if (player != null && !IsDeleted) player.Links.Add(this);
			Store.Record(() => SetPlayer(domainRoleId, old, false));
			if (notify)
			{
				Store.Queue(new RolePlayerChangedEventArgs(this, Store.DomainDataDirectory.GetDomainRole(domainRoleId), old, player));
			}
		}

		internal void Detach()
		{
			foreach (ModelElement player in players.Values.Where(p => p != null).Distinct())
			{
				ModelElement removedFrom = player;
				removedFrom.Links.Remove(this);
				Store.Record(() => removedFrom.Links.Add(this));
			}
		}
	}

	public sealed class DomainRoleInfo
	{
		internal DomainRoleInfo(DomainRelationshipInfo relationship, System.Reflection.PropertyInfo property)
		{
			DomainRoleAttribute role = (DomainRoleAttribute)Attribute.GetCustomAttribute(property, typeof(DomainRoleAttribute));
			Id = ((DomainObjectIdAttribute)Attribute.GetCustomAttribute(property, typeof(DomainObjectIdAttribute))).Id;
			DomainRelationship = relationship;
			IsSource = role.Order == DomainRoleOrder.Source;
			PropagatesDelete = role.PropagatesDelete || (relationship.IsEmbedding && !IsSource);
		}

		public Guid Id { get; private set; }
		public DomainRelationshipInfo DomainRelationship { get; private set; }
		public bool IsSource { get; private set; }
		public bool PropagatesDelete { get; private set; }

		public DomainRoleInfo OppositeDomainRole
		{
			get { return DomainRelationship.DomainRoles.First(r => r != this); }
		}

		public static ModelElement GetRolePlayer(ElementLink link, Guid domainRoleId)
		{
			return link.Player(domainRoleId);
		}

		public static void SetRolePlayer(ElementLink link, Guid domainRoleId, ModelElement rolePlayer)
		{
			link.SetPlayer(domainRoleId, rolePlayer, true);
		}

		/// <summary>Gives a role a player to be found by its moniker once the store's monikers are resolved.</summary>
		public static void SetRolePlayerMoniker(ElementLink link, Guid domainRoleId, Moniker rolePlayerMoniker)
		{
			link.SetPlayer(domainRoleId, null, false);
			rolePlayerMoniker.Attach(element => link.SetPlayer(domainRoleId, element, false));
		}

		/// <summary>The links of type T in which the element plays the role.</summary>
		public static ReadOnlyCollection<T> GetElementLinks<T>(ModelElement element, Guid domainRoleId) where T : ElementLink
		{
			return element.Links.Where(l => l.Plays(domainRoleId, element)).OfType<T>().ToList().AsReadOnly();
		}

		/// <summary>The element at the other end of the first link in which the element plays the role.</summary>
		public static ModelElement GetLinkedElement(ModelElement element, Guid sourceDomainRoleId)
		{
			ElementLink link = GetElementLinks<ElementLink>(element, sourceDomainRoleId).FirstOrDefault();
			return link == null ? null : link.Player(element.Store.DomainDataDirectory.GetDomainRole(sourceDomainRoleId).OppositeDomainRole.Id);
		}

		/// <summary>Replaces the links in which the element plays the role by one to the new element (none for null).</summary>
		public static void SetLinkedElement(ModelElement element, Guid sourceDomainRoleId, ModelElement newElement)
		{
			DomainRoleInfo role = element.Store.DomainDataDirectory.GetDomainRole(sourceDomainRoleId);
			foreach (ElementLink link in GetElementLinks<ElementLink>(element, sourceDomainRoleId))
			{
				link.Delete(role.Id, role.OppositeDomainRole.Id);
			}
			if (newElement != null)
			{
				element.Store.ElementFactory.CreateElementLink(role.DomainRelationship.Id,
					new RoleAssignment(role.Id, element), new RoleAssignment(role.OppositeDomainRole.Id, newElement));
			}
		}
	}

	/// <summary>
	/// The elements linked to one element through one of its roles, in the order the links were made;
	/// adding and removing makes and deletes links.
	/// </summary>
	public class LinkedElementCollection<T> : IEnumerable<T> where T : ModelElement
	{
		private readonly ModelElement sourceElement;
		private readonly DomainRoleInfo sourceRole;

		public LinkedElementCollection(ModelElement sourceElement, Guid sourceDomainRoleId)
		{
			this.sourceElement = sourceElement;
			sourceRole = sourceElement.Store.DomainDataDirectory.GetDomainRole(sourceDomainRoleId);
		}

		private List<T> Items
		{
			get
			{
				return DomainRoleInfo.GetElementLinks<ElementLink>(sourceElement, sourceRole.Id)
					.Select(l => l.Player(sourceRole.OppositeDomainRole.Id)).OfType<T>().ToList();
			}
		}

		public int Count { get { return Items.Count; } }
		public T this[int index] { get { return Items[index]; } }

		public void Add(T item)
		{
			sourceElement.Store.ElementFactory.CreateElementLink(sourceRole.DomainRelationship.Id,
				new RoleAssignment(sourceRole.Id, sourceElement), new RoleAssignment(sourceRole.OppositeDomainRole.Id, item));
		}

		public bool Contains(T item) { return Items.Contains(item); }
		public T Find(Predicate<T> match) { return Items.Find(match); }
		public List<T> FindAll(Predicate<T> match) { return Items.FindAll(match); }
		public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public abstract class DomainPropertyValueHandler
	{
		public abstract Guid DomainPropertyId { get; }
	}

	/// <summary>
	/// Reads and writes one domain property; ValueChanged makes the change undoable and hands it to
	/// the change rules.
	/// </summary>
	public abstract class DomainPropertyValueHandler<TElement, TValue> : DomainPropertyValueHandler where TElement : ModelElement
	{
		public abstract TValue GetValue(TElement element);
		public abstract void SetValue(TElement element, TValue newValue);

		protected virtual void ValueChanging(TElement element, TValue oldValue, TValue newValue)
		{
		}

		protected virtual void ValueChanged(TElement element, TValue oldValue, TValue newValue)
		{
			element.Store.PropertyChanged(element, DomainPropertyId, oldValue, newValue, () => SetValue(element, oldValue));
		}
	}

	public abstract class ProtoElementBase
	{
		protected ProtoElementBase(Guid domainClassId) { DomainClassId = domainClassId; }
		public Guid DomainClassId { get; private set; }
	}

	/// <summary>An element of a prototype: its class and domain property values.</summary>
	public sealed class ProtoElement : ProtoElementBase
	{
		internal ProtoElement(ModelElement element)
			: base(element.GetDomainClass().Id)
		{
			Properties = element.GetDomainClass().AllDomainProperties.ToDictionary(p => p.Id, p => p.GetValue(element));
		}

		public Dictionary<Guid, object> Properties { get; private set; }
	}

	/// <summary>A group of elements, such as one made from a prototype for a merge.</summary>
	public class ElementGroup
	{
		private readonly List<ModelElement> rootElements = new List<ModelElement>();

		public ElementGroup(Partition partition)
		{
		}

		public ReadOnlyCollection<ModelElement> RootElements { get { return rootElements.AsReadOnly(); } }

		/// <summary>Adds an element (the elements it embeds are not taken into a prototype).</summary>
		public void AddGraph(ModelElement element, bool isRoot)
		{
			if (isRoot) rootElements.Add(element);
		}

		public ElementGroupPrototype CreatePrototype()
		{
			return new ElementGroupPrototype(rootElements.Select(e => new ProtoElement(e)));
		}
	}

	/// <summary>A copy of a group's root elements that outlives their store, as a toolbox item carries it.</summary>
	public class ElementGroupPrototype
	{
		internal ElementGroupPrototype(IEnumerable<ProtoElement> rootProtoElements)
		{
			RootProtoElements = rootProtoElements.ToList().AsReadOnly();
		}

		public ReadOnlyCollection<ProtoElement> RootProtoElements { get; private set; }
	}

	/// <summary>
	/// Merges a prototype into a target element, as a drop of a toolbox item on it does: new elements
	/// are made from the prototype, then the target relates them to itself (its MergeRelate).
	/// </summary>
	public class ElementOperations
	{
		public ElementOperations(IServiceProvider serviceProvider, Partition partition)
		{
			Partition = partition;
		}

		public Partition Partition { get; private set; }

		public virtual bool CanMerge(ModelElement targetElement, ElementGroupPrototype elementGroupPrototype)
		{
			return elementGroupPrototype.RootProtoElements.All(p => targetElement.CanMergeElement(p, elementGroupPrototype));
		}

		public virtual ElementGroup Merge(ModelElement targetElement, ElementGroupPrototype elementGroupPrototype)
		{
			if (!CanMerge(targetElement, elementGroupPrototype)) throw new InvalidOperationException("The target cannot merge these elements.");
			ElementGroup group = new ElementGroup(Partition);
			foreach (ProtoElement proto in elementGroupPrototype.RootProtoElements)
			{
				ModelElement element = Partition.Store.ElementFactory.CreateElement(proto.DomainClassId);
				foreach (KeyValuePair<Guid, object> value in proto.Properties)
				{
					Partition.DomainDataDirectory.GetDomainProperty(value.Key).SetValue(element, value.Value);
				}
				group.AddGraph(element, true);
			}
			foreach (ModelElement element in group.RootElements)
			{
				targetElement.MergeRelateElement(element, group);
			}
			return group;
		}
	}
}
