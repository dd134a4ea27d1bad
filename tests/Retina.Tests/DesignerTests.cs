/*
 * Exercises the designer through ModelTool on the sample file and its companion .diagram file.
 * xUnit builds a new instance of the test class for each test, so every test gets its own store
 * from ModelTool.CreateStore and opens the sample into it. Model changes are made inside a
 * transaction, through either Edit or ModelTool.Step. The diagram follows such changes only after
 * RetinaDesignerDomainModel.EnableDiagramRules has been called on the store. Failed loads are
 * judged by the messages a SerializationResult collects, and the diagram by the text
 * ModelTool.DescribeDiagram returns.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;
using Microsoft.VisualStudio.Modeling.Diagrams;
using Microsoft.VisualStudio.Modeling.Validation;
using Retina.Designer;
using Retina.Examples.Designer;
using Xunit;

namespace Retina.Tests
{
	using EntityVersionControl = Retina.Designer.EntityVersionControl;
	using LazyLoadMode = Retina.Designer.LazyLoadMode;

	/// <summary>
	/// The designer (014) as examples/Designer joins it: the sample model Shop.retina and its diagram
	/// are opened in a store, validated, saved, turned into attributes and edited with the diagram rules.
	/// </summary>
	public class DesignerTests
	{
		private const string Sample = "Shop.retina";
		private readonly Store store = ModelTool.CreateStore();

		/// <summary>
		/// Opens the sample and its diagram into this test's store. On failure, the result's
		/// messages are joined to form the assertion text.
		/// </summary>
		private RetinaMapping OpenSample()
		{
			SerializationResult result = new SerializationResult();
			RetinaMapping diagram = ModelTool.Open(store, Sample, result);
			Assert.False(result.Failed, string.Join("\n", result));
			return diagram;
		}

		/// <summary>
		/// A new folder per call lets each written file keep the name it is given, such as
		/// Shop.retina, without clashing with other tests or runs.
		/// </summary>
		private static string TempFile(string name)
		{
			string folder = Path.Combine(Path.GetTempPath(), "retina-designer-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return Path.Combine(folder, name);
		}

		/// <summary>
		/// Loads only the model part, from text written to a temporary file. The assertion pins the
		/// rule that a failed result goes with a null model and a successful one with a model.
		/// </summary>
		private SerializationResult OpenModelText(string text)
		{
			string file = TempFile(Sample);
			File.WriteAllText(file, text);
			SerializationResult result = new SerializationResult();
			Model model = RetinaDesignerSerializationHelper.Instance.LoadModel(result, store.DefaultPartition, file, null, null);
			Assert.Equal(result.Failed, model == null);
			return result;
		}

		/// <summary>
		/// Store changes are made inside a transaction. If edit throws, Commit is skipped and the
		/// transaction is disposed without being committed.
		/// </summary>
		private void Edit(Action edit)
		{
			using (Transaction transaction = store.TransactionManager.BeginTransaction("edit"))
			{
				edit();
				transaction.Commit();
			}
		}

		[Fact]
		public void OpeningTheSampleReadsItsClassesPropertiesAndRelations()
		{
			Model model = (Model)OpenSample().ModelElement;
			Assert.Equal("Shop.Entities", model.Namespace);
			// Classes and properties come back in this order, and the property settings are read
			// from their attributes in the file.
			Assert.Equal(new[] { "Customer", "Order", "Product", "Address" }, model.Classes.Select(c => c.Name));
			ModelClass order = ModelTool.FindClass(model, "Order");
			Assert.Equal(new[] { "Id", "Placed", "Total" }, order.Properties.Select(p => p.Name));
			Assert.Equal(KeyType.PrimaryKey, order.Properties[0].KeyType);
			Assert.Equal(RetinaType.Decimal, order.Properties[2].ColumnType);
			Assert.Equal(EntityVersionControl.Timestamp, order.VersionControl);

			// Each relation kind is read through its own link type: Order's many-to-one goes to
			// Customer with proxy lazy loading, its many-to-many goes to Product, and Customer's
			// one-to-one goes to Address.
			ManyToOneRelation toCustomer = ManyToOneRelation.GetLinksToTargets(order).Single();
			Assert.Same(ModelTool.FindClass(model, "Customer"), toCustomer.Target);
			Assert.True(toCustomer.LazyLoadUsingProxy);
			Assert.Same(ModelTool.FindClass(model, "Product"), ManyToManyRelation.GetLinksToManyToManyTargets(order).Single().Target);
			Assert.Same(ModelTool.FindClass(model, "Address"), OneToOneRelation.GetLinkToOneToOneTarget(ModelTool.FindClass(model, "Customer")).Target);
		}

		[Fact]
		public void AFileThatIsNotASampleOfThisVersionFailsWithTheDesignersMessage()
		{
			// Each broken file is made from the sample text by one Replace. The first has a newer
			// dslVersion, and its error names both versions. The second is the diagram file, whose
			// root element is reported. The third has a reference to a class Client that the file
			// lacks.
			string text = File.ReadAllText(Sample);
			SerializationResult version = OpenModelText(text.Replace("dslVersion=\"1.0.0.0\"", "dslVersion=\"2.0.0.0\""));
			Assert.Contains(version, m => m.Kind == SerializationMessageKind.Error && m.Message.Contains("2.0.0.0") && m.Message.Contains("1.0.0.0"));

			SerializationResult root = OpenModelText(File.ReadAllText(Sample + ".diagram"));
			Assert.Contains(root, m => m.Kind == SerializationMessageKind.Error && m.Message.Contains("retinaMapping"));

			SerializationResult reference = OpenModelText(text.Replace("/Customer\"", "/Client\""));
			Assert.Contains(reference, m => m.Kind == SerializationMessageKind.Error && m.Message.Contains("/Client"));
			// None of these failed loads leaves an element in the store.
			Assert.Empty(store.ElementDirectory.AllElements);

			// A value that isn't one of the property's is reported and left at its default; the file loads.
			SerializationResult value = OpenModelText(text.Replace("keyType=\"PrimaryKey\" isIdentity", "keyType=\"Primary\" isIdentity"));
			Assert.False(value.Failed);
			Assert.Contains(value, m => m.Kind == SerializationMessageKind.Warning && m.Message.Contains("Primary"));
			Assert.Equal(KeyType.None, store.ElementDirectory.FindElements<ModelProperty>().First().KeyType);
		}

		[Fact]
		public void ValidationReportsEachBrokenRule()
		{
			Model model = (Model)OpenSample().ModelElement;
			// The unedited sample breaks no rule, so every message below comes from one of the
			// four edits.
			Assert.Empty(ModelTool.Validate(store));

			Edit(() =>
			{
				// There is one edit per rule: an empty class name, a second class named Order, an
				// empty assembly name, and a second Name property on Customer, which yields two
				// AmbiguousMoniker messages.
				ModelTool.FindClass(model, "Address").Name = "";
				ModelTool.FindClass(model, "Product").Name = "Order";
				model.RetinaAssemblyName = "";
				ModelTool.AddProperty(ModelTool.FindClass(model, "Customer"), "Name");
			});
			IList<ValidationMessage> messages = ModelTool.Validate(store);
			// The codes are sorted ordinally, since the order in which messages are logged is not
			// asserted.
			Assert.Equal(new[] { "AW001ValidateClassNameError", "AW001ValidateDuplicateClassNameError", "AW001ValidateRetinaAssemblyNameError", "AmbiguousMoniker", "AmbiguousMoniker" },
				messages.Select(m => m.Code).OrderBy(c => c, StringComparer.Ordinal));
			Assert.All(messages, m => Assert.Equal(ViolationType.Error, m.Type));
			Assert.Contains(messages, m => m.Code == "AmbiguousMoniker" && m.Description.Contains("/Customer/Name"));
			// The duplicate-name error references both classes named Order.
			Assert.Equal(2, messages.Single(m => m.Code == "AW001ValidateDuplicateClassNameError").ReferencedModelElements.Count);
		}

		[Fact]
		public void SavingThenOpeningAgainGivesTheSameModelAndDiagram()
		{
			RetinaMapping diagram = OpenSample();
			// This edited value must then appear in the saved file.
			Edit(() => ((Model)diagram.ModelElement).UseNullables = NullableUsage.NullableTypes);
			string saved = TempFile(Sample);
			Assert.True(ModelTool.Save(diagram, saved));
			Assert.Contains("useNullables=\"NullableTypes\"", File.ReadAllText(saved));

			SerializationResult result = new SerializationResult();
			// Reopening into a fresh store keeps the reloaded elements apart from those already in
			// this test's store. The snapshots of model and diagram must then match.
			RetinaMapping reopened = ModelTool.Open(ModelTool.CreateStore(), saved, result);
			Assert.False(result.Failed, string.Join("\n", result));
			Assert.Equal(ModelTool.Snapshot(diagram), ModelTool.Snapshot(reopened));
			Assert.Contains("ManyToOneConnector: Order -> Customer", ModelTool.DescribeDiagram(reopened));
		}

		[Fact]
		public void RelationsGiveTheAttributesOfRetinasAttributeClasses()
		{
			Model model = (Model)OpenSample().ModelElement;
			string code = ModelTool.Attributes(model);
			Assert.Contains("[ChildStorage(typeof(Order), LazyLoad = LazyLoadMode.On, LazyLoadUsingProxy = true)]", code);
			Assert.Contains("[ForeignKey(ParentFieldName = \"Id\", ChildFieldName = \"CustomerId\")]", code);
			Assert.Contains("[ChildStorage(typeof(Order), AssociateType = typeof(OrdersProducts))]", code);
			Assert.Contains("[AssociateParentForeignKeyAttribute(ParentFieldName = \"Id\", ParentAssociatedFieldName = \"OrderId\")]", code);
			Assert.Contains("[AssociateChildForeignKeyAttribute(ChildFieldName = \"Code\", ChildAssociatedFieldName = \"ProductCode\")]", code);
			Assert.Contains("[TypeStorage(TableName = \"OrdersProducts\", VersionControl = EntityVersionControl.Timestamp)]", code);
			Assert.Equal(new[] { "System", "System.Collections.Generic", "System.Collections", "Retina", "System.ComponentModel.DataAnnotations" },
				model.NamespaceImports.Select(i => i.Namespace));

			ModelClass order = ModelTool.FindClass(model, "Order");
			ManyToOneRelation manyToOne = ManyToOneRelation.GetLinksToTargets(order).Single();
			ManyToManyRelation manyToMany = ManyToManyRelation.GetLinksToManyToManyTargets(order).Single();
			// GetAssociateTypeStorageAttribute gets arbitrary arguments here, because only the
			// argument names and enum values it produces are checked.
			IEnumerable<CodeAttributeDeclaration> attributes = new[] { manyToOne.GetChildStorageAttribute(), manyToMany.GetChildStorageAttribute(),
				ManyToManyRelation.GetAssociateTypeStorageAttribute("OrdersProducts", "x", EntityVersionControl.AllFields) }
				.Concat(manyToOne.GetForeignKeyAttributes()).Concat(manyToMany.GetAssociateForeignKeyAttributes());
			foreach (CodeAttributeDeclaration attribute in attributes)
			{
				// Each attribute name must resolve to a type in Retina's assembly under the Retina
				// namespace, with the Attribute suffix added when the name lacks it. GetType with
				// true throws when no such type exists.
				Type type = typeof(Entity).Assembly.GetType("Retina." + attribute.Name + (attribute.Name.EndsWith("Attribute") ? "" : "Attribute"), true);
				// Positional arguments have an empty name and are skipped. Each named one must
				// match a public field of the attribute type, and any enum value it refers to must
				// be defined in that field's enum.
				foreach (CodeAttributeArgument argument in attribute.Arguments.Cast<CodeAttributeArgument>().Where(a => a.Name != ""))
				{
					System.Reflection.FieldInfo field = type.GetField(argument.Name);
					Assert.True(field != null, attribute.Name + "." + argument.Name);
					CodeFieldReferenceExpression enumValue = argument.Value as CodeFieldReferenceExpression;
					if (enumValue != null) Assert.True(Enum.IsDefined(field.FieldType, enumValue.FieldName), argument.Name + " = " + enumValue.FieldName);
				}
			}
		}

		[Fact]
		public void AttributesAndImportsFollowTheRelationAndModelSettings()
		{
			Model model = (Model)OpenSample().ModelElement;
			ModelClass customer = ModelTool.FindClass(model, "Customer");
			ManyToOneRelation toCustomer = ManyToOneRelation.GetLinksToTargets(ModelTool.FindClass(model, "Order")).Single();
			Edit(() =>
			{
				// With lazy loading off, the expected attribute carries neither LazyLoad nor the
				// proxy type, while IsReference and ChildPosition appear.
				toCustomer.LazyLoad = LazyLoadMode.Off;
				toCustomer.ProxyType = "OrderProxy";
				toCustomer.IsReference = true;
				toCustomer.ChildPosition = "Lines";
				// Turning on INotifyPropertyChanging for a class adds System.ComponentModel as the
				// last import.
				customer.ImplementINotifyPropertyChanging = InheritableBoolean.True;
			});
			Assert.Contains("[ChildStorage(typeof(Order), IsReference = true, ChildPosition = \"Lines\")]", ModelTool.Attributes(model));
			Assert.Equal("System.ComponentModel", model.NamespaceImports.Last().Namespace);

			// Once Customer has a second primary-key property, GetForeignKeyAttributes throws
			// ApplicationException.
			Edit(() => ModelTool.AddProperty(customer, "Region").KeyType = KeyType.PrimaryKey);
			Assert.Throws<ApplicationException>(() => toCustomer.GetForeignKeyAttributes());
		}

		[Fact]
		public void EditingWithTheDiagramRulesKeepsShapesCompartmentsAndConnectorsInStep()
		{
			RetinaMapping diagram = OpenSample();
			Model model = (Model)diagram.ModelElement;
			// The rules are enabled before the steps so that each change is mirrored on the
			// diagram.
			RetinaDesignerDomainModel.EnableDiagramRules(store);
			List<string> events = new List<string>();
			// The handlers record the model's property events in the order raised, and that order
			// is checked after the four property steps.
			model.ModelPropertyAdded += e => events.Add("added");
			model.ModelPropertyChanged += e => events.Add("changed " + e.DomainProperty.Name);
			model.ModelPropertyDeleted += e => events.Add("deleted");

			ModelClass invoice = null;
			ModelProperty number = null;
			ManyToOneRelation toCustomer = null;
			// DescribeDiagram lists each class shape with its compartment entries in brackets, so
			// Invoice [] is the new, empty shape.
			ModelTool.Step(store, diagram, "add class", () => invoice = ModelTool.AddClass(model, "Invoice"));
			Assert.Contains("Invoice []", ModelTool.DescribeDiagram(diagram));
			ModelTool.Step(store, diagram, "add property", () => number = ModelTool.AddProperty(invoice, "Number"));
			Assert.Contains("Invoice [Number]", ModelTool.DescribeDiagram(diagram));
			ModelTool.Step(store, diagram, "rename", () => number.Name = "No");
			Assert.Contains("Invoice [No]", ModelTool.DescribeDiagram(diagram));
			ModelTool.Step(store, diagram, "delete", () => number.Delete());
			Assert.Contains("Invoice []", ModelTool.DescribeDiagram(diagram));
			Assert.Equal(new[] { "changed Name", "added", "changed Name", "deleted" }, events);

			ModelTool.Step(store, diagram, "relate", () =>
			{
				toCustomer = new ManyToOneRelation(invoice, ModelTool.FindClass(model, "Customer"));
				new ManyToManyRelation(invoice, ModelTool.FindClass(model, "Product"));
			});
			Assert.Contains("ManyToOneConnector: Invoice -> Customer", ModelTool.DescribeDiagram(diagram));
			Assert.Contains("ManyToManyConnector: Invoice -> Product", ModelTool.DescribeDiagram(diagram));
			// Changing the relation's Target reroutes its connector rather than adding one, so no
			// Invoice -> Customer connector remains.
			ModelTool.Step(store, diagram, "move", () => toCustomer.Target = ModelTool.FindClass(model, "Order"));
			Assert.Contains("ManyToOneConnector: Invoice -> Order", ModelTool.DescribeDiagram(diagram));
			Assert.DoesNotContain("Invoice -> Customer", ModelTool.DescribeDiagram(diagram));
		}

		[Fact]
		public void TheDiagramRulesStartDisabledAndLeaveOutWhatHasNoShapes()
		{
			RetinaMapping diagram = OpenSample();
			Model model = (Model)diagram.ModelElement;
			string sample = ModelTool.DescribeDiagram(diagram);
			// Before EnableDiagramRules the new class gets no shape, so the description stays as
			// it was.
			ModelTool.Step(store, diagram, "add class before the rules are on", () => ModelTool.AddClass(model, "Early"));
			Assert.Equal(sample, ModelTool.DescribeDiagram(diagram));

			RetinaDesignerDomainModel.EnableDiagramRules(store);
			ModelClass loose = null;
			ModelTool.Step(store, diagram, "relate a class outside the model", () =>
			{
				// The class is created in the partition without being added to model.Classes, so
				// neither it nor its relation gets a shape or a connector.
				loose = new ModelClass(store.DefaultPartition);
				loose.Name = "Loose";
				new ManyToOneRelation(ModelTool.FindClass(model, "Customer"), loose);
			});
			Assert.Equal(sample, ModelTool.DescribeDiagram(diagram));

			ManyToOneRelation toCustomer = ManyToOneRelation.GetLinksToTargets(ModelTool.FindClass(model, "Order")).Single();
			// The connector of Order's relation is removed rather than left pointing at a class
			// without a shape, so no many-to-one connector remains.
			ModelTool.Step(store, diagram, "move an end to a class without a shape", () => toCustomer.Target = loose);
			Assert.DoesNotContain("ManyToOneConnector", ModelTool.DescribeDiagram(diagram));
		}

		[Fact]
		public void TheToolboxListsItsItemsAndItsClassDropsOntoTheModel()
		{
			IList<ModelingToolboxItem> items = ModelTool.ToolboxItems();
			Assert.Equal(new[] { "Class", "Many to one", "Many to many", "One to one" }, items.Select(i => i.DisplayName));
			Assert.All(items, i => Assert.Equal("Retina.NET", i.TabName));
			// Only the Class item has an element prototype.
			Assert.Equal(new[] { "ClassToolboxItem" }, items.Where(i => i.Prototype != null).Select(i => i.Id));

			RetinaMapping diagram = OpenSample();
			Model model = (Model)diagram.ModelElement;
			RetinaDesignerDomainModel.EnableDiagramRules(store);
			// Drop returns the new class, which lands last in model.Classes and gets a shape.
			ModelTool.Step(store, diagram, "drop", () => ModelTool.Drop(model, items[0]).Name = "Payment");
			Assert.Equal("Payment", model.Classes.Last().Name);
			Assert.Contains("Payment []", ModelTool.DescribeDiagram(diagram));

			// The model merges classes only.
			ElementGroupPrototype property = null;
			// A group holding one ModelProperty is turned into a prototype inside a transaction,
			// and the model's merge check refuses it.
			Edit(() =>
			{
				ElementGroup group = new ElementGroup(store.DefaultPartition);
				group.AddGraph(new ModelProperty(store.DefaultPartition), true);
				property = group.CreatePrototype();
			});
			Assert.False(new ElementOperations(null, store.DefaultPartition).CanMerge(model, property));
		}
	}
}
