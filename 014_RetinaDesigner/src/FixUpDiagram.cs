using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Resources;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;
using Microsoft.VisualStudio.Modeling.Diagrams;
namespace Retina.Designer 
{
	/// <summary>
	/// FixUpDiagram rule definition.
	/// Call FixUpDiagram to ensure that a ModelElement has the appropriate views.
	/// </summary>
	[RuleOn(typeof(OneToOneRelation), FireTime=TimeToFire.TopLevelCommit, Priority=300100, InitiallyDisabled = true)] // LinkAdded
	[RuleOn(typeof(ManyToManyRelation), FireTime=TimeToFire.TopLevelCommit, Priority=300100, InitiallyDisabled = true)] // LinkAdded
	[RuleOn(typeof(ManyToOneRelation), FireTime=TimeToFire.TopLevelCommit, Priority=300100, InitiallyDisabled = true)] // LinkAdded
	[RuleOn(typeof(ModelClass), FireTime = TimeToFire.TopLevelCommit, Priority = 300020, InitiallyDisabled = true)] // ElementAdded
	internal sealed class FixUpDiagram : AddRule
	{
		/// <summary>
		/// Called when an element is added to see if any views need to be fixed up.
		/// </summary>
		/// <param name="e"></param>
		public override void ElementAdded(ElementAddedEventArgs e) 
		{
			// Add rules are registered initially disabled, so this only runs once the rules have
			// been turned on for the store.
			if (e == null)
			{
				throw new ArgumentNullException("e");
			}

			ModelElement element = e.ModelElement;
			if (element.IsDeleted)
			{
				// An add rule may be executed if an element is added and then removed in the same transaction.
				return;
			}

			// Links get their parent from the shapes at both ends, a ModelClass from its owning
			// Model, and any other element gets no fixup.
			ElementLink elementLink = element as ElementLink;
			ModelElement root;
			if (elementLink != null)
			{
				root = GetParentForRelationship(elementLink);
			}
			else
			{
				ModelClass modelClassParam = element as ModelClass;
				if (modelClassParam != null)
				{
					root = GetParentForModelClass(modelClassParam);
				}
				else
				{
					root = null;
				}
			}
			// Root is null for a class with no Model, for a link whose end shapes were not found,
			// or for any other element type; in that case no view is created.
			if (root != null)
			{
				Diagram.FixUpDiagram(root, element);
			}
		}

		/// <summary>
		/// Get element whose presentation defines the parent diagram for ModelClass.
		/// </summary>
		public static Model GetParentForModelClass(ModelClass root)
		{
			// This is null when the class is not owned by a Model, and ElementAdded then skips the
			// fixup.
			Model model = root.Model;
			return model; // May be null
		}

		/// <summary>
		/// Get element whose presentation defines the parent diagram for relationships.
		/// </summary>
		private static ModelElement GetParentForRelationship(ElementLink elementLink)
		{
			ReadOnlyCollection<ModelElement> linkedElements = elementLink.LinkedElements;
			// Only links with exactly two role players are handled; any other count yields null
			// and no connector is drawn.
			if (linkedElements.Count == 2)
			{
				// Find the presentation elements owned by the linked elements.
				// This is more difficult than it should be because
				// we also need to identify the parent shapes
				// so that we can determine which of the
				// containment relationships we will embed
				// the connector in
				ShapeElement relationshipSource =
					linkedElements[0] as ShapeElement;
				ShapeElement relationshipTarget =
					linkedElements[1] as ShapeElement;
				// A role player that is not itself a shape stands in for its first ShapeElement
				// view. If the element is shown more than once, the order of GetPresentation
				// decides which shape wins.
				if (relationshipSource == null)
				{
					// Either a symbol or a shape. Take the first shape.
					LinkedElementCollection<PresentationElement> sourcePels =
						PresentationViewsSubject.GetPresentation(linkedElements[0]);
					foreach (PresentationElement pel in sourcePels)
					{
						ShapeElement sourceShape = pel as ShapeElement;
						if (sourceShape != null)
						{
							relationshipSource = sourceShape;
							break;
						}
					}
				}
				if (relationshipTarget == null)
				{
					// Either a symbol or a shape. Take the first shape.
					LinkedElementCollection<PresentationElement> targetPels =
						PresentationViewsSubject.GetPresentation(linkedElements[1]);
					foreach (PresentationElement pel in targetPels)
					{
						ShapeElement targetShape = pel as ShapeElement;
						if (targetShape != null)
						{
							relationshipTarget = targetShape;
							break;
						}
					}
				}
				// Both ends need a shape. Debug.Fail has no effect in release builds, and null is
				// returned either way.
				if (relationshipSource == null || relationshipTarget == null)
				{
					Debug.Fail("Unable to find source and/or target shape for view fixup.");
					return null;
				}
				// Walk from the presentation elements toward the root looking for
				// a common ancestor. This will be the relationship parent,
				// and we keep one step down from each side so that we can look
				// for nested containment.
				ShapeElement sourceParent = relationshipSource.ParentShape; // Zero steps down
				ShapeElement targetParent = relationshipTarget.ParentShape;
				// For each ancestor of the source, scan the whole ancestor chain of the target.
				// The first match is the nearest common ancestor. If none is found, sourceParent
				// ends as null.
				while (sourceParent != targetParent && sourceParent != null)
				{
					ShapeElement targetDescendantShape = targetParent;
					while (sourceParent != targetDescendantShape && targetDescendantShape != null)
					{
						targetDescendantShape = targetDescendantShape.ParentShape;
					}
					if (sourceParent == targetDescendantShape)
					{
						break;
					}
					sourceParent = sourceParent.ParentShape;
				}
				// Now see if there are any swimlanes between the
				// common ancestor and the parent. If there are,
				// then we need to walk back up until we find the swimlane
				while (sourceParent != null)
				{
					if (!(sourceParent is SwimlaneShape ||
					   sourceParent is Diagram))
					{
						sourceParent = sourceParent.ParentShape;
					}
					else
					{
						break;
					}
				}
				Debug.Assert(sourceParent != null &&
					 sourceParent.ModelElement != null,
					 "Unable to find common parent for view fixup.");
				// The subject of that swimlane or diagram is returned, and its view becomes the
				// parent that Diagram.FixUpDiagram adds the connector under.
				return sourceParent.ModelElement;
			}
			return null;
		}
	}
}
