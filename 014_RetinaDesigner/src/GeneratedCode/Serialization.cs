/*
 * Reads and writes the designer's model and diagram XML files. The helper's Load opens a store
 * transaction and picks the root serializer by domain class id from a directory that combines the
 * diagram framework's behavior with the designer's. It then reads the file and resolves monikers,
 * and commits only when the shared SerializationResult has not failed. Save renders the XML into
 * memory and writes the file only on success. The messages class turns resource strings into the
 * result's warnings and errors, and the serializers and the helper call it when input is missing
 * or wrong. LoadModelAndDiagram and SaveModelAndDiagram share one result, so a failure in the
 * model file stops the diagram file from being read or written.
 */
namespace Retina.Designer
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Xml;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Diagrams;
	using Microsoft.VisualStudio.Modeling.Validation;

	/// <summary>
	/// The messages the designer's serializers report, worded by the designer's resources. Errors fail
	/// the load or save; warnings don't.
	/// </summary>
	public static class RetinaDesignerSerializationBehaviorSerializationMessages
	{
		/// <summary>
		/// Looks the text up in the designer's resources under the key, in the UI culture, then
		/// fills its placeholders with args in the current culture; the reader, which may be null,
		/// is passed on so the message can carry its position in the file.
		/// </summary>
		private static void Add(SerializationContext serializationContext, SerializationMessageKind kind, XmlReader reader, string key, params object[] args)
		{
			string format = RetinaDesignerDomainModel.SingletonResourceManager.GetString(key, CultureInfo.CurrentUICulture);
			SerializationUtilities.AddMessage(serializationContext, kind, string.Format(CultureInfo.CurrentCulture, format, args), reader);
		}

		/// <summary>
		/// Warnings such as this one let the load go on; only the Error kind marks the result as
		/// failed.
		/// </summary>
		public static void AmbiguousSchema(SerializationContext serializationContext, XmlReader reader, string targetNamespace, string schemaPath)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "AmbiguousSchema", targetNamespace, schemaPath);
		}

		public static void NoSchema(SerializationContext serializationContext, XmlReader reader, string targetNamespace)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "NoSchema", targetNamespace);
		}

		public static void SchemaValidationError(SerializationContext serializationContext, XmlReader reader, string message)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "SchemaValidationError", message);
		}

		/// <summary>
		/// The expected version is the first placeholder and the version found in the file is the
		/// second.
		/// </summary>
		public static void VersionMismatch(SerializationContext serializationContext, XmlReader reader, Version expectedVersion, Version actualVersion)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "VersionMismatch", expectedVersion, actualVersion);
		}

		public static void InvalidPropertyValue(SerializationContext serializationContext, XmlReader reader, string propertyName, Type propertyType, string value)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "InvalidPropertyValue", propertyName, propertyType.Name, value);
		}

		public static void IgnoredPropertyValue(SerializationContext serializationContext, XmlReader reader, string propertyName, Type propertyType, string value)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "IgnoredPropertyValue", propertyName, propertyType.Name, value);
		}

		/// <summary>
		/// Names the element the reader is on, so it must be called while the reader is still
		/// positioned on the unexpected element.
		/// </summary>
		public static void UnexpectedXmlElement(SerializationContext serializationContext, XmlReader reader)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "UnexpectedXmlElement", reader.LocalName);
		}

		/// <summary>
		/// The reader's current element is what was found; expectedTagName is the root tag the
		/// serializer wanted.
		/// </summary>
		public static void UnexpectedRootElement(SerializationContext serializationContext, XmlReader reader, string expectedTagName)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "UnexpectedRootElement", reader.LocalName, expectedTagName);
		}

		public static void DanglingRelationship(SerializationContext serializationContext, XmlReader reader, string relationshipName)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "DanglingRelationship", relationshipName);
		}

		public static void ExpectingShortFormRelationship(SerializationContext serializationContext, XmlReader reader, Type relationshipType)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "ExpectingShortFormRelationship", relationshipType.Name);
		}

		public static void ExpectingFullFormRelationship(SerializationContext serializationContext, XmlReader reader, Type relationshipType)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "ExpectingFullFormRelationship", relationshipType.Name);
		}

		/// <summary>
		/// Reports the fresh id used in place of a missing or unreadable Id attribute, as a warning
		/// only, so the load continues.
		/// </summary>
		public static void MissingId(SerializationContext serializationContext, XmlReader reader, Guid newId)
		{
			Add(serializationContext, SerializationMessageKind.Warning, reader, "MissingId", newId);
		}

		public static void MissingMoniker(SerializationContext serializationContext, XmlReader reader, string monikerAttributeName)
		{
			Add(serializationContext, SerializationMessageKind.Error, reader, "MissingMoniker", monikerAttributeName);
		}

		/// <summary>
		/// Takes no reader, so this message has no position in a file.
		/// </summary>
		public static void CannotMonikerizeElement(SerializationContext serializationContext, string elementName)
		{
			Add(serializationContext, SerializationMessageKind.Error, null, "CannotMonikerizeElement", elementName);
		}

		/// <summary>
		/// Builds the message itself instead of going through Add, because monikers are resolved
		/// after reading, when no reader is left; the file, line and column saved in the moniker
		/// give the position instead.
		/// </summary>
		public static void UnresolvedMoniker(SerializationContext serializationContext, Moniker moniker)
		{
			string format = RetinaDesignerDomainModel.SingletonResourceManager.GetString("UnresolvedMoniker", CultureInfo.CurrentUICulture);
			string className = moniker.Key.DomainClassId == Guid.Empty ? "shape" : moniker.Store.DomainDataDirectory.GetDomainClass(moniker.Key.DomainClassId).Name;
			serializationContext.Result.AddMessage(new SerializationMessage(SerializationMessageKind.Error,
				string.Format(CultureInfo.CurrentCulture, format, moniker, className), moniker.Location, moniker.Line, moniker.Column));
		}
	}

	/// <summary>
	/// The serializers of the designer's domain classes, relationships and diagram elements.
	/// </summary>
	public abstract class RetinaDesignerSerializationBehaviorBase : DomainXmlSerializationBehavior
	{
		/// <summary>
		/// Maps each domain class id to the serializer type the directory hands out for elements of
		/// that class, for both reading and writing.
		/// </summary>
		protected override DomainXmlSerializerDirectoryEntry[] GetClassSerializers()
		{
			return new DomainXmlSerializerDirectoryEntry[] {
				new DomainXmlSerializerDirectoryEntry(Model.DomainClassId, typeof(ModelSerializer)),
				new DomainXmlSerializerDirectoryEntry(ModelElementWithAccess.DomainClassId, typeof(ModelElementWithAccessSerializer)),
				new DomainXmlSerializerDirectoryEntry(ModelClass.DomainClassId, typeof(ModelClassSerializer)),
				new DomainXmlSerializerDirectoryEntry(ModelProperty.DomainClassId, typeof(ModelPropertySerializer)),
				new DomainXmlSerializerDirectoryEntry(ModelHasClass.DomainClassId, typeof(ModelHasClassSerializer)),
				new DomainXmlSerializerDirectoryEntry(ClassHasProperty.DomainClassId, typeof(ClassHasPropertySerializer)),
				new DomainXmlSerializerDirectoryEntry(ManyToOneRelation.DomainClassId, typeof(ManyToOneRelationSerializer)),
				new DomainXmlSerializerDirectoryEntry(ManyToManyRelation.DomainClassId, typeof(ManyToManyRelationSerializer)),
				new DomainXmlSerializerDirectoryEntry(OneToOneRelation.DomainClassId, typeof(OneToOneRelationSerializer)),
				new DomainXmlSerializerDirectoryEntry(RetinaMapping.DomainClassId, typeof(RetinaMappingSerializer)),
				new DomainXmlSerializerDirectoryEntry(ClassShape.DomainClassId, typeof(ClassShapeSerializer)),
				new DomainXmlSerializerDirectoryEntry(ManyToOneConnector.DomainClassId, typeof(ManyToOneConnectorSerializer)),
				new DomainXmlSerializerDirectoryEntry(ManyToManyConnector.DomainClassId, typeof(ManyToManyConnectorSerializer)) };
		}
	}

	/// <summary>
	/// Loads and saves a model file and the diagram file beside it.
	/// </summary>
	public abstract class RetinaDesignerSerializationHelperBase
	{
		/// <summary>
		/// The serializers of the diagram framework's classes and of the designer's.
		/// </summary>
		public virtual DomainXmlSerializerDirectory GetDirectory(Store store)
		{
			// A new directory is built on each call, holding the diagram framework's behavior
			// first and then the designer's.
			DomainXmlSerializerDirectory directory = new DomainXmlSerializerDirectory();
			directory.AddBehavior(new CoreDesignSurfaceSerializationBehavior());
			directory.AddBehavior(RetinaDesignerSerializationBehavior.Instance);
			return directory;
		}

		/// <summary>
		/// A moniker resolver for the designer's domain model, that knows no element yet.
		/// </summary>
		public virtual IDictionary<Guid, IMonikerResolver> GetMonikerResolvers(Store store)
		{
			Dictionary<Guid, IMonikerResolver> resolvers = new Dictionary<Guid, IMonikerResolver>();
			// The resolver is keyed by the designer's domain model id and gets its own directory
			// from GetDirectory.
			resolvers.Add(RetinaDesignerDomainModel.DomainModelId, new SimpleMonikerResolver(store, GetDirectory(store)));
			return resolvers;
		}

		/// <summary>
		/// Reads a model file into the partition and runs the Load validation. A file that fails to load
		/// leaves nothing in the store: the result holds why, and null is returned.
		/// </summary>
		public virtual Model LoadModel(SerializationResult serializationResult, Partition partition, string fileName, ISchemaResolver schemaResolver, ValidationController validationController)
		{
			// Validation runs only when a model was read and a controller was given; its messages
			// collect in the controller, not in serializationResult.
			Model model = (Model)Load(serializationResult, partition, fileName, Model.DomainClassId, schemaResolver);
			if (model != null && validationController != null)
				validationController.Validate(partition, ValidationCategories.Load);
			return model;
		}

		/// <summary>
		/// Reads a model file, then the diagram file of its diagram.
		/// </summary>
		public virtual RetinaMapping LoadModelAndDiagram(SerializationResult serializationResult, Partition modelPartition, string modelFileName, Partition diagramPartition, string diagramFileName, ISchemaResolver schemaResolver, ValidationController validationController)
		{
			// The diagram file is read only after the model file has loaded, since the diagram's
			// subject is the model; if the model loads but the diagram then fails, the model stays
			// committed and null is returned.
			if (LoadModel(serializationResult, modelPartition, modelFileName, schemaResolver, validationController) == null)
				return null;
			return (RetinaMapping)Load(serializationResult, diagramPartition, diagramFileName, RetinaMapping.DomainClassId, null);
		}

		public virtual void SaveModel(SerializationResult serializationResult, Model modelRoot, string fileName)
		{
			Save(serializationResult, modelRoot, fileName);
		}

		public virtual void SaveModelAndDiagram(SerializationResult serializationResult, Model modelRoot, string modelFileName, RetinaMapping diagram, string diagramFileName)
		{
			// The diagram file is written only if the model file was written without an error, so
			// a failed model save never writes a new diagram beside the old model.
			Save(serializationResult, modelRoot, modelFileName);
			if (!serializationResult.Failed)
				Save(serializationResult, diagram, diagramFileName);
		}

		private ModelElement Load(SerializationResult serializationResult, Partition partition, string fileName, Guid rootClassId, ISchemaResolver schemaResolver)
		{
			// Each load gets its own context and directory but reports into the caller's result,
			// so errors already in that result also make this load return null.
			SerializationContext context = new SerializationContext(GetDirectory(partition.Store), fileName, serializationResult);
			DomainClassXmlSerializer serializer = context.Directory.GetSerializer(rootClassId);
			// The second argument marks this as a serialization transaction in the modeling
			// framework.
			using (Transaction transaction = partition.Store.TransactionManager.BeginTransaction("Load " + fileName, true))
			{
				ModelElement root = null;
				try
				{
					// Whitespace and comments are skipped so the serializers see only elements and
					// text; disposing the reader closes the file before monikers are resolved.
					using (XmlReader reader = XmlReader.Create(fileName, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }))
					{
						// MoveToContent skips the XML declaration and other non-content nodes,
						// leaving the reader on the root element that TryCreateInstance checks.
						reader.MoveToContent();
						root = serializer.TryCreateInstance(context, reader, partition);
						// TryCreateInstance gives null when the root element is not this
						// serializer's tag, e.g. a diagram file opened where a model file is
						// expected; that is reported as an error naming both tags.
						if (root == null)
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedRootElement(context, reader, serializer.XmlTagName);
						else
							serializer.ReadRootElement(context, root, reader, schemaResolver);
					}
				}
				catch (XmlException e)
				{
					// Malformed XML becomes an error at the exception's line and position instead
					// of leaving the method; any partly read root is removed by the rollback
					// below.
					serializationResult.AddMessage(new SerializationMessage(SerializationMessageKind.Error, e.Message, fileName, e.LineNumber, e.LinePosition));
				}
				// Monikers are resolved even after a failure so their errors are reported as well;
				// each moniker the resolver returns matched no element and becomes an error.
				using (SimpleMonikerResolver resolver = new SimpleMonikerResolver(partition.Store, context.Directory))
				{
					foreach (Moniker moniker in resolver.ResolveMonikers())
						RetinaDesignerSerializationBehaviorSerializationMessages.UnresolvedMoniker(context, moniker);
				}
				// Returning before Commit lets the using block dispose the transaction
				// uncommitted, which rolls back every element this load created.
				if (serializationResult.Failed)
					return null;
				// Only a diagram root is a ShapeElement; for a model root the cast gives null and
				// the call returns at once. Compartments are filled after moniker resolution, once
				// each shape's subject is set.
				InitializeCompartments(root as ShapeElement);
				transaction.Commit();
				return root;
			}
		}

		/// <summary>
		/// Fills the compartments of a diagram's shapes once their subjects are known.
		/// </summary>
		private static void InitializeCompartments(ShapeElement shape)
		{
			// Walks the shape tree depth first: a compartment shape has each of its compartment
			// mappings applied, then every nested child is visited the same way.
			if (shape == null)
				return;
			CompartmentShape compartmentShape = shape as CompartmentShape;
			if (compartmentShape != null)
				foreach (CompartmentMapping mapping in compartmentShape.GetCompartmentMappings())
					mapping.InitializeCompartmentShape(compartmentShape);
			foreach (ShapeElement child in shape.NestedChildShapes)
				InitializeCompartments(child);
		}

		private void Save(SerializationResult serializationResult, ModelElement root, string fileName)
		{
			// Writes into memory first, so a save that reports an error leaves the file on disk as
			// it was.
			SerializationContext context = new SerializationContext(GetDirectory(root.Store), fileName, serializationResult);
			using (MemoryStream stream = new MemoryStream())
			{
				// Indented UTF-8 without a byte order mark; the writer's using block ends before
				// the stream is read, so all its output is flushed into the stream.
				using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
				{
					// The root serializer is chosen by the element's own domain class id, so the
					// same method writes either a Model or a RetinaMapping.
					context.Directory.GetSerializer(root.GetDomainClass().Id).WriteRootElement(context, root, writer);
				}
				if (!serializationResult.Failed)
					File.WriteAllBytes(fileName, stream.ToArray());
			}
		}
	}

	/// <summary>
	/// Serializes the name of a named element (its subclasses' serializers read and write the rest).
	/// </summary>
	public abstract class NamedElementSerializer : DomainClassXmlSerializer
	{
		protected override void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			NamedElement instance = (NamedElement)element;
			// An absent name attribute leaves Name unchanged, and nothing is read once the result
			// has already failed.
			string name = reader.GetAttribute("name");
			if (!serializationContext.Result.Failed && name != null)
			{
				string value;
				// The attribute is unescaped before conversion; a value that cannot be turned into
				// a string is ignored with a warning instead of failing the load.
				if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(name), out value))
					instance.Name = value;
				else
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "name", typeof(string), name);
			}
		}

		protected override void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			NamedElement instance = (NamedElement)element;
			// A null or empty name writes no attribute, so reading the file back leaves Name
			// untouched.
			if (!serializationContext.Result.Failed && !string.IsNullOrEmpty(instance.Name))
				writer.WriteAttributeString("name", instance.Name);
		}
	}

	/// <summary>
	/// Serializes the diagram: its subject is the model, its nested child shapes the classes' shapes
	/// and the connectors.
	/// </summary>
	public class RetinaMappingSerializer : ShapeElementSerializer
	{
		public override string XmlTagName { get { return "retinaMapping"; } }
		public override string MonikerTagName { get { return string.Empty; } }
		public override string MonikerAttributeName { get { return string.Empty; } }

		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// The diagram is created with the id ReadId returns, so a reopened diagram keeps its
			// saved identity.
			return new RetinaMapping(partition, new PropertyAssignment(ElementFactory.IdPropertyAssignment, ReadId(serializationContext, reader)));
		}

		/// <summary>
		/// Shared by both shape serializers. Guid.TryParse fails on a missing attribute or on text
		/// that is no Guid; e.g. Id="abc" gives a new random id and a MissingId warning, and the
		/// load carries on.
		/// </summary>
		internal static Guid ReadId(SerializationContext serializationContext, XmlReader reader)
		{
			Guid id;
			if (!Guid.TryParse(reader.GetAttribute("Id"), out id))
			{
				id = Guid.NewGuid();
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingId(serializationContext, reader, id);
			}
			return id;
		}
	}

	/// <summary>
	/// Serializes a class shape; connectors refer to it by its Id.
	/// </summary>
	public class ClassShapeSerializer : ShapeElementSerializer
	{
		public override string XmlTagName { get { return "classShape"; } }
		public override string MonikerTagName { get { return "classShapeMoniker"; } }
		/// <summary>
		/// Connectors' monikers name a class shape by this Id attribute, which is why ReadId keeps
		/// the saved id.
		/// </summary>
		public override string MonikerAttributeName { get { return "Id"; } }

		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			return new ClassShape(partition, new PropertyAssignment(ElementFactory.IdPropertyAssignment, RetinaMappingSerializer.ReadId(serializationContext, reader)));
		}
	}
}
