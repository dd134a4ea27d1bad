namespace Retina.Designer
{
	using System;
	using System.Resources;
	using Microsoft.VisualStudio.Modeling;

	/// <summary>
	/// The designer's domain model: its domain classes and relationships, its diagram's shapes and
	/// connectors, and its rules.
	/// </summary>
	public class RetinaDesignerDomainModel : DomainModel
	{
		public static readonly Guid DomainModelId = new Guid("8cdc310f-e57b-457f-96d2-380a1a2af8a2");

		/// <summary>
		/// The rules that keep the diagram in step with the model. They start disabled.
		/// </summary>
		private static readonly Type[] DiagramRules = new Type[] {
			typeof(FixUpDiagram), typeof(ConnectorRolePlayerChanged), typeof(CompartmentItemAddRule), typeof(CompartmentItemDeleteRule),
			typeof(CompartmentItemChangeRule), typeof(CompartmentItemRolePlayerChangeRule), typeof(CompartmentItemRolePlayerPositionChangeRule) };

		private static ResourceManager resourceManager;

		public RetinaDesignerDomainModel(Store store)
			: base(store, DomainModelId)
		{
		}

		/// <summary>
		/// The designer's strings and messages (GeneratedCode/DomainModelResx.resx).
		/// </summary>
		public static ResourceManager SingletonResourceManager
		{
			get
			{
				if (resourceManager == null)
					resourceManager = new ResourceManager("Retina.Designer.GeneratedCode.DomainModelResx", typeof(RetinaDesignerDomainModel).Assembly);
				return resourceManager;
			}
		}

		protected override Type[] GetGeneratedDomainModelTypes()
		{
			Type[] types = new Type[] {
				typeof(NamedElement), typeof(ModelElementWithAccess), typeof(Model), typeof(ModelClass), typeof(ModelProperty),
				typeof(ModelHasClass), typeof(ClassHasProperty), typeof(ManyToOneRelation), typeof(ManyToManyRelation), typeof(OneToOneRelation),
				typeof(RetinaMapping), typeof(ClassShape), typeof(ManyToOneConnector), typeof(ManyToManyConnector) };
			Type[] all = new Type[types.Length + DiagramRules.Length];
			types.CopyTo(all, 0);
			DiagramRules.CopyTo(all, types.Length);
			return all;
		}

		/// <summary>
		/// Turns on the diagram rules, as the designer's document does once its diagram is loaded.
		/// </summary>
		public static void EnableDiagramRules(Store store)
		{
			foreach (Type rule in DiagramRules)
				store.RuleManager.EnableRule(rule);
		}
	}
}
