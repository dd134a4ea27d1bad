namespace Retina.Designer
{
	using System;
	using System.Linq;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Diagrams;

	/// <summary>
	/// The designer's diagram: a class shape for each class of the model it presents, and a connector
	/// for each many-to-one and many-to-many relation between classes that have shapes.
	/// </summary>
	[DomainObjectId("bb67d6a2-8a55-4b9d-9fab-1aef6202e024")]
	public class RetinaMapping : Diagram
	{
		public static readonly Guid DomainClassId = new Guid("bb67d6a2-8a55-4b9d-9fab-1aef6202e024");

		public RetinaMapping(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		protected override ShapeElement CreateChildShape(ModelElement element)
		{
			if (element is ModelClass) return new ClassShape(Partition);
			if (element is ManyToOneRelation) return new ManyToOneConnector(Partition);
			if (element is ManyToManyRelation) return new ManyToManyConnector(Partition);
			return null;
		}

		/// <summary>
		/// Connects a new connector to the shapes of its relation's ends.
		/// </summary>
		protected override void OnChildConfiguring(ShapeElement child, bool createdDuringViewFixup)
		{
			BinaryLinkShape connector = child as BinaryLinkShape;
			if (connector == null) return;
			NodeShape fromShape, toShape;
			GetSourceAndTargetForConnector(connector, out fromShape, out toShape);
			connector.FromShape = fromShape;
			connector.ToShape = toShape;
		}

		/// <summary>
		/// The shapes on this diagram of the source and the target of the connector's relation (null
		/// where an end has none).
		/// </summary>
		internal void GetSourceAndTargetForConnector(BinaryLinkShape connector, out NodeShape sourceShape, out NodeShape targetShape)
		{
			ElementLink link = (ElementLink)connector.ModelElement;
			sourceShape = ShapeOf(link.LinkedElements[0]);
			targetShape = ShapeOf(link.LinkedElements[1]);
		}

		private NodeShape ShapeOf(ModelElement element)
		{
			return element == null ? null : PresentationViewsSubject.GetPresentation(element).OfType<NodeShape>().FirstOrDefault(s => s.Diagram == this);
		}
	}

	/// <summary>
	/// The shape of a class: its Properties compartment lists the names of the class's properties.
	/// </summary>
	[DomainObjectId("d5dad4ad-8a2c-406e-923f-8e1b07df0a67")]
	public class ClassShape : CompartmentShape
	{
		public static readonly Guid DomainClassId = new Guid("d5dad4ad-8a2c-406e-923f-8e1b07df0a67");

		public ClassShape(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		public override CompartmentMapping[] GetCompartmentMappings()
		{
			return new CompartmentMapping[] { new ElementListCompartmentMapping("Properties", NamedElement.NameDomainPropertyId, e => ((ModelClass)e).Properties) };
		}
	}

	/// <summary>
	/// The connector of a many-to-one relation.
	/// </summary>
	[DomainObjectId("2f26e9b3-4857-47cf-ade9-c23a3d0f7f88")]
	public class ManyToOneConnector : BinaryLinkShape
	{
		public static readonly Guid DomainClassId = new Guid("2f26e9b3-4857-47cf-ade9-c23a3d0f7f88");

		public ManyToOneConnector(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}
	}

	/// <summary>
	/// The connector of a many-to-many relation.
	/// </summary>
	[DomainObjectId("5ff62943-e573-470f-a466-b735784adc5c")]
	public class ManyToManyConnector : BinaryLinkShape
	{
		public static readonly Guid DomainClassId = new Guid("5ff62943-e573-470f-a466-b735784adc5c");

		public ManyToManyConnector(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}
	}
}
