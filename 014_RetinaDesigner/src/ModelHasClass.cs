/*
 * Maintains an embedding link in the Visual Studio modeling store between a Model (the source
 * role, which may have any number of links) and each ModelClass it owns (the target role, which
 * has exactly one owning Model and is marked to propagate deletes). The link object keeps no
 * fields of its own. Every role property and static helper passes one of the two role Guids to
 * DomainRoleInfo, so the store holds all the state. The helpers let callers navigate from either
 * end: from a Model to its classes or their links, and from a ModelClass to its Model or its
 * single link. The first constructor reads the role Guids, which are static readonly fields and so
 * are set before any instance is built.
 */
#pragma warning disable 1591

namespace Retina.Designer
{
	using DslModeling = global::Microsoft.VisualStudio.Modeling;
	using DslDesign = global::Microsoft.VisualStudio.Modeling.Design;

	#region ModelHasClass domain relationship

	/// <summary>
	/// ModelHasClass domain relationship.
	/// </summary>
	[global::System.CLSCompliant(true)]
	[DslDesign::DisplayNameResource("Retina.Designer.ModelHasClass.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[DslDesign::DescriptionResource("Retina.Designer.ModelHasClass.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[DslModeling::DomainObjectId("f4419603-bb7b-40fc-9fea-fcd2e7e1b990")]
	[DslModeling::DomainRelationship(IsEmbedding = true)]
	public class ModelHasClass : DslModeling::ElementLink
	{
		#region Constructor, domain class Id

		/// <summary>
		/// ModelHasClass domain class Id.
		/// </summary>
		public static readonly global::System.Guid DomainClassId = new global::System.Guid(0xf4419603, 0xbb7b, 0x40fc, 0x9f, 0xea, 0xfc, 0xd2, 0xe7, 0xe1, 0xb9, 0x90);

		/// <summary>
		/// ModelHasClass domain relationship constructor.
		/// </summary>
		public ModelHasClass(Model source, ModelClass target)
			: base((source != null ? source.Partition : null), new DslModeling::RoleAssignment[] {new DslModeling::RoleAssignment(ModelDomainRoleId, source), new DslModeling::RoleAssignment(ClassDomainRoleId, target)}, null)
		{
		}

		/// <summary>
		/// ModelHasClass domain relationship constructor.
		/// </summary>
		public ModelHasClass(DslModeling::Store store, params DslModeling::RoleAssignment[] roleAssignments)
			: this((store != null ? store.DefaultPartition : null), roleAssignments, null)
		{
		}

		/// <summary>
		/// ModelHasClass domain relationship constructor.
		/// </summary>
		public ModelHasClass(DslModeling::Store store, DslModeling::RoleAssignment[] roleAssignments, DslModeling::PropertyAssignment[] propertyAssignments)
			: this((store != null ? store.DefaultPartition : null), roleAssignments, propertyAssignments)
		{
		}

		/// <summary>
		/// ModelHasClass domain relationship constructor.
		/// </summary>
		public ModelHasClass(DslModeling::Partition partition, params DslModeling::RoleAssignment[] roleAssignments)
			: this(partition, roleAssignments, null)
		{
		}

		/// <summary>
		/// ModelHasClass domain relationship constructor.
		/// </summary>
		public ModelHasClass(DslModeling::Partition partition, DslModeling::RoleAssignment[] roleAssignments, DslModeling::PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}

		#endregion

		#region Role 'Model'

		/// <summary>
		/// Model domain role Id.
		/// </summary>
		public static readonly global::System.Guid ModelDomainRoleId = new global::System.Guid(0x9e22f640, 0x80ad, 0x4883, 0xa3, 0x2f, 0xdf, 0x27, 0x38, 0xee, 0x36, 0x14);

		/// <summary>
		/// DomainRole 'Model', Source in 'ModelHasClass' domain relationship.
		/// </summary>
		[DslDesign::DisplayNameResource("Retina.Designer.ModelHasClass/Model.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ModelHasClass/Model.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("9e22f640-80ad-4883-a32f-df2738ee3614")]
		[DslModeling::DomainRole(DslModeling::DomainRoleOrder.Source, PropertyName="Classes", PropertyDisplayNameKey="Retina.Designer.ModelHasClass/Model.PropertyDisplayName", Multiplicity=DslModeling::Multiplicity.ZeroMany)]
		public virtual Model Model
		{
			// DebuggerStepThrough makes the debugger step over these one-line accessors instead of
			// stopping inside them.
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// Asks the store for the element playing the Model role on this link. A null
				// player comes back as null, while a player of another type makes the cast throw.
				return (Model)DslModeling::DomainRoleInfo.GetRolePlayer(this, ModelDomainRoleId);
			}
			
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Re-points this link's source end to another Model. Like any store change, this
				// must run inside an open store transaction.
				DslModeling::DomainRoleInfo.SetRolePlayer(this, ModelDomainRoleId, value);
			}
		}
		
	    /// <summary>
	    /// Get Model from a ModelClass element.
	    /// </summary>
	    [global::System.Diagnostics.DebuggerStepThrough]
	    public static Model GetModel(ModelClass element)
	    {
	        // Starts from the class's end: the element linked across the Class role is its owning
	        // Model. The as cast yields null when the class has no link yet.
	        return DslModeling::DomainRoleInfo.GetLinkedElement(element, ClassDomainRoleId) as Model;
	    }

	    /// <summary>
	    /// Set Model on a ModelClass element.
	    /// </summary>
	    [global::System.Diagnostics.DebuggerStepThrough]
	    public static void SetModel(ModelClass element, Model newModel)
	    {
	        // Replaces whatever Model the class is currently linked to by going through the
	        // class's own role rather than through a link instance.
	        DslModeling::DomainRoleInfo.SetLinkedElement(element, ClassDomainRoleId, newModel);
	    }
		#endregion

		#region Role 'Class'

		/// <summary>
		/// Class domain role Id.
		/// </summary>
		public static readonly global::System.Guid ClassDomainRoleId = new global::System.Guid(0x91a4db06, 0xcbe8, 0x44b8, 0xa8, 0x27, 0x32, 0x9a, 0x2c, 0xa1, 0x02, 0xc3);

		/// <summary>
		/// DomainRole 'Class', Target in 'ModelHasClass' domain relationship.
		/// </summary>
		[DslDesign::DisplayNameResource("Retina.Designer.ModelHasClass/Class.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ModelHasClass/Class.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("91a4db06-cbe8-44b8-a827-329a2ca102c3")]
		[DslModeling::DomainRole(DslModeling::DomainRoleOrder.Target, PropertyName="Model", PropertyDisplayNameKey="Retina.Designer.ModelHasClass/Class.PropertyDisplayName", PropagatesDelete=true, Multiplicity=DslModeling::Multiplicity.One)]
		public virtual ModelClass Class
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// Reads the target end of this link, which is the owned ModelClass, through its
				// role Guid.
				return (ModelClass)DslModeling::DomainRoleInfo.GetRolePlayer(this, ClassDomainRoleId);
			}
			
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Re-points the target end. The Class role allows exactly one owner, so the store
				// enforces that rule on the new class.
				DslModeling::DomainRoleInfo.SetRolePlayer(this, ClassDomainRoleId, value);
			}
		}
		
		/// <summary>
		/// Get Classes from a Model element.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static DslModeling::LinkedElementCollection<ModelClass> GetClasses(Model element)
        {
            // Wraps the Model's side of the relationship, so enumerating the collection yields the
            // ModelClass at the far end of each of the Model's links.
            return new DslModeling::LinkedElementCollection<ModelClass>(element, ModelDomainRoleId);
		}
		#endregion

        #region GetLinksToClasses(Model modelInstance) method

        /// <summary>
        /// Gets a collection of ModelHasClass links that have
        /// the specified Model as Model.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThrough]
        public static global::System.Collections.ObjectModel.ReadOnlyCollection<ModelHasClass> GetLinksToClasses(Model modelInstance)
        {
            // Returns the link objects themselves rather than the classes, for callers that need
            // the relationship instance, for example to delete one link.
            return DslModeling::DomainRoleInfo.GetElementLinks<ModelHasClass>(modelInstance, ModelDomainRoleId);
        }

        #endregion

        #region GetLinkToModel(ModelClass classInstance) method

        /// <summary>
        /// Returns the ModelHasClass link to a Model.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThrough]
        public static ModelHasClass GetLinkToModel(ModelClass classInstance)
        {
            // Because the class plays the target role, this finds the links that embed it in a
            // Model.
            global::System.Collections.Generic.IList<ModelHasClass> links = DslModeling::DomainRoleInfo.GetElementLinks<ModelHasClass>(classInstance, ClassDomainRoleId);
            // The Class role's multiplicity is One, so more than one link breaks that rule. The
            // check runs only in debug builds.
            global::System.Diagnostics.Debug.Assert(links.Count <= 1, "Multiplicity of Class not obeyed.");
            // A class not yet placed in any Model has no link, so the method returns null.
            if (links.Count == 0) return null;
            // With exactly one link present, that link is the class's connection to its owning
            // Model.
            return links[0];
        }

        #endregion

        #region GetLinks(Model source, ModelClass target) method

        /// <summary>
        /// Gets a collection of ModelHasClass links between
        /// the specified source and target.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThrough]
        public static global::System.Collections.ObjectModel.ReadOnlyCollection<ModelHasClass> GetLinks(Model source, ModelClass target)
        {
            // Matches are collected into a fresh list, so the read-only wrapper returned at the
            // end reflects only this scan.
            global::System.Collections.Generic.List<ModelHasClass> links = new global::System.Collections.Generic.List<ModelHasClass>();
            // Fetches every link leaving the source Model. The target is compared against each
            // link's far end below.
            global::System.Collections.Generic.IList<ModelHasClass> relationshipsEnum = DslModeling::DomainRoleInfo.GetElementLinks<ModelHasClass>(source, ModelDomainRoleId);
            // For example, if a Model owns classes A, B and C and the target is B, the scan visits
            // three links and keeps only B's link.
            foreach (ModelHasClass relationship in relationshipsEnum)
            {
                // Equals is called on target, so target must not be null. A link whose Class is
                // null simply does not match.
                if ((target.Equals(relationship.Class)))
                {
                    // Every matching link is kept, not only the first one.
                    links.Add(relationship);
                }
            }
            // An empty read-only collection is returned when no link connects the pair.
            return links.AsReadOnly();
        }

        #endregion

        #region GetLink(Model source, ModelClass target) method

        /// <summary>
        /// Gets the ModelHasClass link between
        /// the specified source and target.
        /// </summary>
        [global::System.Diagnostics.DebuggerStepThrough]
        public static ModelHasClass GetLink(Model source, ModelClass target)
        {
            // Scans the same links from the source as GetLinks, but returns as soon as it finds a
            // match instead of building a list.
            global::System.Collections.Generic.IList<ModelHasClass> relationships = DslModeling::DomainRoleInfo.GetElementLinks<ModelHasClass>(source, ModelDomainRoleId);
            // Links are checked in the order the store returns them, so the first matching link
            // wins.
            foreach (ModelHasClass relationship in relationships)
            {
                // Equals is called on target here as well, so a null target throws.
                if ((target.Equals(relationship.Class)))
                {
                    // Returns the first link whose far end is the target class.
                    return relationship;
                }
            }
            // When the target is not owned by this source, no link matches and the method returns
            // null.
            return null;
        }

        #endregion
	}
	#endregion
}

#pragma warning restore 1591
