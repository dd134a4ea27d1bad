/*
 * Defines the embedding link that ties a ModelClass (source role, zero-to-many) to the
 * ModelProperty elements it owns (target role, zero-or-one), built on the modeling SDK's
 * ElementLink. Three static Guids name the relationship and its two roles, and every accessor
 * passes one of these role ids to DomainRoleInfo, so the ids are the state all members share. The
 * instance properties ModelClass and Property read or replace the player of one role on a single
 * link. The static helpers start from an element and walk either to the element at the opposite
 * end or to the link objects themselves. The constructors either take the source and target
 * directly, drawing the partition from the source, or accept role and property assignments against
 * a store's default partition or an explicit partition.
 */
namespace Retina.Designer
{
	#region Domain-specific code
	#region ClassHasProperty
	#region ClassHasProperty relationship class
	/// <summary>
	/// RelationshipDomainClass ClassHasProperty.
	/// </summary>
	[global::Microsoft.VisualStudio.Modeling.DomainRelationship(IsEmbedding = true)]
	[global::Microsoft.VisualStudio.Modeling.DomainObjectId("8f270f57-f8f4-4f43-9fe5-13b75748144c")]
	[global::Microsoft.VisualStudio.Modeling.Design.DisplayNameResource("Retina.Designer.ClassHasProperty.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[global::Microsoft.VisualStudio.Modeling.Design.DescriptionResource("Retina.Designer.ClassHasProperty.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[global::System.CLSCompliant(true)]
	public class ClassHasProperty : global::Microsoft.VisualStudio.Modeling.ElementLink
	{
		#region Constructor, domain properties and links

		/// <summary>
		/// ClassHasProperty domain relationship id.
		/// </summary>
		public static readonly global::System.Guid DomainClassId = new global::System.Guid(0x8f270f57, 0xf8f4, 0x4f43, 0x9f, 0xe5, 0x13, 0xb7, 0x57, 0x48, 0x14, 0x4c);

		/// <summary>
		/// ClassHasProperty.ModelClass domain role id.
		/// </summary>
		public static readonly global::System.Guid ModelClassDomainRoleId = new global::System.Guid(0x8eddf27d, 0xb9d5, 0x4813, 0x94, 0x0e, 0xc3, 0x74, 0x24, 0x81, 0x12, 0xcb);

		/// <summary>
		/// ClassHasProperty.Property domain role id.
		/// </summary>
		public static readonly global::System.Guid PropertyDomainRoleId = new global::System.Guid(0x2a4fd4f7, 0x6c52, 0x4821, 0x9f, 0x28, 0xf5, 0x96, 0xad, 0x94, 0x23, 0xf0);

		/// <summary>
		/// ClassHasProperty domain relationship constructor.
		/// </summary>
		public ClassHasProperty(global::Retina.Designer.ModelClass source, global::Retina.Designer.ModelProperty target)
			: base((source != null ? source.Partition : null), new global::Microsoft.VisualStudio.Modeling.RoleAssignment[] { new global::Microsoft.VisualStudio.Modeling.RoleAssignment(global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId, source), new global::Microsoft.VisualStudio.Modeling.RoleAssignment(global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId, target) }, null)
		{
		}
		/// <summary>
		/// ClassHasProperty domain relationship constructor.
		/// </summary>
		public ClassHasProperty(global::Microsoft.VisualStudio.Modeling.Store store, params global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments)
			: base((store != null ? store.DefaultPartition : null), roleAssignments, null)
		{
		}

		/// <summary>
		/// ClassHasProperty domain relationship constructor.
		/// </summary>
		public ClassHasProperty(global::Microsoft.VisualStudio.Modeling.Store store, global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments, global::Microsoft.VisualStudio.Modeling.PropertyAssignment[] propertyAssignments)
			: base((store != null ? store.DefaultPartition : null), roleAssignments, propertyAssignments)
		{
		}

		/// <summary>
		/// ClassHasProperty domain relationship constructor.
		/// </summary>
		public ClassHasProperty(global::Microsoft.VisualStudio.Modeling.Partition partition, params global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments)
			: base(partition, roleAssignments, null)
		{
		}

		/// <summary>
		/// ClassHasProperty domain relationship constructor.
		/// </summary>
		public ClassHasProperty(global::Microsoft.VisualStudio.Modeling.Partition partition, global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments, global::Microsoft.VisualStudio.Modeling.PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}
		#region Domain role 'ModelClass'
		/// <summary>
		/// DomainRole ModelClass.
		/// </summary>
		[global::Microsoft.VisualStudio.Modeling.DomainRole(global::Microsoft.VisualStudio.Modeling.DomainRoleOrder.Source, PropertyName="Properties", PropertyDisplayNameKey="Retina.Designer.ClassHasProperty/ModelClass.PropertyDisplayName", Multiplicity=global::Microsoft.VisualStudio.Modeling.Multiplicity.ZeroMany)]
		[global::Microsoft.VisualStudio.Modeling.Design.DisplayNameResource("Retina.Designer.ClassHasProperty/ModelClass.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[global::Microsoft.VisualStudio.Modeling.Design.DescriptionResource("Retina.Designer.ClassHasProperty/ModelClass.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[global::Microsoft.VisualStudio.Modeling.DomainObjectId("8eddf27d-b9d5-4813-940e-c374248112cb")]
		public virtual global::Retina.Designer.ModelClass ModelClass
		{
			// The debugger skips this accessor when stepping, so stepping into a read of
			// ModelClass lands back in the caller.
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// Looks up whichever element plays the source role on this link and casts it; a
				// null player passes through, and a player of another type makes the cast throw.
				return (global::Retina.Designer.ModelClass)global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetRolePlayer(this, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId);
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Only the source role of this existing link is reassigned; the Property end is
				// changed through its own setter.
				global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.SetRolePlayer(this, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId, value);
			}
		}
		
		#region Related elements control methods
		/// <summary>
		/// Gets value of the opposite role.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Retina.Designer.ModelClass GetModelClass(global::Retina.Designer.ModelProperty element)
		{
			// The argument plays the Property role, so that role id is given and the library
			// returns the element at the opposite end; the as-cast yields null when the property
			// has no owning class.
			return global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetLinkedElement(element, global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId) as global::Retina.Designer.ModelClass;
		}

		/// <summary>
		/// Sets value of the opposite role.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static void SetModelClass(global::Retina.Designer.ModelProperty element, global::Retina.Designer.ModelClass newModelClass)
		{
			// Keyed on the Property role, like GetModelClass, so the change applies to element's
			// owning-class link, which the zero-or-one multiplicity on that role limits to a
			// single link.
			global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.SetLinkedElement(element, global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId, newModelClass);
		}
		#endregion
		#endregion
		#region Domain role 'Property'
		/// <summary>
		/// DomainRole Property.
		/// </summary>
		[global::Microsoft.VisualStudio.Modeling.DomainRole(global::Microsoft.VisualStudio.Modeling.DomainRoleOrder.Target, PropertyName="ModelClass", PropertyDisplayNameKey="Retina.Designer.ClassHasProperty/Property.PropertyDisplayName", Multiplicity=global::Microsoft.VisualStudio.Modeling.Multiplicity.ZeroOne)]
		[global::Microsoft.VisualStudio.Modeling.DomainObjectId("2a4fd4f7-6c52-4821-9f28-f596ad9423f0")]
		[global::Microsoft.VisualStudio.Modeling.Design.DescriptionResource("Retina.Designer.ClassHasProperty/Property.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[global::Microsoft.VisualStudio.Modeling.Design.DisplayNameResource("Retina.Designer.ClassHasProperty/Property.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		public virtual global::Retina.Designer.ModelProperty Property
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// Same lookup as the ModelClass getter, but for the target role, so the result is
				// the owned property on this link.
				return (global::Retina.Designer.ModelProperty)global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetRolePlayer(this, global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId);
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Reassigns only the target end of this link, leaving the owning class as it is.
				global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.SetRolePlayer(this, global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId, value);
			}
		}
		
		#region Related elements control methods
		/// <summary>
		/// Gets value of the opposite role.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelProperty> GetProperties(global::Retina.Designer.ModelClass element)
		{
			// Keyed on the ModelClass role because element is the source; the collection holds the
			// target properties reached through ClassHasProperty links, and a new collection
			// object is built on every call.
			return new global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelProperty>(element, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId);
		}
		#endregion
		#endregion
		#region ElementLinks control methods

		/// <summary>
		/// Gets element links from ModelClass.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::Retina.Designer.ClassHasProperty> GetLinksToProperties(global::Retina.Designer.ModelClass modelClassInstance)
		{
			// Returns the link objects rather than the properties they point to; a class with no
			// properties gives an empty collection.
			return global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ClassHasProperty>(modelClassInstance, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId);
		}
		
		/// <summary>
		/// Gets element links to Property.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Retina.Designer.ClassHasProperty GetLinkToModelClass(global::Retina.Designer.ModelProperty propertyInstance)
		{
			// Starts from the property end, so only links in which propertyInstance is the target
			// are returned.
			global::System.Collections.Generic.IList<global::Retina.Designer.ClassHasProperty> links = global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ClassHasProperty>(propertyInstance, global::Retina.Designer.ClassHasProperty.PropertyDomainRoleId);
			// Checks the zero-or-one multiplicity declared on the Property role; Debug.Assert only
			// runs in debug builds, so in a release build extra links pass without notice and the
			// first one is returned.
			global::System.Diagnostics.Debug.Assert(links.Count <= 1, "Multiplicity of Property not obeyed.");
			if (links.Count == 0)
			{
				// A property that is not embedded in any class has no link, and the method returns
				// null rather than throwing.
				return null;
			}
			return links[0];
		}
		
		/// <summary>
		/// Gets links between ModelClass and Property.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::Retina.Designer.ClassHasProperty> GetLinks(global::Retina.Designer.ModelClass source, global::Retina.Designer.ModelProperty target)
		{
			// Matches are gathered into a fresh list that is then exposed read-only, so callers
			// cannot add to or remove from the returned list.
			global::System.Collections.Generic.List<global::Retina.Designer.ClassHasProperty> result = new global::System.Collections.Generic.List<global::Retina.Designer.ClassHasProperty>();
			// Only the source's outgoing links are scanned, so the cost grows with the number of
			// properties on source, not with the size of the whole store.
			global::System.Collections.Generic.IList<global::Retina.Designer.ClassHasProperty> fromLinks = global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ClassHasProperty>(source, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId);
			foreach (global::Retina.Designer.ClassHasProperty link in fromLinks)
			{
				// Equals is called on target, so target must not be null whenever source has at
				// least one link, or a NullReferenceException results.
				if (target.Equals(link.Property))
				{
					result.Add(link);
				}
			}
			// For example, a class with three properties, one of which is target, gives a
			// one-element collection; with no match the collection is empty.
			return result.AsReadOnly();
		}
		
		/// <summary>
		/// Gets a link between ModelClass and Property.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Retina.Designer.ClassHasProperty GetLink(global::Retina.Designer.ModelClass source, global::Retina.Designer.ModelProperty target)
		{
			// Runs the same scan as GetLinks but stops at the first match instead of collecting
			// every match.
			global::System.Collections.Generic.IList<global::Retina.Designer.ClassHasProperty> fromLinks = global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ClassHasProperty>(source, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId);
			foreach (global::Retina.Designer.ClassHasProperty link in fromLinks)
			{
				if (target.Equals(link.Property))
				{
					// Returns as soon as one link matches, so any later link to the same target is
					// never examined.
					return link;
				}
			}
			// Null means source has no link to target; the caller gets no exception in this case.
			return null;
		}
		#endregion
		#endregion
	}
	#endregion
	#endregion
	#endregion
}
