using System;
using System.Diagnostics;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;
using Microsoft.VisualStudio.Modeling.Diagrams;


namespace Retina.Designer
{
	/// <summary>
	/// DomainRelationshipSerializer to handle ModelHasClass relationship instances.
	/// </summary>
	public class ModelHasClassSerializer : DomainRelationshipXmlSerializer
	{
		#region Fields
		private Dictionary<string, DomainClassInfo> derivedClasses;
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;
		#endregion

		#region Constructors
		/// <summary>
		/// Create an instance of ModelHasClassSerializer
		/// </summary>
		public ModelHasClassSerializer()
			: base()
		{
		}
		#endregion
	
		#region Base class overrides
		/// <summary>
		/// The xml tag name for the instances of the ModelHasClass domain class/relationship.
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get { return @"modelHasClass"; }
		}

		/// <summary>
		/// The xml tag name for the monikers for this element.
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}

		/// <summary>
		/// The xml attribute name used to serialize monikers for the MonikerTagName element,
		/// to prevent collisions with elements serialized in the Childs section.
		/// For example, root element serialized as <ModelRoot/> and ModelRoot.Child serialized as 
		/// <Childs><ModelRoot .../></Childs> <!-- attribute name in moniker element -->.
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get { return string.Empty; }
		}

		/// <summary>
		/// Read the serialized instance into the domain model. This routine should read and return any nested children directly,
		/// but must leave the input such that the nested children have not yet been read.
		/// For example, after reading relationship from reader, reader should be positioned at first child of relationship
		/// element so that base can continue with remaining children.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being read, must be instance of registered serializer.</param>
		/// <param name="reader">Reader to read from.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
			{
				throw new ArgumentNullException("serializationContext");
			}
			Debug.Assert(element != null);
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}
			Debug.Assert(reader != null);
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			// Read properties from attributes
			ReadPropertiesFromAttributes(serializationContext, element, reader);

			// When reading attributes has already failed, the content is not examined and only the
			// final Skip runs, so the reader still leaves this element.
			if (!serializationContext.Result.Failed)
			{
				// An empty element such as <modelHasClass/> cannot hold the required ModelClass
				// child, so it is reported as a dangling relationship instead of being read.
				if (!reader.IsEmptyElement)
				{
					// Move next so that it is ready to read content
					SerializationUtilities.SkipToFirstChild(reader);
					// Expect the target role player
					ReadTargetRolePlayer(serializationContext, element, reader);

					// Once the target role player has been read, any further child elements go
					// through ReadElements first; whatever it leaves unread at an element node is
					// reported as unexpected and skipped, so the loop always advances or ends on
					// failure or end of file.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
					{
						// Handle elements - 'Content' group
						ReadElements(serializationContext, element, reader);
						
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
						{
							// Unexpected xml element
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							// Skipping the unexpected element is what guarantees progress; without
							// it the loop would revisit the same node forever, since the default
							// ReadElements consumes nothing.
							SerializationUtilities.Skip(reader);
						}
					}
				}
				else
				{
					// Relationship element without target
					RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, @"ModelHasClass");
				}
			}

			// Move out of element
			SerializationUtilities.Skip(reader);
		}


		/// <summary>
		/// Read the target role play element from Xml.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being read, must be instance of registered serializer.</param>
		/// <param name="reader">Reader to read from.</param>
		protected virtual void ReadTargetRolePlayer(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
			{
				throw new ArgumentNullException("serializationContext");
			}
			Debug.Assert(element != null);
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}
			Debug.Assert(reader != null);
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}

			ModelElement createdObject = null;
			DomainClassXmlSerializer targetSerializer = serializationContext.Directory.GetSerializer(ModelClass.DomainClassId);
			Debug.Assert(targetSerializer != null, "Cannot find serializer for ModelClass!");

			// Elements that the ModelClass serializer cannot create an instance from are reported
			// and skipped one by one until a creatable element is found, the reader leaves element
			// content, or the context records a failure.
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				// Create concrete element contained by the role
				createdObject = targetSerializer.TryCreateInstance(serializationContext, reader, element.Partition);

				if (createdObject != null)
				{
					// Link to parent
					DomainRoleInfo.SetRolePlayer(element as ElementLink, ModelHasClass.ClassDomainRoleId, createdObject);
					// Move to 'real' serializer
					DomainClassXmlSerializer realSerializer = serializationContext.Directory.GetSerializer(createdObject.GetDomainClass().Id);
					Debug.Assert(realSerializer != null, "Cannot find serializer for " + createdObject.GetDomainClass().Name + "!");

					// Read contained element
					realSerializer.Read(serializationContext, createdObject, reader);
					// Only the first element the ModelClass serializer can create becomes the
					// Class role player; the loop stops here so that any later elements are left
					// for the caller's loop in Read, which reports and skips them as unexpected.
					break;
				}
				else
				{
					// Handling xml element
					RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
					SerializationUtilities.Skip(reader);
				}
			}

			// A null createdObject here means no child element produced a ModelClass, so the link
			// has no target; this is reported as a dangling relationship, but reading is not
			// stopped by this method.
			if (createdObject == null)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, @"ModelHasClass");
			}
		}

		/// <summary>
		/// Read properties on instance from xml attributes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being read, must be instance of registered serializer.</param>
		/// <param name="reader">Reader to read from.</param>
		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Default implementation does nothing
		}

		/// <summary>
		/// Read any elements on instance from reader.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being read, must be instance of registered serializer.</param>
		/// <param name="reader">Reader to read from.</param>
		protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Default implementation does nothing
		}

		/// <summary>
		/// Attempt to create derived instance of relationship from xml.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take relationship information from.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <returns>Created instance, if serialized information matches, null otherwise.</returns>
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
			{
				throw new ArgumentNullException("serializationContext");
			}
			Debug.Assert(reader != null);
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			Debug.Assert(partition != null);
			if (partition == null)
			{
				throw new ArgumentNullException("partition");
			}

			return InternalTryCreateInstance(serializationContext, reader, partition, false);
		}

		/// <summary>
		/// Attempt to create an instance of a domain class derived from ModelHasClass.
		/// If the xml represents an base class instance, this will not create the instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take relationship information from.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <returns>Created instance, if serialized information matches, null otherwise.</returns>
		public override ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
			{
				throw new ArgumentNullException("serializationContext");
			}
			Debug.Assert(reader != null);
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			Debug.Assert(partition != null);
			if (partition == null)
			{
				throw new ArgumentNullException("partition");
			}

			return InternalTryCreateInstance(serializationContext, reader, partition, true) as ElementLink;
		}


		/// <summary>
		/// Helper to create instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take relationship information from.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <param name="derivedTypesOnly">true if instances of the base type cannot be created, false otherwise.</param>
		/// <returns>Created instance, if serialized information matches, null otherwise.</returns>
		private ModelElement InternalTryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition, bool derivedTypesOnly)
		{
			ModelElement createdElement = null;

			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTag = reader.LocalName;
				// The base tag "modelHasClass" is matched only when base instances are allowed;
				// TryCreateDerivedInstance passes derivedTypesOnly as true so that it creates
				// subclass links only and returns null for the base tag.
				if (!derivedTypesOnly && string.Compare(xmlTag, this.XmlTagName, StringComparison.CurrentCulture) == 0) // DNL
				{
					createdElement = CreateInstance(serializationContext, reader, partition); // DNL
				}
				else
				{
					// The derived tag table is built lazily on first use, because the serializer
					// directory and partition are only available once a read is in progress; it is
					// then kept for the life of this serializer.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClasses != null);

					DomainClassInfo domainClass = null;
					// A tag that matches neither the base tag nor any concrete subclass yields
					// null, which lets the caller try other serializers or report the element as
					// unexpected.
					if (derivedClasses.TryGetValue(xmlTag, out domainClass) && domainClass != null)
					{
						// The subclass's own serializer creates the instance, so it must derive
						// from ModelHasClassSerializer; any other serializer type makes this cast
						// null.
						ModelHasClassSerializer serializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelHasClassSerializer;
						Debug.Assert(serializer != null, "Cannot find serializer for " + domainClass.Name + "!");

						createdElement = serializer.CreateInstance(serializationContext, reader, partition); // DNL
					}
				}
			}

			return createdElement;
		}

		/// <summary>
		/// Create instance of ModelHasClass.
		/// If this is overridden, the parameter derivedSerializer can be used to determine whether or not the 
		/// serializer used to read from the element was derived from this serializer or not, and the serializer
		/// can make any appropriate changes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take relationship information from.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <returns>Created instance.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Both roles start as placeholders because neither end is known when the start tag is
			// seen; ReadTargetRolePlayer fills in the Class role later, and the Model role is left
			// for the caller to assign.
			return new ModelHasClass(partition, new RoleAssignment[] { RoleAssignment.CreatePlaceholderRoleAssignment( ModelHasClass.ModelDomainRoleId ), RoleAssignment.CreatePlaceholderRoleAssignment( ModelHasClass.ClassDomainRoleId ) });
		}

		/// <summary>
		/// Construct table mapping xml element {@link XmlTagName} to instances of {@link DomainClassInfo} to which it serializes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain data directory</param>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);
			derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo relationship = domainDataDirectory.GetDomainClass(ModelHasClass.DomainClassId);
			Debug.Assert(relationship != null, "Cannot find DomainClassInfo for ModelRoot!");

			// Iterate all sub classes, for abstract classes, we just intersetcted, for non-abstract ones, we get their serializer and XML tags/names
			ReadOnlyCollection<DomainClassInfo> allDescendant = relationship.AllDescendants;
			if (allDescendant != null)
			{
				foreach (DomainClassInfo child in allDescendant)
				{
					Type type = child.ImplementationClass;
					// Abstract subclasses are left out because no instance of them can be created,
					// so their tags must never map to a class.
					if (!type.IsAbstract)
					{
						DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(child.Id);
						if (serializer != null)
						{
							string tag = serializer.XmlTagName;
							// Subclasses whose serializer has no tag are left out, since an empty
							// name can never match an element's local name.
							if (!string.IsNullOrEmpty(tag))
							{
								// Each tag must map to exactly one subclass; in a release build a
								// duplicate tag makes Add throw ArgumentException.
								Debug.Assert(!derivedClasses.ContainsKey(tag));
								derivedClasses.Add(tag, child);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Attempt to create an instance of a moniker.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take relationship information from.</param>
		/// <param name="sourceRolePlayer">Source role play for this instance of the relationship.</param>
		/// <param name="relDomainClassId">DomainPropertyId for the relationship.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <returns>Created instance, if serialized information matches, null otherwise.</returns>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
			{
				throw new ArgumentNullException("serializationContext");
			}
			Debug.Assert(reader != null);
			if (reader == null)
			{
				throw new ArgumentNullException("reader");
			}
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null)
			{
				throw new ArgumentNullException("sourceRolePlayer");
			}
			Debug.Assert(partition != null);
			if (partition == null)
			{
				throw new ArgumentNullException("partition");
			}

			Moniker createdElement = null;

			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string xmlTag = reader.LocalName;
				// MonikerTagName is empty for this relationship, and an element's local name is
				// never empty, so this branch is not taken here; it is only reached through a
				// subclass that overrides MonikerTagName.
				if (string.Compare(xmlTag, this.MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					createdElement = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClassMonikers != null);

					DomainClassInfo domainClass = null;
					if (derivedClassMonikers.TryGetValue(xmlTag, out domainClass) && domainClass != null)
					{
						ModelHasClassSerializer serializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelHasClassSerializer;
						Debug.Assert(serializer != null, "Cannot find serializer for " + domainClass.Name + "!");

						createdElement = serializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}

			return createdElement;
		}

		/// <summary>
		/// Create instance of ModelHasClass based on moniker details.
		/// If this is overridden, the parameter derivedSerializer can be used to determine whether or not the 
		/// serializer used to read from the element was derived from this serializer or not, and the serializer
		/// can make any appropriate changes.
		/// Throws NotSupportedException if this relationship does not support serialization using monikers
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Reader to take moniker information from.</param>
		/// <param name="sourceRolePlayer">Source role play for this instance of the relationship.</param>
		/// <param name="relDomainClassId">DomainPropertyId for the relationship.</param>
		/// <param name="partition">Partition to create instance in.</param>
		/// <returns>Created moniker instance, or null if handled.</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// Links of this relationship are always embedded and are never referenced by moniker,
			// so creating one from a moniker is refused.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Construct table mapping xml element {@link XmlTagName} to instances of {@link DomainClassInfo} to which it serializes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain data directory</param>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);
			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);

			DomainClassInfo relationship = domainDataDirectory.GetDomainClass(ModelHasClass.DomainClassId);
			Debug.Assert(relationship != null, "Cannot find DomainClassInfo for ModelRoot!");

			// Iterate all sub classes, for abstract classes, we just intersetcted, for non-abstract ones, we get their serializer and XML tags/names
			ReadOnlyCollection<DomainClassInfo> allDescendant = relationship.AllDescendants;
			if (allDescendant != null)
			{
				foreach (DomainClassInfo child in allDescendant)
				{
					// Unlike the instance table, abstract subclasses are not filtered out here; a
					// subclass is only included if its serializer gives a non-empty moniker tag.
					DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(child.Id);
					if (serializer != null)
					{
						string tag = serializer.MonikerTagName;
						if (!string.IsNullOrEmpty(tag))
						{
							Debug.Assert(!derivedClassMonikers.ContainsKey(tag));
							derivedClassMonikers.Add(tag, child);
						}
					}
				}
			}
		}


		/// <summary>
		/// Write a moniker for the element
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being written.</param>
		/// <param name="writer">Writer storing serialized information.</param>
		/// <param name="sourceRolePlayer">Source role play for this instance of the relationship.</param>
		/// <param name="relSerializer">Reference to the relationship serializer that serializers this domain class</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			// Writing a moniker is not attempted; the failure is recorded in the serialization
			// context instead of throwing, so the caller can report it along with other messages.
			RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, @"ModelHasClass");
		}

		/// <summary>
		/// Write an instance of this relationship for the domain model element provided.
		/// Throws NotSupportedException if the method should never be called for some reason.
		/// </summary>
		/// <param name="serializationContext">Serialization context information used in serialization.</param>
		/// <param name="element">Element to serialize, must be an instance of a type handled by the serializer.</param>
		/// <param name="writer">Output device.</param>
		/// <param name="rootElementSettings">Settings for writing a root element</param>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			// This relationship is never written on its own; it is expected to be written as part
			// of its source element, so a direct Write call is refused.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Write the serialized instance.
		/// This routine should write the 'Attribute', 'Element' and 'EmbeddedRelationship' groups.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being written.</param>
		/// <param name="writer">Writer storing serialized information.</param>
		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Default implementations of Write<Properties>AsAttributes methods do nothing
		}

		/// <summary>
		/// Write the element group (as opposed to the attribute group) to xml.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element being written.</param>
		/// <param name="writer">Writer storing serialized information.</param>
		protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Default implementations of Write<Elements> method does nothing
		}

		/// <summary>
		/// Returns a unique qualified name for this element type.  Used to determine element ambiguity in a transaction log entry.
		/// By default returns the XmlTagName, but can be overridden to return any customized unique name for this element.
		/// </summary>
		/// <param name="directory">a cached directory</param>
		/// <param name="element">the element being serialized.</param>
		/// <returns>the qualified (extended) name</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
			{
				throw new ArgumentNullException("directory");
			}
			Debug.Assert(element != null);
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			ModelHasClass castedElement = element as ModelHasClass;
			Debug.Assert(castedElement != null, @"Expecting an instance of ModelHasClass!");
			// The qualified name is taken from the source Model element, so every ModelHasClass
			// link under one model shares that model's qualified name.
			ModelElement sourceObject = castedElement.Model;

			// If the source is deleted, this will return null and we return empty string.
			if (sourceObject != null)
			{
				DomainClassXmlSerializer serializer = directory.GetSerializer(sourceObject.GetDomainClass().Id);
				Debug.Assert(serializer != null, "Cannot find serializer for " + sourceObject.GetDomainClass().Name + "!");

				return serializer.CalculateQualifiedName(directory, sourceObject);
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the unique qualified name for this relationship element type
		/// Will be empty unless the containment relationship is monikerized which can be controlled by the relationship serializer.
		/// </summary>
		/// <param name="directory">a cached directory</param>
		/// <param name="element">the element being serialized.</param>
		/// <returns>the qualified (extended) name</returns>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
			{
				throw new ArgumentNullException("directory");
			}
			Debug.Assert(element != null);
			if (element == null)
			{
				throw new ArgumentNullException("element");
			}

			ModelHasClass castedElement = element as ModelHasClass;
			Debug.Assert(castedElement != null, @"Expecting an instance of ModelHasClass!");
			// The moniker qualifier is likewise taken from the source Model, so it is empty
			// whenever the link has no source.
			ModelElement sourceObject = castedElement.Model;

			// If the source is deleted, this will return null and we return empty string.
			if (sourceObject != null)
			{
				DomainClassXmlSerializer serializer = directory.GetSerializer(sourceObject.GetDomainClass().Id);
				Debug.Assert(serializer != null, "Cannot find serializer for " + sourceObject.GetDomainClass().Name + "!");

				return serializer.GetMonikerQualifier(directory, sourceObject);
			}
			return string.Empty;
		}
		#endregion
		
		#region Properties
		/// <summary>
		/// Returns false to indicate that the id of this element is not serialized.
		/// </summary>
		public override bool SerializesId
		{
			// Returning false means no id attribute is written for the link, so a link cannot be
			// found again by id across a save and reload.
			get { return false; }
		}

		/// <summary>
		/// Returns false (a tag string) if the element should be serialized using the short form (serialize as attribute instead of element).
		/// Returns true if the element serialized root element that wants to be serialized using the full form.
		/// </summary>
		public override bool UsesFullForm
		{
			// Returning false selects the short form for this relationship instead of the full
			// form.
			get { return false; }
		}
		#endregion
	}
}
