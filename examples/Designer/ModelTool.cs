/*
 * Drives the designer's serialization, validation, code attribute generation, diagram rules and
 * toolbox from a console. Main opens a model and its diagram into one store and prints the model,
 * the validation messages and the relation attributes. It saves both files to a folder and checks
 * that reopening them in a fresh store gives the same Snapshot. It then enables the diagram rules
 * on the first store and runs a fixed series of edits through Step, each in its own transaction,
 * where later edits reuse the elements that earlier ones created; the diagram printed after each
 * step shows what the rules changed.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.CSharp;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;
using Microsoft.VisualStudio.Modeling.Diagrams;
using Microsoft.VisualStudio.Modeling.Validation;
using Retina.Designer;
using Retina.Designer.CodeGeneration;

namespace Retina.Examples.Designer
{
	/// <summary>
	/// Does Visual Studio's part for the Retina designer: opens a model file and its diagram file
	/// (the model file's name with ".diagram" added) in a store, validates the model, prints the
	/// attributes its relations give the entity code, saves both files and opens them again; then, with
	/// the diagram rules on as the designer's document turns them on, edits the model and drops the
	/// toolbox's class on it, printing the diagram after each step.
	/// </summary>
	public static class ModelTool
	{
		public static int Main(string[] args)
		{
			// Exit code 2 for a missing argument, 1 when opening or saving fails, 0 after the last
			// step.
			if (args.Length == 0)
			{
				Console.Error.WriteLine("usage: ModelTool <model file> [<folder to save into>]");
				return 2;
			}
			Store store = CreateStore();
			RetinaMapping diagram = Open(store, args[0]);
			if (diagram == null) return 1;
			Model model = (Model)diagram.ModelElement;
			Console.WriteLine("== Model\n" + Describe(model));
			Console.WriteLine("== Validation");
			foreach (ValidationMessage message in Validate(store)) Console.WriteLine(message);
			Console.WriteLine("== Attributes\n" + Attributes(model));

			// With no second argument the files go to a ModelTool folder under the temporary
			// folder; CreateDirectory does nothing if the folder exists.
			string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "ModelTool");
			Directory.CreateDirectory(folder);
			// The saved model keeps the input's file name, and Save puts its diagram beside it
			// with ".diagram" added.
			string saved = Path.Combine(folder, Path.GetFileName(args[0]));
			Console.WriteLine("== Save to " + saved);
			if (!Save(diagram, saved)) return 1;
			// Reopened in a new store so the comparison sees only what was in the files; the two
			// Snapshot texts must match exactly.
			RetinaMapping reopened = Open(CreateStore(), saved);
			bool same = reopened != null && Snapshot(reopened) == Snapshot(diagram);
			Console.WriteLine(same ? "Opened again: the same model and diagram." : "Opened again: NOT the same.");

			Console.WriteLine("== Diagram\n" + DescribeDiagram(diagram));
			// The rules start disabled, so the load and save above ran without them; from here
			// each committed edit lets them update the diagram.
			RetinaDesignerDomainModel.EnableDiagramRules(store);
			// Each handler prints its event's name, showing in the output which steps raise it.
			model.ModelPropertyAdded += e => Console.WriteLine("(ModelPropertyAdded)");
			model.ModelPropertyChanged += e => Console.WriteLine("(ModelPropertyChanged)");
			model.ModelPropertyDeleted += e => Console.WriteLine("(ModelPropertyDeleted)");
			// Set by the steps' lambdas and read by later ones, so the steps must run in this
			// order: renaming and deleting need number, both relations need invoice, and the move
			// needs toCustomer.
			ModelClass invoice = null;
			ModelProperty number = null;
			ManyToOneRelation toCustomer = null;
			Step(store, diagram, "Add class Invoice", () => invoice = AddClass(model, "Invoice"));
			Step(store, diagram, "Add property Number to Invoice", () => number = AddProperty(invoice, "Number"));
			Step(store, diagram, "Rename Number to No", () => number.Name = "No");
			Step(store, diagram, "Delete No", () => number.Delete());
			// The relation steps expect the opened model to have classes named Customer, Product
			// and Order; FindClass gives null for any that is missing.
			Step(store, diagram, "Relate Invoice many-to-one to Customer", () => toCustomer = new ManyToOneRelation(invoice, FindClass(model, "Customer")));
			Step(store, diagram, "Relate Invoice many-to-many to Product", () => new ManyToManyRelation(invoice, FindClass(model, "Product")));
			Step(store, diagram, "Move the many-to-one's end from Customer to Order", () => toCustomer.Target = FindClass(model, "Order"));
			IList<ModelingToolboxItem> items = ToolboxItems();
			Console.WriteLine("== Toolbox");
			foreach (ModelingToolboxItem item in items) Console.WriteLine("{0}: {1} ({2})", item.TabName, item.DisplayName, item.Tooltip);
			// Takes the first toolbox item that has a prototype, and First throws if none has one;
			// the name is set in the same transaction as the drop.
			Step(store, diagram, "Drop Class on the model and name it Payment", () => Drop(model, items.First(i => i.Prototype != null)).Name = "Payment");
			return 0;
		}

		public static Store CreateStore()
		{
			// The core design surface model is loaded with the designer's, since the diagram,
			// shape and connector classes build on it.
			return new Store(typeof(CoreDesignSurfaceDomainModel), typeof(RetinaDesignerDomainModel));
		}

		/// <summary>
		/// Opens a model file and its diagram file, printing the messages of the load; null when it failed.
		/// </summary>
		public static RetinaMapping Open(Store store, string modelFile)
		{
			SerializationResult result = new SerializationResult();
			RetinaMapping diagram = Open(store, modelFile, result);
			foreach (SerializationMessage message in result) Console.WriteLine(message);
			return diagram;
		}

		public static RetinaMapping Open(Store store, string modelFile, SerializationResult result)
		{
			// Model and diagram both go into the default partition; no schema resolver or
			// validation controller is passed, so LoadModel skips the Load validation.
			return RetinaDesignerSerializationHelper.Instance.LoadModelAndDiagram(result, store.DefaultPartition, modelFile,
				store.DefaultPartition, modelFile + ".diagram", null, null);
		}

		public static bool Save(RetinaMapping diagram, string modelFile)
		{
			SerializationResult result = new SerializationResult();
			// The diagram's subject is saved as the model, and success is judged by the one result
			// shared by both files.
			RetinaDesignerSerializationHelper.Instance.SaveModelAndDiagram(result, (Model)diagram.ModelElement, modelFile, diagram, modelFile + ".diagram");
			foreach (SerializationMessage message in result) Console.WriteLine(message);
			return !result.Failed;
		}

		/// <summary>
		/// Runs the model's validation methods, as the designer's Validate command does.
		/// </summary>
		public static IList<ValidationMessage> Validate(Store store)
		{
			ValidationController controller = new ValidationController();
			// Uses the Menu category; the messages collect in the controller and are returned from
			// it.
			controller.Validate(store.DefaultPartition, ValidationCategories.Menu);
			return controller.ValidationMessages;
		}

		public static string Describe(Model model)
		{
			StringBuilder text = new StringBuilder();
			text.AppendFormat("namespace {0}, entities derive from {1} ({2})", model.Namespace, model.BaseClassName, model.RetinaAssemblyName).AppendLine();
			foreach (ModelClass modelClass in model.Classes)
			{
				text.AppendFormat("class {0} (table {1})", modelClass.Name, modelClass.TableName).AppendLine();
				foreach (ModelProperty property in modelClass.Properties)
				{
					text.AppendFormat("  {0}: {1}{2}", property.Name, property.ColumnType, property.KeyType == KeyType.PrimaryKey ? ", primary key" : "").AppendLine();
				}
				foreach (ManyToOneRelation relation in ManyToOneRelation.GetLinksToTargets(modelClass))
					text.AppendFormat("  many-to-one to {0}", relation.Target.Name).AppendLine();
				foreach (ManyToManyRelation relation in ManyToManyRelation.GetLinksToManyToManyTargets(modelClass))
					text.AppendFormat("  many-to-many to {0}", relation.Target.Name).AppendLine();
				// Only a single one-to-one link per class is read here; null means the class has
				// none.
				OneToOneRelation oneToOne = OneToOneRelation.GetLinkToOneToOneTarget(modelClass);
				if (oneToOne != null) text.AppendFormat("  one-to-one to {0}", oneToOne.Target.Name).AppendLine();
			}
			return text.ToString();
		}

		public static string DescribeDiagram(RetinaMapping diagram)
		{
			StringBuilder text = new StringBuilder();
			foreach (ShapeElement shape in diagram.NestedChildShapes)
			{
				ClassShape classShape = shape as ClassShape;
				BinaryLinkShape connector = shape as BinaryLinkShape;
				// A class shape lists the items of its Properties compartment, a connector shows
				// its end shapes' subject names from first to second; any other shape is skipped.
				if (classShape != null)
					text.AppendFormat("{0} [{1}]", NameOf(shape), string.Join(", ", classShape.GetCompartmentItems("Properties"))).AppendLine();
				else if (connector != null)
					text.AppendFormat("{0}: {1} -> {2}", shape.GetType().Name, NameOf(connector.FromShape), NameOf(connector.ToShape)).AppendLine();
			}
			return text.ToString();
		}

		private static string NameOf(ShapeElement shape)
		{
			// "?" is printed for a missing shape or a subject that is not a NamedElement.
			NamedElement subject = shape == null ? null : shape.ModelElement as NamedElement;
			return subject == null ? "?" : subject.Name;
		}

		/// <summary>
		/// Every domain property of every element in the diagram's store, with the diagram: what a save
		/// and a reopening must keep.
		/// </summary>
		public static string Snapshot(RetinaMapping diagram)
		{
			List<string> lines = new List<string>();
			// Presentation elements and their links to subjects are left out here, since
			// DescribeDiagram covers the diagram.
			foreach (ModelElement element in diagram.Store.ElementDirectory.AllElements.Where(e => !(e is PresentationElement || e is PresentationViewsSubject)))
			{
				StringBuilder line = new StringBuilder(element.GetType().Name);
				foreach (System.Reflection.PropertyInfo property in element.GetType().GetProperties().OrderBy(p => p.Name))
				{
					// Only properties marked with DomainObjectIdAttribute whose type is not a
					// model element are printed, in name order, so each line is the same whatever
					// order reflection returns.
					if (property.IsDefined(typeof(DomainObjectIdAttribute), true) && !typeof(ModelElement).IsAssignableFrom(property.PropertyType))
						line.AppendFormat(" {0}={1}", property.Name, property.GetValue(element, null));
				}
				ElementLink link = element as ElementLink;
				// A link also lists the elements it joins, by name when they are named, else by
				// type name.
				if (link != null) line.Append(" " + string.Join(" -> ", link.LinkedElements.Select(e => e is NamedElement ? ((NamedElement)e).Name : e.GetType().Name)));
				lines.Add(line.ToString());
			}
			// Sorted ordinally so the order in which each store enumerates its elements cannot
			// affect the comparison.
			lines.Sort(StringComparer.Ordinal);
			return Describe((Model)diagram.ModelElement) + DescribeDiagram(diagram) + string.Join(Environment.NewLine, lines);
		}

		/// <summary>
		/// The namespace imports of the model's code, then the attributes of each relation, printed by
		/// the C# code provider.
		/// </summary>
		public static string Attributes(Model model)
		{
			CSharpCodeProvider csharp = new CSharpCodeProvider();
			StringWriter text = new StringWriter();
			CodeNamespace imports = new CodeNamespace(model.Namespace);
			// A namespace with imports and no types, so the provider prints only the namespace
			// with its imports.
			imports.Imports.AddRange(model.NamespaceImports.ToArray());
			csharp.GenerateCodeFromNamespace(imports, text, new CodeGeneratorOptions());
			foreach (ModelClass modelClass in model.Classes)
			{
				foreach (ManyToOneRelation relation in ManyToOneRelation.GetLinksToTargets(modelClass))
				{
					text.WriteLine("// many-to-one {0} to {1}", relation.Source.Name, relation.Target.Name);
					// Each many-to-one prints its child storage attribute followed by its foreign
					// key attributes.
					Write(csharp, text, new CodeAttributeDeclaration[] { relation.GetChildStorageAttribute() }.Concat(relation.GetForeignKeyAttributes()));
				}
				foreach (ManyToManyRelation relation in ManyToManyRelation.GetLinksToManyToManyTargets(modelClass))
				{
					text.WriteLine("// many-to-many {0} to {1}", relation.Source.Name, relation.Target.Name);
					// The associate type's name joins NamingHelper's plurals of the source's and
					// the target's names, and its storage attribute takes the source class's
					// VersionControl.
					string associate = NamingHelper.GetPlural(relation.Source.Name) + NamingHelper.GetPlural(relation.Target.Name);
					Write(csharp, text, new CodeAttributeDeclaration[] { relation.GetChildStorageAttribute() }.Concat(relation.GetAssociateForeignKeyAttributes())
						.Concat(new CodeAttributeDeclaration[] { ManyToManyRelation.GetAssociateTypeStorageAttribute(associate, null, modelClass.VersionControl) }));
				}
			}
			return text.ToString();
		}

		private static void Write(CSharpCodeProvider csharp, TextWriter text, IEnumerable<CodeAttributeDeclaration> attributes)
		{
			foreach (CodeAttributeDeclaration attribute in attributes)
			{
				List<string> arguments = new List<string>();
				foreach (CodeAttributeArgument argument in attribute.Arguments)
				{
					StringWriter value = new StringWriter();
					csharp.GenerateCodeFromExpression(argument.Value, value, new CodeGeneratorOptions());
					// Named arguments print as "Name = value", positional ones as the value alone;
					// values go through the provider so they come out in C# syntax.
					arguments.Add(string.IsNullOrEmpty(argument.Name) ? value.ToString() : argument.Name + " = " + value);
				}
				text.WriteLine("[{0}({1})]", attribute.Name, string.Join(", ", arguments));
			}
		}

		/// <summary>
		/// Runs an edit in a transaction, as a designer command does (the rules fire as it commits),
		/// then prints the diagram.
		/// </summary>
		public static void Step(Store store, RetinaMapping diagram, string name, Action edit)
		{
			Console.WriteLine("== " + name);
			// If edit throws, the transaction is disposed without a commit, so the edit is rolled
			// back and the exception ends the run.
			using (Transaction transaction = store.TransactionManager.BeginTransaction(name))
			{
				edit();
				transaction.Commit();
			}
			Console.Write(DescribeDiagram(diagram));
		}

		public static ModelClass AddClass(Model model, string name)
		{
			// The class is created in the model's partition before it is linked into Classes;
			// inside a Step the rules see both changes at commit.
			ModelClass modelClass = new ModelClass(model.Partition);
			modelClass.Name = name;
			model.Classes.Add(modelClass);
			return modelClass;
		}

		public static ModelProperty AddProperty(ModelClass modelClass, string name)
		{
			ModelProperty property = new ModelProperty(modelClass.Partition);
			property.Name = name;
			modelClass.Properties.Add(property);
			return property;
		}

		public static ModelClass FindClass(Model model, string name)
		{
			// The first class whose name matches exactly, or null when none does.
			return model.Classes.Find(c => c.Name == name);
		}

		public static IList<ModelingToolboxItem> ToolboxItems()
		{
			// An empty service container is all this call is given to build the items.
			return new RetinaDesignerToolboxHelper(new ServiceContainer()).CreateToolboxItems();
		}

		/// <summary>
		/// Merges a toolbox item's prototype into the model, as a drop on the diagram does.
		/// </summary>
		public static ModelClass Drop(Model model, ModelingToolboxItem item)
		{
			// The merge is given no service provider, and the first root element of its result is
			// taken as the new class.
			return (ModelClass)new ElementOperations(null, model.Partition).Merge(model, item.Prototype).RootElements[0];
		}
	}
}
