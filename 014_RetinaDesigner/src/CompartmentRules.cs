using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Diagrams;
using Microsoft.VisualStudio.Modeling.Design;
namespace Retina.Designer
{
	/// <summary>
	/// Manages compartment item addition
	/// </summary>
	[RuleOn(typeof(ClassHasProperty), FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // AddRule
	internal sealed class CompartmentItemAddRule : AddRule
	{
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		public override void ElementAdded(ElementAddedEventArgs e)
		{
			// Rule entry points always rebuild the compartment mapping. Passing repaintOnly as
			// true only invalidates the shape.
			ElementAdded(e, false);
		}
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		/// <param name="repaintOnly">update should preserve mappings</param>
		internal static void ElementAdded(ElementAddedEventArgs e, bool repaintOnly)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			// An add rule can still fire for a link that was added and then removed in the same
			// transaction.
			if (e.ModelElement.IsDeleted)
			{
				// Ignore Add rule if the subject is deleted.
				return;
			}
			if (e.ModelElement is ClassHasProperty)
			{
				// This is the owning ModelClass, or an empty array when the link has no class, in
				// which case UpdateCompartments does nothing.
				ICollection elements = GetModelClassForClassShapePropertiesFromLastLink((ClassHasProperty)e.ModelElement);
				UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
				// The model's subscribers hear of the property added to one of its classes.
				foreach (ModelClass modelClass in elements)
					if (modelClass.Model != null) modelClass.Model.OnModelPropertyAdded(e);
			}
		}
		/// <summary>
		/// Resolves the class from the link; GetModelClassForClassShapeProperties does the same
		/// starting from the property.
		/// </summary>
		internal static ICollection GetModelClassForClassShapePropertiesFromLastLink(ClassHasProperty root)
		{
			ModelClass element = root.ModelClass;
			if(element == null)
			{
				return new ModelElement[0];
			}
			return new ModelElement[] {element };
		}
		internal static ICollection GetModelClassForClassShapeProperties(ModelProperty root)
		{
			ModelClass element = root.ModelClass;
			if(element == null)
			{
				return new ModelElement[0];
			}
			return new ModelElement[] {element };
		}
		internal static void UpdateCompartments(IEnumerable elements, Type shapeType, string compartmentName, bool repaintOnly)
		{
			foreach (ModelElement element in elements)
			{
				LinkedElementCollection<PresentationElement> presentationElements = PresentationViewsSubject.GetPresentation(element);
				foreach (PresentationElement pel in presentationElements)
				{
					CompartmentShape cs = pel as CompartmentShape;
					// Only compartment shapes of shapeType or a subclass are touched. Other views
					// of the same element are ignored.
					if (cs != null && shapeType.IsAssignableFrom(cs.GetType()))
					{
						if (repaintOnly)
						{
							cs.Invalidate();
						}
						else
						{
							// Only the first mapping whose CompartmentId equals compartmentName,
							// compared ordinally and case-sensitively, is reinitialized. If none
							// matches, the shape is left unchanged.
							foreach (CompartmentMapping mapping in cs.GetCompartmentMappings())
							{
								if (mapping.CompartmentId == compartmentName)
								{
									mapping.InitializeCompartmentShape(cs);
									break;
								}
							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Manages compartment item deletion
	/// </summary>
	[RuleOn(typeof(ClassHasProperty), FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // DeletingRule
	internal sealed class CompartmentItemDeleteRule : DeleteRule
	{
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		public override void ElementDeleted(ElementDeletedEventArgs e)
		{
			ElementDeleted(e, false);
		}
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		/// <param name="repaintOnly">update should preserve mappings</param>
		internal static void ElementDeleted(ElementDeletedEventArgs e, bool repaintOnly)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}
			// Unlike the add rule there is no IsDeleted check, because here the link has always
			// been deleted. The class is still read from it.
			if (e.ModelElement is ClassHasProperty)
			{
				ICollection elements = CompartmentItemAddRule.GetModelClassForClassShapePropertiesFromLastLink((ClassHasProperty)e.ModelElement);
				CompartmentItemAddRule.UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
				foreach (ModelClass modelClass in elements)
					if (modelClass.Model != null) modelClass.Model.OnModelPropertyDeleted(e);
			}
		}
	}
	/// <summary>
	/// Manages compartment item inline editing
	/// </summary>
	[RuleOn(typeof(ModelProperty), FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // ChangeRule
	internal sealed class CompartmentItemChangeRule : ChangeRule
	{
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		public override void ElementPropertyChanged(ElementPropertyChangedEventArgs e)
		{
			ElementPropertyChanged(e, false);
		}
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		/// <param name="repaintOnly">update should preserve mappings</param>
		internal static void ElementPropertyChanged(ElementPropertyChangedEventArgs e, bool repaintOnly)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}
			// Any change of a property reaches the model's subscribers.
			if (e.ModelElement is ModelProperty)
				foreach (ModelClass modelClass in CompartmentItemAddRule.GetModelClassForClassShapeProperties((ModelProperty)e.ModelElement))
					if (modelClass.Model != null) modelClass.Model.OnModelPropertyChanged(e);
			// Only renames of a property refresh the compartment. Changes to any other domain
			// property are ignored.
			if (e.ModelElement is ModelProperty && e.DomainProperty.Id == NamedElement.NameDomainPropertyId)
			{
				ICollection elements = CompartmentItemAddRule.GetModelClassForClassShapeProperties((ModelProperty)e.ModelElement);
				CompartmentItemAddRule.UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
			}
		}
	}
	/// <summary>
	/// Manages compartment item creation. The actual addition is handled in
	/// the AddRule.
	/// </summary>
	[RuleOn(typeof(ClassHasProperty), FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // ChangeRule
	internal sealed class CompartmentItemRolePlayerChangeRule : RolePlayerChangeRule
	{
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		public override void RolePlayerChanged(RolePlayerChangedEventArgs e)
		{
			RolePlayerChanged(e, false);
		}
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		/// <param name="repaintOnly">update should preserve mappings</param>
		internal static void RolePlayerChanged(RolePlayerChangedEventArgs e, bool repaintOnly)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}
			if (typeof(ClassHasProperty).IsAssignableFrom(e.DomainRelationship.ImplementationClass))
			{
				ICollection elements;
				// The source role is the class side, so the class currently on the link is
				// refreshed. Otherwise the class of the new property is refreshed.
				if (e.DomainRole.IsSource)
				{
					elements = CompartmentItemAddRule.GetModelClassForClassShapePropertiesFromLastLink((ClassHasProperty)e.ElementLink);
					CompartmentItemAddRule.UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
				}
				else
				{
					// The cast relies on the target role player of ClassHasProperty being a
					// ModelProperty.
					elements = CompartmentItemAddRule.GetModelClassForClassShapeProperties((ModelProperty)e.NewRolePlayer);
					CompartmentItemAddRule.UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
				}
			}
		}
	}
	/// <summary>
	/// Manages compartment item creation. The actual addition is handled in
	/// the AddRule.
	/// </summary>
	[RuleOn(typeof(ClassHasProperty), FireTime = TimeToFire.TopLevelCommit, InitiallyDisabled = true)] // ChangeRule
	internal sealed class CompartmentItemRolePlayerPositionChangeRule : RolePlayerPositionChangeRule
	{
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		public override void RolePlayerPositionChanged(RolePlayerOrderChangedEventArgs e)
		{
			RolePlayerPositionChanged(e, false);
		}
		/// <summary>
		/// Update compartment gui
		/// </summary>
		/// <param name="e"></param>
		/// <param name="repaintOnly">update should preserve mappings</param>
		internal static void RolePlayerPositionChanged(RolePlayerOrderChangedEventArgs e, bool repaintOnly)
		{
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}
			if (typeof(ClassHasProperty).IsAssignableFrom(e.DomainRelationship.ImplementationClass))
			{
				// A reorder is handled only when the counterpart is the property side, i.e. when
				// properties are reordered within their class.
				if (!e.CounterpartDomainRole.IsSource)
				{
					ICollection elements = CompartmentItemAddRule.GetModelClassForClassShapeProperties((ModelProperty)e.CounterpartRolePlayer);
					CompartmentItemAddRule.UpdateCompartments(elements, typeof(ClassShape), "Properties", repaintOnly);
				}
			}
		}
	}
}
