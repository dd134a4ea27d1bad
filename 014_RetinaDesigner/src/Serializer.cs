using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Xml;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Diagrams;
namespace Retina.Designer
{
	#region ManyToOneConnectorSerializer
	/// <summary>
	/// Serializer ManyToOneConnectorSerializer for DomainClass ManyToOneConnector.
	/// </summary>
	public class ManyToOneConnectorSerializer : BinaryLinkShapeSerializer
	{
		private Dictionary<string, DomainClassInfo> derivedClasses;
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;

		#region Constructor		
		/// <summary>
		/// Constructor.
		/// Initializes the ManyToOneConnectorSerializer serializer instance.
		/// </summary>
		public ManyToOneConnectorSerializer()
			: base()
		{
		}
		#endregion // Constructor

		#region XmlTagName
        /// <summary>
		/// Gets the XML tag name for this element class.
		/// XML tag name is "manyToOneConnector".
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get 
			{ 
				return "manyToOneConnector";
			}
		}
		#endregion
		#region MonikerTagName
        /// <summary>
		/// Gets the XML tag name for elements of or derived from this class.
		/// This tag name has to be unique to the Domain Model.
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}
		#endregion
		#region MonikerAttributeName
        /// <summary>
		/// If applicable, gets the XML attribute name for elements of or derived from this class.
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}
		#endregion

		#region Read method (for elements)
        /// <summary>
		/// Reads the contents of a DomainClass ManyToOneConnector instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to read contents into.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Each argument is both asserted for debug builds and checked for release builds, so a
			// null argument fails with ArgumentNullException rather than later inside the SDK.
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) 
				throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");

			// Attributes are read before any child elements, so child readers see the properties
			// already set; if this reports a failure, no children are read.
			this.ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed)
			{
				// A self-closing element has no children, so calling SkipToFirstChild on it would
				// move the reader past this element into its siblings.
				if (!reader.IsEmptyElement)
				{
					reader.SkipToFirstChild();
					// The loop stops on the first failure, at end of input, or when the reader
					// reaches a non-element node such as this element's end tag.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
					{
						// ReadElements consumes the child elements it recognises and leaves the
						// reader on the first one it does not recognise.
						this.ReadElements(serializationContext, element, reader);
						// If the reader is still on an element, ReadElements did not consume it;
						// without this report-and-skip the loop would call ReadElements on the
						// same node forever.
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
						{
							#region Unable to deserialize element. (Fatal Error)
							// If we failed to deserialize the element of interest, we should skip the unknown/unsupported
							// element and move into the next element to keep on loadings instead of terminating loading the model.
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							// Skipping moves the reader past the whole unknown subtree, so loading
							// goes on with its next sibling instead of aborting the model.
							SerializationUtilities.Skip(reader);
							#endregion // Unable to deserialize element.
						}
					}
				}
			}
			// This runs on every path, including after a failure, so the reader always leaves this
			// element and the caller's read position stays in step with the document.
			SerializationUtilities.Skip(reader);
		}
		#endregion // Read method (for elements)

		#region TryCreateInstance method (for elements)
        /// <summary>
		/// Reads the current reader element and ensures the corresponding element is instantiated.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="partition">Partition to instantiate in</param>
		/// <returns>Newly instantiated element.</returns>
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (partition == null) 
				throw new ArgumentNullException("partition");

			// Null is returned when the context has already failed, the reader is not on an
			// element, or the tag belongs neither to this class nor to any registered subclass.
			ModelElement newElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTagName = reader.LocalName;
				// Tag matching is culture-sensitive and case-sensitive, and must match the
				// comparer used for the derived-class table.
				if (string.Compare(xmlTagName, XmlTagName, StringComparison.CurrentCulture) == 0)
				{
					// I can handle this guy. Ask for an instance to read into.
					newElement = this.CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The subclass table is built lazily on first use and cached for the life of
					// this serializer instance, so subclasses registered afterwards are not seen.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClasses != null);
					DomainClassInfo domainClassInfo = null;

					// Now we can properly get the actual DomainClassInfo.
					// From now on, we should have the accurate DomainClassInfo of the object in hand, since I already remembered it in derivedClasses
					// even if my serializer can only serialize its parent class.
					if (derivedClasses.TryGetValue(xmlTagName, out domainClassInfo) && domainClassInfo != null)
					{
						// The subclass serializer is required to derive from this serializer; if
						// it does not, the cast yields null and the call below throws
						// NullReferenceException in release builds.
						ManyToOneConnectorSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToOneConnectorSerializer;
						Debug.Assert(derivedClassSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						// Only CreateInstance of the subclass serializer is called here; reading
						// the element's contents is left to the caller.
						newElement = derivedClassSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			return newElement;
		}
		/// <summary>
		/// Creates a newly instantiated class.
		/// A separate method is used to allow serializers for derived classes to override it independently.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="partition">Partition to instantiate in.</param>
		/// <returns>Instance of newly instantiated domain class.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// This is the only place that creates the concrete connector for the
			// "manyToOneConnector" tag; subclasses override this method to create their own type.
			return new ManyToOneConnector(partition);
		}
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);
			// The comparer must match the culture-sensitive compare in TryCreateInstance, or a tag
			// that passes one check could fail the other.
			derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToOneConnector.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			// AllDescendants covers every level of subclass, not only direct children, so a
			// grandchild's tag is resolved here as well.
			ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = domainClassInfo.AllDescendants;
			if (derivedDomainClasses != null)
			{
				foreach (DomainClassInfo childInfo in derivedDomainClasses)
				{
					Type implementationType = childInfo.ImplementationClass; // No backing external class for DslDesign.ManyToOneConnector
					// Abstract classes cannot be created, so they are left out of the table and
					// their tag is treated as unknown.
					if (!implementationType.IsAbstract)
					{
						DomainClassXmlSerializer directDerivedClassSerializer = serializationContext.Directory.GetSerializer(childInfo.Id);
						if (directDerivedClassSerializer != null)
						{
							string xmlTagName = directDerivedClassSerializer.XmlTagName;
							// Subclasses whose serializer has no tag name cannot be matched by tag
							// and are left out.
							if (!string.IsNullOrEmpty(xmlTagName))
							{
								// Two subclasses with the same tag name would be ambiguous; in
								// release builds Add throws ArgumentException on the duplicate.
								Debug.Assert(!derivedClasses.ContainsKey(xmlTagName));
								derivedClasses.Add(xmlTagName, childInfo);
							}
						}
					}
				}
			}
		}
		#endregion // TryCreateInstance method (for elements)

		#region TryCreateMonikerInstance method (for monikers)
        /// <summary>
		/// Reads current element and attempts to create a Moniker instance
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship</param>
		/// <param name="relDomainClassId">The DomainClass which is the relationship containing this Moniker role player.</param>
		/// <param name="partition">Partition to instantiate in</param>
		/// <returns>Newly instantiated element.</returns>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) 
				throw new ArgumentNullException("sourceRolePlayer");
			Debug.Assert(partition != null);
			if (partition == null) 
				throw new ArgumentNullException("partition");

			Moniker newMoniker = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTagName = reader.LocalName;
				// MonikerTagName is empty here and an element's local name never is, so this
				// branch is never taken and every moniker goes through the subclass table.
				if (string.Compare(xmlTagName, MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					newMoniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// Built lazily and cached like derivedClasses, but as a separate table keyed
					// by MonikerTagName rather than XmlTagName.
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClassMonikers != null);
					DomainClassInfo domainClassInfo = null;

					// Now we can properly get the actual DomainClassInfo.
					// From now on, we should have the accurate DomainClassInfo of the object in hand, since I already remembered it in derivedClassMonikers
					// even if my serializer can only handle the parent class.
					if (derivedClassMonikers.TryGetValue(xmlTagName, out domainClassInfo) && domainClassInfo != null)
					{
						// As in TryCreateInstance, the serializer found here must derive from this
						// class, or the call below throws NullReferenceException in release
						// builds.
						ManyToOneConnectorSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToOneConnectorSerializer;
						Debug.Assert(derivedClassSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						newMoniker = derivedClassSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			return newMoniker;
		}
		/// <summary>
		/// Creates a newly instantiated Moniker.
		/// A separate method is used to allow serializers for derived classes to override it independently.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship</param>
		/// <param name="relDomainClassId">The DomainClass which is the relationship containing this Moniker role player.</param>
		/// <param name="partition">Partition to instantiate in.</param>
		/// <returns>Instance of newly instantiated Moniker.</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// Monikerize is NOT supported for DslDesign::ManyToOneConnector!
			throw new NotSupportedException();
		}
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);
			// The comparer matches the culture-sensitive compare in TryCreateMonikerInstance.
			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToOneConnector.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = domainClassInfo.AllDescendants;
			if (derivedDomainClasses != null)
			{
				foreach (DomainClassInfo childInfo in derivedDomainClasses)
				{
					// Unlike the element table, abstract subclasses are not filtered out here,
					// because a moniker only refers to an element and does not create one.
					DomainClassXmlSerializer directDerivedClassSerializer = serializationContext.Directory.GetSerializer(childInfo.Id);
					if (directDerivedClassSerializer != null)
					{
						// Try DomainClass that has a moniker here and get the XmlTagName used for Monikerize.
						string xmlTagName = directDerivedClassSerializer.MonikerTagName;
						// Subclasses without a moniker tag cannot be referenced by moniker and are
						// skipped.
						if (!string.IsNullOrEmpty(xmlTagName))
						{
							// Duplicate moniker tags among subclasses would be ambiguous; in
							// release builds Add throws ArgumentException.
							Debug.Assert(!derivedClassMonikers.ContainsKey(xmlTagName));
							derivedClassMonikers.Add(xmlTagName, childInfo);
						}
					}
				}
			}
		}
		/// <summary>
		/// Monikerize is NOT supported for this element!
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to serialize moniker for.</param>
		/// <param name="writer">XmlWriter to write moniker information to.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship.</param>
		/// <param name="relSerializer">Relationship serializer associated with the relationship containing the Moniker role player.</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			// Nothing is written to the writer; the problem is only recorded in the serialization
			// context.
			RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, "ManyToOneConnector");
		}
		#endregion // TryCreateMonikerInstance method (for monikers)

		#region Write method (for elements)
        /// <summary>
		/// Write method (for elements)
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to serialize.</param>
		/// <param name="writer">XmlWriter to write information to.</param>
		/// <param name="rootElementSettings">Container element settings for model element root.</param>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) 
				throw new ArgumentNullException("element");
			Debug.Assert(writer != null);
			if (writer == null) 
				throw new ArgumentNullException("writer");

			// Declare Xml namespace.
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(XmlTagName);
			
			// Declare version.
			if (rootElementSettings != null && rootElementSettings.Version != null)
				writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			
			// Attributes must be written before any child element, because XmlWriter does not
			// allow attributes once element content has started.
			this.WritePropertiesAsAttributes(serializationContext, element, writer);
			// After a failure no child elements are written, but the element is still closed
			// below.
			if (!serializationContext.Result.Failed)
			{
				this.WriteElements(serializationContext, element, writer);
			}
			// The end tag is written on every path, so start and end tags stay balanced even when
			// property writing failed.
			writer.WriteEndElement();
		}
		#endregion

		#region CalculateQualifiedName method (for qualifying element names)
        /// <summary>
		/// Calculates the expected Qualified name for the element corresponding to the specified Domain Class
		/// The serializer should qualify the given ID if the Id is not unique to a Domain Model.
		/// </summary>
		/// <param name="directory">Current serializer directory.</param>
		/// <param name="element">Element to qualify</param>
		/// <returns>The QualifiedName if it exists</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			// Null arguments are rejected in both debug and release builds.
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			ManyToOneConnector instance = element as ManyToOneConnector;
			Debug.Assert(instance != null, "Expecting an instance of ManyToOneConnector!");

			// The qualified name comes from the embedding parent, walking up the embedding chain
			// until a serializer supplies a name; a connector with no embedding parent gets an
			// empty string.
			ModelElement parentElement = DomainClassInfo.FindEmbeddingElement(instance);
			if (parentElement != null)
			{
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parentElement.GetDomainClass().Name + "!");
				// The parent's serializer is required to be registered; in release builds a
				// missing one throws NullReferenceException here.
				return parentSerializer.CalculateQualifiedName(directory, parentElement);
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the serialization qualifier for this element.
		/// </summary>
		/// <param name="directory">
		/// The current serializer directory.
		/// </param>
		/// <param name="element">
		/// The element to qualify.
		/// </param>
		/// <returns>
		/// A string containing the serialization qualifier, or empty string if no qualifier is found.
		/// </returns>
		/// <seealso cref="CalculateQualifiedName" />
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			ManyToOneConnector instance = element as ManyToOneConnector;
			Debug.Assert(instance != null, "Expecting an instance of ManyToOneConnector!");

			// The moniker qualifier follows the same parent-delegation rule as
			// CalculateQualifiedName, and is empty when there is no embedding parent.
			ModelElement parentElement = DomainClassInfo.FindEmbeddingElement(instance);
			if (parentElement != null)
			{
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parentElement.GetDomainClass().Name + "!");
				return parentSerializer.GetMonikerQualifier(directory, parentElement);
			}
			return string.Empty;
		}
		#endregion // CalculateQualifiedName method (for qualifying element names)
	}
	#endregion // ManyToOneConnectorSerializer
	#region ManyToManyConnectorSerializer
	/// <summary>
	/// Serializer ManyToManyConnectorSerializer for DomainClass ManyToManyConnector.
	/// </summary>
	public class ManyToManyConnectorSerializer : BinaryLinkShapeSerializer
	{
		private Dictionary<string, DomainClassInfo> derivedClasses;
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;

		#region Constructor		
		/// <summary>
		/// Constructor.
		/// Initializes the ManyToManyConnectorSerializer serializer instance.
		/// </summary>
		public ManyToManyConnectorSerializer()
			: base()
		{
		}
		#endregion // Constructor

		#region XmlTagName
        /// <summary>
		/// Gets the XML tag name for this element class.
		/// XML tag name is "manyToManyConnector".
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get 
			{ 
				return "manyToManyConnector";
			}
		}
		#endregion
		#region MonikerTagName
        /// <summary>
		/// Gets the XML tag name for elements of or derived from this class.
		/// This tag name has to be unique to the Domain Model.
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}
		#endregion
		#region MonikerAttributeName
        /// <summary>
		/// If applicable, gets the XML attribute name for elements of or derived from this class.
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}
		#endregion

		#region Read method (for elements)
        /// <summary>
		/// Reads the contents of a DomainClass ManyToManyConnector instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to read contents into.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Each argument is both asserted for debug builds and checked for release builds, so a
			// null argument fails with ArgumentNullException.
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) 
				throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");

			// Attributes are read before children; if this reports a failure, no children are
			// read.
			this.ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed)
			{
				// SkipToFirstChild on a self-closing element would move the reader into the
				// siblings of this element.
				if (!reader.IsEmptyElement)
				{
					reader.SkipToFirstChild();
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
					{
						this.ReadElements(serializationContext, element, reader);
						// An element that ReadElements left unconsumed must be reported and
						// skipped here, or the loop would call ReadElements on it forever.
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
						{
							#region Unable to deserialize element. (Fatal Error)
							// If we failed to deserialize the element of interest, we should skip the unknown/unsupported
							// element and move into the next element to keep on loadings instead of terminating loading the model.
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
							#endregion // Unable to deserialize element.
						}
					}
				}
			}
			// This runs on every path, including after a failure, so the reader always ends past
			// this element.
			SerializationUtilities.Skip(reader);
		}
		#endregion // Read method (for elements)

		#region TryCreateInstance method (for elements)
        /// <summary>
		/// Reads the current reader element and ensures the corresponding element is instantiated.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="partition">Partition to instantiate in</param>
		/// <returns>Newly instantiated element.</returns>
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (partition == null) 
				throw new ArgumentNullException("partition");

			// Null is returned when the context has failed, the reader is not on an element, or
			// the tag is unknown to this class and its subclasses.
			ModelElement newElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTagName = reader.LocalName;
				if (string.Compare(xmlTagName, XmlTagName, StringComparison.CurrentCulture) == 0)
				{
					// I can handle this guy. Ask for an instance to read into.
					newElement = this.CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The subclass table is built once per serializer instance, on first use.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClasses != null);
					DomainClassInfo domainClassInfo = null;

					// Now we can properly get the actual DomainClassInfo.
					// From now on, we should have the accurate DomainClassInfo of the object in hand, since I already remembered it in derivedClasses
					// even if my serializer can only serialize its parent class.
					if (derivedClasses.TryGetValue(xmlTagName, out domainClassInfo) && domainClassInfo != null)
					{
						// The subclass serializer is required to derive from
						// ManyToManyConnectorSerializer; otherwise the cast is null and the next
						// call throws in release builds.
						ManyToManyConnectorSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToManyConnectorSerializer;
						Debug.Assert(derivedClassSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						newElement = derivedClassSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			return newElement;
		}
		/// <summary>
		/// Creates a newly instantiated class.
		/// A separate method is used to allow serializers for derived classes to override it independently.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="partition">Partition to instantiate in.</param>
		/// <returns>Instance of newly instantiated domain class.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Subclass serializers override this method to create their own connector type for
			// their own tag.
			return new ManyToManyConnector(partition);
		}
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);
			// The comparer must stay culture-sensitive to agree with the compare in
			// TryCreateInstance.
			derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToManyConnector.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = domainClassInfo.AllDescendants;
			if (derivedDomainClasses != null)
			{
				foreach (DomainClassInfo childInfo in derivedDomainClasses)
				{
					Type implementationType = childInfo.ImplementationClass; // No backing external class for DslDesign.ManyToManyConnector
					// Abstract subclasses cannot be created, so their tags are left unregistered.
					if (!implementationType.IsAbstract)
					{
						DomainClassXmlSerializer directDerivedClassSerializer = serializationContext.Directory.GetSerializer(childInfo.Id);
						if (directDerivedClassSerializer != null)
						{
							string xmlTagName = directDerivedClassSerializer.XmlTagName;
							if (!string.IsNullOrEmpty(xmlTagName))
							{
								// A duplicate tag throws ArgumentException from Add in release
								// builds.
								Debug.Assert(!derivedClasses.ContainsKey(xmlTagName));
								derivedClasses.Add(xmlTagName, childInfo);
							}
						}
					}
				}
			}
		}
		#endregion // TryCreateInstance method (for elements)

		#region TryCreateMonikerInstance method (for monikers)
        /// <summary>
		/// Reads current element and attempts to create a Moniker instance
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship</param>
		/// <param name="relDomainClassId">The DomainClass which is the relationship containing this Moniker role player.</param>
		/// <param name="partition">Partition to instantiate in</param>
		/// <returns>Newly instantiated element.</returns>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) 
				throw new ArgumentNullException("reader");
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) 
				throw new ArgumentNullException("sourceRolePlayer");
			Debug.Assert(partition != null);
			if (partition == null) 
				throw new ArgumentNullException("partition");

			Moniker newMoniker = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTagName = reader.LocalName;
				// MonikerTagName is empty and an element name never is, so lookup always falls
				// through to the subclass table.
				if (string.Compare(xmlTagName, MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					newMoniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClassMonikers != null);
					DomainClassInfo domainClassInfo = null;

					// Now we can properly get the actual DomainClassInfo.
					// From now on, we should have the accurate DomainClassInfo of the object in hand, since I already remembered it in derivedClassMonikers
					// even if my serializer can only handle the parent class.
					if (derivedClassMonikers.TryGetValue(xmlTagName, out domainClassInfo) && domainClassInfo != null)
					{
						// The subclass serializer must derive from this class, or the call below
						// throws NullReferenceException.
						ManyToManyConnectorSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToManyConnectorSerializer;
						Debug.Assert(derivedClassSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						newMoniker = derivedClassSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			return newMoniker;
		}
		/// <summary>
		/// Creates a newly instantiated Moniker.
		/// A separate method is used to allow serializers for derived classes to override it independently.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to read information from.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship</param>
		/// <param name="relDomainClassId">The DomainClass which is the relationship containing this Moniker role player.</param>
		/// <param name="partition">Partition to instantiate in.</param>
		/// <returns>Instance of newly instantiated Moniker.</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// Monikerize is NOT supported for DslDesign::ManyToManyConnector!
			throw new NotSupportedException();
		}
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);
			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToManyConnector.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = domainClassInfo.AllDescendants;
			if (derivedDomainClasses != null)
			{
				foreach (DomainClassInfo childInfo in derivedDomainClasses)
				{
					// Abstract subclasses are kept here, since a moniker only refers to an element
					// and does not create one.
					DomainClassXmlSerializer directDerivedClassSerializer = serializationContext.Directory.GetSerializer(childInfo.Id);
					if (directDerivedClassSerializer != null)
					{
						// Try DomainClass that has a moniker here and get the XmlTagName used for Monikerize.
						string xmlTagName = directDerivedClassSerializer.MonikerTagName;
						if (!string.IsNullOrEmpty(xmlTagName))
						{
							// A duplicate moniker tag throws ArgumentException from Add in release
							// builds.
							Debug.Assert(!derivedClassMonikers.ContainsKey(xmlTagName));
							derivedClassMonikers.Add(xmlTagName, childInfo);
						}
					}
				}
			}
		}
		/// <summary>
		/// Monikerize is NOT supported for this element!
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to serialize moniker for.</param>
		/// <param name="writer">XmlWriter to write moniker information to.</param>
		/// <param name="sourceRolePlayer">Actual non-moniker role player on the other side of the relationship.</param>
		/// <param name="relSerializer">Relationship serializer associated with the relationship containing the Moniker role player.</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			// This only reports the problem; nothing is written to the writer.
			RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, "ManyToManyConnector");
		}
		#endregion // TryCreateMonikerInstance method (for monikers)

		#region Write method (for elements)
        /// <summary>
		/// Write method (for elements)
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element to serialize.</param>
		/// <param name="writer">XmlWriter to write information to.</param>
		/// <param name="rootElementSettings">Container element settings for model element root.</param>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) 
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) 
				throw new ArgumentNullException("element");
			Debug.Assert(writer != null);
			if (writer == null) 
				throw new ArgumentNullException("writer");

			// Declare Xml namespace.
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(XmlTagName);
			
			// Declare version.
			if (rootElementSettings != null && rootElementSettings.Version != null)
				writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			
			// Attributes must be written before children, since XmlWriter rejects attributes after
			// element content has started.
			this.WritePropertiesAsAttributes(serializationContext, element, writer);
			if (!serializationContext.Result.Failed)
			{
				this.WriteElements(serializationContext, element, writer);
			}
			// The end tag is written on every path so the XML stays well formed after a failure.
			writer.WriteEndElement();
		}
		#endregion

		#region CalculateQualifiedName method (for qualifying element names)
        /// <summary>
		/// Calculates the expected Qualified name for the element corresponding to the specified Domain Class
		/// The serializer should qualify the given ID if the Id is not unique to a Domain Model.
		/// </summary>
		/// <param name="directory">Current serializer directory.</param>
		/// <param name="element">Element to qualify</param>
		/// <returns>The QualifiedName if it exists</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			ManyToManyConnector instance = element as ManyToManyConnector;
			Debug.Assert(instance != null, "Expecting an instance of ManyToManyConnector!");

			// The name is delegated to the embedding parent's serializer; a connector with no
			// embedding parent yields an empty string.
			ModelElement parentElement = DomainClassInfo.FindEmbeddingElement(instance);
			if (parentElement != null)
			{
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parentElement.GetDomainClass().Name + "!");
				return parentSerializer.CalculateQualifiedName(directory, parentElement);
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the serialization qualifier for this element.
		/// </summary>
		/// <param name="directory">
		/// The current serializer directory.
		/// </param>
		/// <param name="element">
		/// The element to qualify.
		/// </param>
		/// <returns>
		/// A string containing the serialization qualifier, or empty string if no qualifier is found.
		/// </returns>
		/// <seealso cref="CalculateQualifiedName" />
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			ManyToManyConnector instance = element as ManyToManyConnector;
			Debug.Assert(instance != null, "Expecting an instance of ManyToManyConnector!");

			// The qualifier follows the same parent-delegation rule and is empty when there is no
			// embedding parent.
			ModelElement parentElement = DomainClassInfo.FindEmbeddingElement(instance);
			if (parentElement != null)
			{
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parentElement.GetDomainClass().Name + "!");
				return parentSerializer.GetMonikerQualifier(directory, parentElement);
			}
			return string.Empty;
		}
		#endregion // CalculateQualifiedName method (for qualifying element names)
	}
	#endregion // ManyToManyConnectorSerializer
}
