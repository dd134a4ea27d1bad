namespace Retina.Designer
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Globalization;
	using System.Resources;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Design;
	using Microsoft.VisualStudio.Modeling.Diagrams;

	/// <summary>
	/// Provides helper methods for setting up the toolbox.
	/// </summary>
	public abstract class RetinaDesignerToolboxHelperBase
	{
		/// <summary>
		/// The required filter string to mark toolbox items with. This string will make the toolbox items only be visible when RetinaDesignerDesigner is open.
		/// </summary>
		public const string ToolboxFilterString = "RetinaDesigner.1.0";
		/// <summary>
		/// A filter string that can be used on Relationship toolbox items with a domain relationship that is assignable to ManyToOneRelationship.
		/// </summary>
		public const string ManyToOneRelationshipFilterString = "ManyToOneRelationship.1.0";
		/// <summary>
		/// A filter string that can be used on Relationship toolbox items with a domain relationship that is assignable to ManyToManyRelationship.
		/// </summary>
		public const string ManyToManyRelationshipFilterString = "ManyToManyRelationship.1.0";
		/// <summary>
		/// A filter string that can be used on Relationship toolbox items with a domain relationship that is assignable to OneToOneRelationship.
		/// </summary>
		public const string OneToOneRelationshipFilterString = "OneToOneRelationship.1.0";

		private IServiceProvider sp;

		/// <summary>
		/// Initializes a new instance of the <see cref="RetinaDesignerToolboxHelperBase"/> class.
		/// </summary>
		/// <param name="serviceProvider">IServiceProvider instance used by the ToolboxHelper to create toolbox items.</param>
		protected RetinaDesignerToolboxHelperBase(IServiceProvider serviceProvider)
		{
			// Rejecting null here means ServiceProvider never returns null.
			if (serviceProvider == null)
			{
				throw new ArgumentNullException("serviceProvider");
			}
			sp = serviceProvider;
		}
		/// <summary>
		/// Get the service used by the toolbox helper.
		/// </summary>
		protected IServiceProvider ServiceProvider
		{
			get
			{
				return sp;
			}
		}
		/// <summary>
		/// Gets name used by default for the toolbox tab created with this model. This is provided to VSIP for automatic toolbox configuration.
		/// </summary>
		/// <value>The name of the default toolbox tab.</value>
		public static string DefaultToolboxTabName
		{
			get
			{
				// The same resource key is used in CreateToolboxItems as the non-localized tab id,
				// so it must exist in the resources.
				return RetinaDesignerDomainModel.SingletonResourceManager.GetString("Retina.NETToolboxTab", CultureInfo.CurrentUICulture);
			}
		}
		/// <summary>
		/// Gets the number of toolbox items that will be created in the default tab. This is provided to VSIP for automatic toolbox configuration.
		/// </summary>
		/// <value>The default number of toolbox items in the tab.</value>
		public static int DefaultToolboxTabToolboxItemsCount
		{
			get
			{
				// This must equal the number of items that CreateToolboxItems adds, which is four;
				// change both together.
				return 4;
			}
		}
		/// <summary>
		/// Create toolbox items used to add instances of this DSL's
		/// root elements to Diagrams.
		/// </summary>
		public virtual IList<ModelingToolboxItem> CreateToolboxItems()
		{
			List<ModelingToolboxItem> result = new List<ModelingToolboxItem>();
			// A throwaway store is needed so that ElementFactory can create a ModelClass for the
			// class tool's prototype. It is disposed before the items are returned.
			using(Store store = new Store(ServiceProvider, new Type[] { }))
			{
				// The design-surface model is loaded along with this DSL's model because the DSL's
				// domain classes depend on it.
				store.LoadDomainModels(typeof(CoreDesignSurfaceDomainModel), typeof(RetinaDesignerDomainModel));
				ResourceManager resources = RetinaDesignerDomainModel.SingletonResourceManager;
				CultureInfo info = CultureInfo.CurrentUICulture; // We will use resources for current UI culture.
				using (Transaction t = store.TransactionManager.BeginTransaction("CreateToolboxItems"))
				{
					// Bitmap indexes run 1 to 4, one per item. The first argument is the item id,
					// and the Require filter hides the item outside this designer.
					result.Add(new ModelingToolboxItem("ClassToolboxItem",
						1, // Bitmap index in image list
						resources.GetString("ClassToolboxItem", info), // Tool name
						(Bitmap)ImageHelper.GetImage(resources.GetObject("ClassToolboxBitmap", info)), // Bitmap
						"Retina.NETToolboxTab", // Tab Name
						resources.GetString("Retina.NETToolboxTab", info), // Localized tab name
						"CreateClassF1Keyword", // F1 Keyword for this tool
						resources.GetString("ClassToolboxTooltip", info), // Toolbox tooltip string
						CreateElementToolPrototype(store, ModelClass.DomainClassId), // A prototype element group that will be created when the tool is used
						// An optional filter string used to filter out the toolbox items from other models
						new ToolboxItemFilterAttribute[] { new ToolboxItemFilterAttribute(ToolboxFilterString, ToolboxItemFilterType.Require) }));

					// Connection tools have no prototype. The second filter, which has the default
					// Allow type, marks the relationship kind that the tool creates.
					result.Add(new ModelingToolboxItem("ManyToOneRelationshipToolboxItem",
						2, resources.GetString("ManyToOneRelationshipToolboxItem", info),
						(Bitmap)ImageHelper.GetImage(resources.GetObject("ManyToOneRelationshipToolboxBitmap", info)),
						"Retina.NETToolboxTab",
						resources.GetString("Retina.NETToolboxTab", info),
						"ConnectRelationF1Keyword",
						resources.GetString("ManyToOneRelationshipToolboxTooltip", info),
						null, // Connection tools do not have element group prototypes
						new ToolboxItemFilterAttribute[] {
						new ToolboxItemFilterAttribute(ToolboxFilterString, ToolboxItemFilterType.Require),
						new ToolboxItemFilterAttribute(ManyToOneRelationshipFilterString) }));

					result.Add(new ModelingToolboxItem("ManyToManyRelationshipToolboxItem", 3, resources.GetString("ManyToManyRelationshipToolboxItem", info),
						(Bitmap)ImageHelper.GetImage(resources.GetObject("ManyToManyRelationshipToolboxBitmap", info)),
						"Retina.NETToolboxTab", resources.GetString("Retina.NETToolboxTab", info), "ManyToManyRelationship",
						resources.GetString("ManyToManyRelationshipToolboxTooltip", info), null,
						new ToolboxItemFilterAttribute[] {
						new ToolboxItemFilterAttribute(ToolboxFilterString, ToolboxItemFilterType.Require),
						new ToolboxItemFilterAttribute(ManyToManyRelationshipFilterString) }));

					result.Add(new ModelingToolboxItem("OneToOneRelationshipToolboxItem", 4, resources.GetString("OneToOneRelationshipToolboxItem", info),
						(Bitmap)ImageHelper.GetImage(resources.GetObject("OneToOneRelationshipToolboxBitmap", info)),
						"Retina.NETToolboxTab", resources.GetString("Retina.NETToolboxTab", info), "OneToOneRelationship",
						resources.GetString("OneToOneRelationshipToolboxTooltip", info), null,
						new ToolboxItemFilterAttribute[] {
						new ToolboxItemFilterAttribute(ToolboxFilterString, ToolboxItemFilterType.Require),
						new ToolboxItemFilterAttribute(OneToOneRelationshipFilterString) }));
					// The transaction only has to be open while the prototype is built. Rolling it
					// back keeps nothing in the throwaway store.
					t.Rollback();
				}
			}
			return result;
		}

		/// <summary>
		/// Creates the prototype for a ModelingToolboxItem that adds a single element.
		/// </summary>
		/// <param name="store">The store to use when creating the element.</param>
		/// <param name="domainClassId">The ID of the element to create.</param>
		/// <returns>An ElementGroupPrototype instance that can be used to create a prototype for the ModelingToolboxItem.</returns>
		protected virtual ElementGroupPrototype CreateElementToolPrototype(Store store, Guid domainClassId)
		{
			// This must be called inside an open transaction on store; CreateToolboxItems provides
			// one.
			ModelElement newElement = store.ElementFactory.CreateElement(domainClassId);
			ElementGroup group = new ElementGroup(store.DefaultPartition);
			group.AddGraph(newElement, true); // true = the root elements
			return group.CreatePrototype();
		}
	}

	/// <summary>
	/// Integrates with the toolbox.
	/// </summary>
	public class RetinaDesignerToolboxHelper : RetinaDesignerToolboxHelperBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="RetinaDesignerToolboxHelper"/> class.
		/// </summary>
		/// <param name="serviceProvider">The service provider passed to the toolbox helper.</param>
		public RetinaDesignerToolboxHelper(IServiceProvider serviceProvider) : base(serviceProvider)
		{
		}
	}
}
