// Stand-in for the Visual Studio Modeling SDK (see Store.cs): design-time attributes, which only
// Visual Studio's property grid reads (plain here), and the toolbox item Visual Studio's toolbox shows.

using System;
using System.Collections;
using System.Drawing;

namespace Microsoft.VisualStudio.Modeling.Design
{
	public abstract class ResourceAttribute : Attribute
	{
		protected ResourceAttribute(string resourceKey, Type resourceType, string resourceName)
		{
			ResourceKey = resourceKey;
			ResourceType = resourceType;
			ResourceName = resourceName;
		}

		public string ResourceKey { get; private set; }
		public Type ResourceType { get; private set; }
		public string ResourceName { get; private set; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class DisplayNameResourceAttribute : ResourceAttribute
	{
		public DisplayNameResourceAttribute(string resourceKey, Type resourceType, string resourceName) : base(resourceKey, resourceType, resourceName) { }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class DescriptionResourceAttribute : ResourceAttribute
	{
		public DescriptionResourceAttribute(string resourceKey, Type resourceType, string resourceName) : base(resourceKey, resourceType, resourceName) { }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class CategoryResourceAttribute : ResourceAttribute
	{
		public CategoryResourceAttribute(string resourceKey, Type resourceType, string resourceName) : base(resourceKey, resourceType, resourceName) { }
	}

	/// <summary>A toolbox item; an element tool carries the prototype a drop merges into the target.</summary>
	public class ModelingToolboxItem
	{
		public ModelingToolboxItem(string id, int position, string displayName, Bitmap bitmap, string tabNameId, string tabName,
			string f1Keyword, string tooltip, ElementGroupPrototype prototype, ICollection filter)
		{
			Id = id;
			DisplayName = displayName;
			TabName = tabName;
			Tooltip = tooltip;
			Prototype = prototype;
		}

		public string Id { get; private set; }
		public string DisplayName { get; private set; }
		public string TabName { get; private set; }
		public string Tooltip { get; private set; }
		public ElementGroupPrototype Prototype { get; private set; }
	}
}
