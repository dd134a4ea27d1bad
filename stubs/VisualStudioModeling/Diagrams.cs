// Stand-in for the Visual Studio Modeling SDK (see Store.cs): diagrams as plain model elements that
// nothing draws. A shape presents a subject element (PresentationViewsSubject) and embeds its nested
// child shapes; a compartment shape keeps the texts of its compartments' items; a binary link shape
// connects two node shapes. FixUpDiagram adds the shape for a new element under the shapes of its
// parent. The shape serializers read and write a diagram file: each shape with its Id, its subject's
// moniker, its nested child shapes and, for a link shape, the monikers of the shapes it connects.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.VisualStudio.Modeling.Diagrams
{
	/// <summary>
	/// Lists the shape classes and the two relationships so that the store knows them; Subject,
	/// ParentShape and NestedChildShapes then read and write those relationships through
	/// DomainRoleInfo. FixUpDiagram asks each shape presenting the parent for a child shape, links
	/// the child to its subject and its parent, calls OnChildConfiguring and then runs the
	/// compartment mappings. On reading, ShapeElementSerializer links the subject from its moniker
	/// and reads nestedChildShapes recursively through the serializer directory.
	/// BinaryLinkShapeSerializer then attaches the first node moniker to FromShape and any later
	/// one to ToShape, each once its moniker resolves.
	/// </summary>
	public sealed class CoreDesignSurfaceDomainModel : DomainModel
	{
		public static readonly Guid DomainModelId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a10");

		public CoreDesignSurfaceDomainModel(Store store)
			: base(store, DomainModelId)
		{
		}

		protected override Type[] GetGeneratedDomainModelTypes()
		{
			return new Type[] { typeof(PresentationElement), typeof(ShapeElement), typeof(NodeShape), typeof(CompartmentShape), typeof(SwimlaneShape),
				typeof(BinaryLinkShape), typeof(Diagram), typeof(PresentationViewsSubject), typeof(ParentShapeContainsNestedChildShapes) };
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a11")]
	public abstract class PresentationElement : ModelElement
	{
		protected PresentationElement(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		public ModelElement Subject
		{
			get { return DomainRoleInfo.GetLinkedElement(this, PresentationViewsSubject.PresentationDomainRoleId); }
			set { DomainRoleInfo.SetLinkedElement(this, PresentationViewsSubject.PresentationDomainRoleId, value); }
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a12")]
	public abstract class ShapeElement : PresentationElement
	{
		protected ShapeElement(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		public ModelElement ModelElement { get { return Subject; } }

		public ShapeElement ParentShape
		{
			get { return DomainRoleInfo.GetLinkedElement(this, ParentShapeContainsNestedChildShapes.NestedChildShapesDomainRoleId) as ShapeElement; }
		}

		public LinkedElementCollection<ShapeElement> NestedChildShapes
		{
			get { return new LinkedElementCollection<ShapeElement>(this, ParentShapeContainsNestedChildShapes.ParentShapeDomainRoleId); }
		}

		public Diagram Diagram
		{
			get
			{
				ShapeElement shape = this;
				while (shape != null && !(shape is Diagram)) shape = shape.ParentShape;
				return (Diagram)shape;
			}
		}

		/// <summary>Asks for a repaint: nothing is drawn here.</summary>
		public void Invalidate()
		{
		}

		/// <summary>The shape to present a child element under this one, or null for none.</summary>
		protected internal virtual ShapeElement CreateChildShape(ModelElement element)
		{
			return null;
		}

		/// <summary>Called once a new child shape presents its element under this one.</summary>
		protected internal virtual void OnChildConfiguring(ShapeElement child, bool createdDuringViewFixup)
		{
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a13")]
	public abstract class NodeShape : ShapeElement
	{
		protected NodeShape(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a14")]
	public abstract class SwimlaneShape : NodeShape
	{
		protected SwimlaneShape(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a15")]
	public abstract class CompartmentShape : NodeShape
	{
		private readonly Dictionary<string, ReadOnlyCollection<string>> compartments = new Dictionary<string, ReadOnlyCollection<string>>();

		protected CompartmentShape(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		public virtual CompartmentMapping[] GetCompartmentMappings()
		{
			return new CompartmentMapping[0];
		}

		/// <summary>The texts a compartment shows, as its mapping last initialized them.</summary>
		public ReadOnlyCollection<string> GetCompartmentItems(string compartmentId)
		{
			ReadOnlyCollection<string> items;
			return compartments.TryGetValue(compartmentId, out items) ? items : new List<string>().AsReadOnly();
		}

		internal void SetCompartmentItems(string compartmentId, IEnumerable<string> items)
		{
			// The texts are a copy taken when a mapping initializes the shape, which FixUpDiagram
			// does once. Later changes to the model do not reach them, whereas the SDK's
			// compartments follow changes to the elements they list.
			compartments[compartmentId] = items.ToList().AsReadOnly();
		}
	}

	public abstract class CompartmentMapping
	{
		protected CompartmentMapping(string compartmentId) { CompartmentId = compartmentId; }
		public string CompartmentId { get; private set; }
		public abstract void InitializeCompartmentShape(CompartmentShape compartmentShape);
	}

	/// <summary>A compartment listing elements related to the shape's subject by one of their properties.</summary>
	public class ElementListCompartmentMapping : CompartmentMapping
	{
		private readonly Guid displayedPropertyId;
		private readonly Func<ModelElement, IEnumerable> elementListGetter;

		public ElementListCompartmentMapping(string compartmentId, Guid displayedPropertyId, Func<ModelElement, IEnumerable> elementListGetter)
			: base(compartmentId)
		{
			this.displayedPropertyId = displayedPropertyId;
			this.elementListGetter = elementListGetter;
		}

		public override void InitializeCompartmentShape(CompartmentShape compartmentShape)
		{
			DomainPropertyInfo displayed = compartmentShape.Store.DomainDataDirectory.GetDomainProperty(displayedPropertyId);
			compartmentShape.SetCompartmentItems(CompartmentId, elementListGetter(compartmentShape.ModelElement).Cast<ModelElement>()
				.Select(e => Convert.ToString(displayed.GetValue(e), CultureInfo.CurrentCulture)));
		}
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a16")]
	public abstract class BinaryLinkShape : ShapeElement
	{
		protected BinaryLinkShape(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		public NodeShape FromShape { get; set; }
		public NodeShape ToShape { get; set; }
	}

	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a17")]
	public abstract class Diagram : NodeShape
	{
		protected Diagram(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		/// <summary>
		/// Under each shape presenting the parent, adds the shape that shape makes for the child (when it
		/// makes one and the child has none there yet), then lets it configure the new shape.
		/// </summary>
		public static void FixUpDiagram(ModelElement existingParent, ModelElement newChild)
		{
			foreach (ShapeElement parentShape in PresentationViewsSubject.GetPresentation(existingParent).OfType<ShapeElement>().ToList())
			{
				if (PresentationViewsSubject.GetPresentation(newChild).OfType<ShapeElement>().Any(s => s.ParentShape == parentShape)) continue;
				ShapeElement childShape = parentShape.CreateChildShape(newChild);
				if (childShape == null) continue;
				childShape.Subject = newChild;
				parentShape.NestedChildShapes.Add(childShape);
				parentShape.OnChildConfiguring(childShape, true);
				CompartmentShape compartmentShape = childShape as CompartmentShape;
				if (compartmentShape == null) continue;
				foreach (CompartmentMapping mapping in compartmentShape.GetCompartmentMappings())
				{
					mapping.InitializeCompartmentShape(compartmentShape);
				}
			}
		}
	}

	public static class ImageHelper
	{
		public static Image GetImage(object imageObject)
		{
			// Any object that is not an Image, such as an Icon, gives null here; the SDK's
			// ImageHelper turns icons into images too.
			return imageObject as Image;
		}
	}

	[DomainRelationship]
	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a20")]
	public sealed class PresentationViewsSubject : ElementLink
	{
		public static readonly Guid DomainClassId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a20");
		public static readonly Guid SubjectDomainRoleId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a21");
		public static readonly Guid PresentationDomainRoleId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a22");

		public PresentationViewsSubject(Partition partition, RoleAssignment[] roleAssignments, PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}

		[DomainRole(DomainRoleOrder.Source, Multiplicity = Multiplicity.ZeroMany)]
		[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a21")]
		public ModelElement Subject { get { return DomainRoleInfo.GetRolePlayer(this, SubjectDomainRoleId); } }

		/// <summary>Deleting the subject deletes its presentations.</summary>
		[DomainRole(DomainRoleOrder.Target, Multiplicity = Multiplicity.ZeroOne, PropagatesDelete = true)]
		[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a22")]
		public PresentationElement Presentation { get { return (PresentationElement)DomainRoleInfo.GetRolePlayer(this, PresentationDomainRoleId); } }

		public static LinkedElementCollection<PresentationElement> GetPresentation(ModelElement element)
		{
			return new LinkedElementCollection<PresentationElement>(element, SubjectDomainRoleId);
		}

		public static ReadOnlyCollection<PresentationViewsSubject> GetLinksToPresentation(ModelElement subject)
		{
			return DomainRoleInfo.GetElementLinks<PresentationViewsSubject>(subject, SubjectDomainRoleId);
		}
	}

	[DomainRelationship(IsEmbedding = true)]
	[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a30")]
	public sealed class ParentShapeContainsNestedChildShapes : ElementLink
	{
		public static readonly Guid ParentShapeDomainRoleId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a31");
		public static readonly Guid NestedChildShapesDomainRoleId = new Guid("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a32");

		public ParentShapeContainsNestedChildShapes(Partition partition, RoleAssignment[] roleAssignments, PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}

		[DomainRole(DomainRoleOrder.Source, Multiplicity = Multiplicity.ZeroMany)]
		[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a31")]
		public ShapeElement ParentShape { get { return (ShapeElement)DomainRoleInfo.GetRolePlayer(this, ParentShapeDomainRoleId); } }

		[DomainRole(DomainRoleOrder.Target, Multiplicity = Multiplicity.ZeroOne)]
		[DomainObjectId("5b6f9a52-7b1e-4a36-8f0a-2d8c9e4b7a32")]
		public ShapeElement NestedChildShapes { get { return (ShapeElement)DomainRoleInfo.GetRolePlayer(this, NestedChildShapesDomainRoleId); } }
	}

	/// <summary>Turns the references shapes make to their subjects into monikers and back.</summary>
	public sealed class PresentationViewsSubjectSerializer : DomainRelationshipXmlSerializer
	{
		public override string XmlTagName { get { return "presentationViewsSubject"; } }
		public override string MonikerTagName { get { return string.Empty; } }
		public override string MonikerAttributeName { get { return string.Empty; } }
	}

	public sealed class CoreDesignSurfaceSerializationBehavior : DomainXmlSerializationBehavior
	{
		protected override DomainXmlSerializerDirectoryEntry[] GetClassSerializers()
		{
			return new DomainXmlSerializerDirectoryEntry[] { new DomainXmlSerializerDirectoryEntry(PresentationViewsSubject.DomainClassId, typeof(PresentationViewsSubjectSerializer)) };
		}
	}

	public abstract class ShapeElementSerializer : DomainClassXmlSerializer
	{
		protected override void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			ShapeElement shape = (ShapeElement)element;
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				if (reader.LocalName == "nestedChildShapes")
				{
					ReadNestedChildShapes(serializationContext, shape, reader);
					continue;
				}
				if (DomainRoleInfo.GetElementLinks<PresentationViewsSubject>(shape, PresentationViewsSubject.PresentationDomainRoleId).Count > 0) return;
				DomainClassXmlSerializer subjectSerializer = FindSerializer(serializationContext, s => s.MonikerTagName == reader.LocalName);
				Moniker subject = subjectSerializer == null ? null
					: subjectSerializer.TryCreateMonikerInstance(serializationContext, reader, shape, PresentationViewsSubject.DomainClassId, shape.Partition);
				if (subject == null) return;
				new PresentationViewsSubject(shape.Partition, new RoleAssignment[] {
					new RoleAssignment(PresentationViewsSubject.SubjectDomainRoleId, subject),
					new RoleAssignment(PresentationViewsSubject.PresentationDomainRoleId, shape) }, null);
				SerializationUtilities.Skip(reader);
			}
		}

		private static void ReadNestedChildShapes(SerializationContext serializationContext, ShapeElement shape, XmlReader reader)
		{
			if (reader.IsEmptyElement)
			{
				SerializationUtilities.Skip(reader);
				return;
			}
			reader.SkipToFirstChild();
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				DomainClassXmlSerializer serializer = FindSerializer(serializationContext, s => s.XmlTagName == reader.LocalName);
				ShapeElement child = serializer == null ? null : serializer.TryCreateInstance(serializationContext, reader, shape.Partition) as ShapeElement;
				if (child == null)
				{
					SerializationUtilities.Skip(reader);
					continue;
				}
				shape.NestedChildShapes.Add(child);
				serializationContext.Directory.GetSerializer(child.GetDomainClass().Id).Read(serializationContext, child, reader);
			}
			SerializationUtilities.Skip(reader);
		}

		internal static DomainClassXmlSerializer FindSerializer(SerializationContext serializationContext, Func<DomainClassXmlSerializer, bool> match)
		{
			return serializationContext.Directory.Serializers.FirstOrDefault(match);
		}

		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			return new Moniker(new MonikerKey(reader.GetAttribute(MonikerAttributeName), relDomainClassId, Guid.Empty, partition.Store), partition.Store);
		}

		protected override void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Only the Id is written as an attribute, so bounds and the other shape properties are
			// not saved, unlike in the SDK's diagram files, which store absoluteBounds and other
			// shape properties.
			writer.WriteAttributeString("Id", element.Id.ToString("D", CultureInfo.CurrentCulture));
		}

		protected override void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			ShapeElement shape = (ShapeElement)element;
			if (shape.Subject != null)
			{
				serializationContext.Directory.GetSerializer(shape.Subject.GetDomainClass().Id).WriteMoniker(serializationContext, shape.Subject, writer, shape,
					(DomainRelationshipXmlSerializer)serializationContext.Directory.GetSerializer(PresentationViewsSubject.DomainClassId));
			}
			if (shape.NestedChildShapes.Count == 0) return;
			writer.WriteStartElement("nestedChildShapes");
			foreach (ShapeElement child in shape.NestedChildShapes)
			{
				serializationContext.Directory.GetSerializer(child.GetDomainClass().Id).Write(serializationContext, child, writer);
			}
			writer.WriteEndElement();
		}
	}

	public abstract class BinaryLinkShapeSerializer : ShapeElementSerializer
	{
		protected override void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			BinaryLinkShape link = (BinaryLinkShape)element;
			while (true)
			{
				base.ReadElements(serializationContext, element, reader);
				if (serializationContext.Result.Failed || reader.EOF || reader.NodeType != XmlNodeType.Element || reader.LocalName != "nodes") return;
				if (reader.IsEmptyElement)
				{
					SerializationUtilities.Skip(reader);
					continue;
				}
				reader.SkipToFirstChild();
				for (bool from = true; !reader.EOF && reader.NodeType == XmlNodeType.Element; SerializationUtilities.Skip(reader))
				{
					DomainClassXmlSerializer serializer = FindSerializer(serializationContext, s => s.MonikerTagName == reader.LocalName);
					Moniker node = serializer == null ? null : serializer.TryCreateMonikerInstance(serializationContext, reader, link, Guid.Empty, link.Partition);
					if (node == null) continue;
					if (from) node.Attach(shape => link.FromShape = (NodeShape)shape);
					else node.Attach(shape => link.ToShape = (NodeShape)shape);
					from = false;
				}
				SerializationUtilities.Skip(reader);
			}
		}

		protected override void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			base.WriteElements(serializationContext, element, writer);
			BinaryLinkShape link = (BinaryLinkShape)element;
			writer.WriteStartElement("nodes");
			foreach (NodeShape node in new NodeShape[] { link.FromShape, link.ToShape }.Where(n => n != null))
			{
				serializationContext.Directory.GetSerializer(node.GetDomainClass().Id).WriteMoniker(serializationContext, node, writer, link, null);
			}
			writer.WriteEndElement();
		}
	}
}
