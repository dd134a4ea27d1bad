using System;
using System.Diagnostics;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Validation;
using Microsoft.VisualStudio.Modeling.Diagrams;
namespace Retina.Designer
{
	/// <summary>
	/// Serializer for ClassHasProperty
	/// </summary>
	[CLSCompliant(false)]
	public partial class ClassHasPropertySerializer : DomainRelationshipXmlSerializer
	{
		#region Constructor, Type, State

		/// <summary>
		/// Maps XML tag name to derived domain class. It is filled once on first need and never
		/// rebuilt.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClasses;
		/// <summary>
		/// Maps moniker tag name to derived domain class. It is filled once on first need and never
		/// rebuilt.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;

		/// <summary>
		/// Constructor
		/// </summary>
		public ClassHasPropertySerializer()
		{
		}

		/// <summary>
		/// Name of the Xml element that represents this instance in the serialized file
		/// </summary>
		public override string XmlTagName
		{
			// Keeps the debugger from stepping into this constant getter.
			[DebuggerStepThrough]
			get
			{
				// This tag is matched against the reader's local name when creating an instance
				// and is the key other serializers see for this type.
				return "classHasProperty";
			}
		}

		/// <summary>
		/// Name of the Xml element that represents this instance's moniker in the serialized file
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get
			{
				// No moniker element is defined for this link; see CreateMonikerInstance, which
				// refuses to build one.
				return String.Empty;
			}
		}

		/// <summary>
		/// Name of the Xml attribute that represents this instance's moniker in the serialized file
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get
			{
				return String.Empty;
			}
		}
		#endregion
		
		#region Read
		/// <summary>
		/// Commands the deserializer to read (load) an instance of ClassHasProperty
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the deserialization process</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model. All redundant information in this instance is replaced during the deserialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from</param>
		/// <remarks>First, the deserializer creates an instance of ClassHasProperty based on the information provided by the reader. Then, it replaces all redundant information in this instance with that provided by the element parameter. Note that this instance may be invalid as a domain relationship.</remarks>
		public override
		void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			#region Validate Parameters
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) throw new ArgumentNullException("reader");
			#endregion

			// read attributes for the element that represents a ModelElement
			ReadPropertiesFromAttributes(serializationContext, element, reader);

			#region Read serialized information for instances of ClassHasProperty
			// check if the element representing a ModelElement has child XML nodes
			if (!serializationContext.Result.Failed)
			{
				if (!reader.IsEmptyElement)
				{
					// Moves the reader onto the first child node, which must be the property
					// element, because ReadTargetRolePlayer expects to start on an element.
					SerializationUtilities.SkipToFirstChild(reader);
					
					// read the role player elements for this relationship
					ReadTargetRolePlayer(serializationContext, element, reader);

					// The target role player is consumed first. Anything left over is offered to
					// ReadElements, and whatever it leaves unread is reported and skipped. Each
					// pass therefore advances the reader, so the loop cannot spin on one node.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
					{
						ReadElements(serializationContext, element, reader);

						// ReadElements reads nothing here, so any child element after the target
						// reaches this branch and is reported as unexpected rather than silently
						// dropped.
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
						}
					}
				}
				else
				{
					// An empty element such as <classHasProperty/> has no child for the property
					// role, so the link would have no target. It is reported as dangling instead
					// of being read further.
					RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ClassHasProperty");
				}
			}
			#endregion

			// This final skip runs on every path, including failure and the dangling case, so the
			// reader always ends past this relationship's element and the caller can continue with
			// the next sibling.
			SerializationUtilities.Skip(reader);
		}
		
		
		/// <summary>
		/// Deserializes the <td>target</td> role player for ClassHasProperty. 
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the deserialization process</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model. All redundant information in this instance is replaced during the deserialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from</param>
		/// <remarks>The deserializer assumes that the reader is pointing to the beginning (outer-tag) of an XML fragment that represents a single instance of target when this method is called. When this method returns, the reader is pointing to the end (outer-tag) of this fragment. This code may replace the pointer to the target by an existing instance in the model store.</remarks>
		protected virtual void ReadTargetRolePlayer(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			#region Parameters
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) throw new ArgumentNullException("reader");
			#endregion
			
			ModelElement target = null;
			// The target role is typed ModelProperty, so its serializer decides which child
			// elements can be accepted.
			DomainClassXmlSerializer roleSerializer = serializationContext.Directory.GetSerializer(ModelProperty.DomainClassId);
			Debug.Assert(roleSerializer != null, "Cannot find serializer for ModelProperty!");
			// Children that the ModelProperty serializer cannot create from are reported and
			// skipped one by one, until the first one it accepts. Only that first accepted element
			// becomes the target; later ones are left for Read's loop.
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				target = roleSerializer.TryCreateInstance(serializationContext, reader, element.Partition);
				if (target != null)
				{
					#region Connect the target to the relationship
					// Note: In V1, we don't check that the target type actually participates in the source role. If
 					// an invalid assignment has been made, e.g., ElementGroupHasElements.Elements=ConnectionBuilder,
 					// the deserializer will still attempt to connect the instances. It is expected that on reload we 
 					// will get validation errors like 'invalid child found'.  
 					DomainRoleInfo.SetRolePlayer(element as ElementLink, ClassHasProperty.PropertyDomainRoleId, target);
 
 					// The serializer is looked up from the created element's actual domain class,
 					// not from ModelProperty. A derived property type is then read by its own
 					// serializer.
 					DomainClassXmlSerializer targetSerializer = serializationContext.Directory.GetSerializer(target.GetDomainClass().Id);
					Debug.Assert(targetSerializer != null, "Cannot find serializer for " + target.GetDomainClass().Name + "!");

					targetSerializer.Read(serializationContext, target, reader);
					#endregion

					// found the first instance of a target, exit loop
					break;
				}
				else
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
					SerializationUtilities.Skip(reader);
				}
			}
			
			// The target is still null when the loop ended on failure, end of file, a non-element
			// node, or after every candidate was skipped. All of these are reported the same way,
			// as a dangling relationship.
			if (target == null)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ClassHasProperty");
			}
		}
		
		/// <summary>
		/// Deserializes the properties of ClassHasProperty, stored as attributes on the XML element that represents an instance of ClassHasProperty
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the deserialization process</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model. All redundant information in this instance is replaced during the deserialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
		/// <remarks>The deserializer assumes that the reader is pointing to the beginning (outer-tag) of an XML fragment that represents an XML fragment that represents an attribute.</remarks>
		protected virtual void
		ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}

		/// <summary>
		/// Deserializes the elements of ClassHasProperty
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the deserialization process.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model. All redundant information in this instance is replaced during the deserialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
		/// <remarks>The deserializer assumes that the reader is pointing to the beginning (outer-tag) of an XML fragment that represents an element. When this method returns, the reader is pointing to the end (outer-tag) of this XML fragment.</remarks>
		protected virtual void
		ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}
		/// <summary>
		/// Attempts to create an instance of a ClassHasProperty from the XML. 
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
		/// <param name="partition">Partition to use if new element needs to be allocated</param>
		/// <returns>ClassHasProperty instance if new element was created, null otherwise</returns>
		/// <remarks>If the XML element represents an instance of this or derived type, it will return an element, or null otherwise. If parsing fails, returns null and sets the serialization context to an error state.<br/>This method assumes that the reader is pointing to the beginning (outer-tag) of the XML representation of an instance of this type.</remarks>
		public override
		ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			#region Validate Parameters
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) throw new ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (partition == null) throw new ArgumentNullException("partition");
			#endregion
			
 			// Allows this type's own tag as well as derived tags.
 			return InternalTryCreateInstance(serializationContext, reader, partition, false);
		}
		/// <summary>
		/// Attempts to create an instance of a ClassHasProperty of derived type, from the XML.
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
		/// <param name="partition">Partition to use if new element needs to be allocated</param>
		/// <returns>ElementLink instance if new element was created, null otherwise</returns>
		/// <remarks>If the XML element represents an instance of this or derived type, it will return an element, or null otherwise. If parsing fails, returns null and sets the serialization context to an error state.<br/>This method assumes that the reader is pointing to the beginning (outer-tag) of the XML representation of an instance of this type.</remarks>
		public override
		ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			#region Validate Parameters
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) throw new ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (partition == null) throw new ArgumentNullException("partition");
			#endregion
			
			// Only derived tags are accepted. The as-cast yields null if the created element is
			// not a link.
			return InternalTryCreateInstance(serializationContext, reader, partition, true) as ElementLink;
		}
		
		/// <summary>
		/// Attempts to create an instance of the ClassHasProperty specified by the type attribute of the XML element
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
		/// <param name="partition">Partition to use if new element needs to be allocated</param>
		/// <param name="derivedTypesOnly">Flag that indicates whether to deserialize only instances of other types (derived types)</param>
		/// <returns>ClassHasProperty instance if new element was created, null otherwise</returns>
		/// <remarks>If the XML element represents an instance of this or derived type, it will return an element, or null otherwise. If parsing fails, returns null and sets the serialization context to an error state.<br/>This method assumes that the reader is pointing to the beginning (outer-tag) of the XML representation of an instance of this type (or of an instance of of a derived type if derivedTypesOnly is true).</remarks>
		private ModelElement InternalTryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition, bool derivedTypesOnly)
		{
			ModelElement newElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				// Only the local name is compared. The namespace is not checked here.
				string localName = reader.LocalName;
				// The tag compare is culture-sensitive and case-sensitive. A tag that differs only
				// in case will not create this type directly; it falls through to the
				// derived-class table.
				if ((!derivedTypesOnly) && string.Compare(localName, this.XmlTagName, StringComparison.CurrentCulture) == 0)
				{
					newElement = CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The derived-class table is built lazily on first use and then kept for the
					// life of this serializer. It reflects the domain data directory of the first
					// partition seen.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);

					Debug.Assert(derivedClasses != null);
					DomainClassInfo derivedClass = null;
					// Returns null without reporting when the tag matches neither this type nor a
					// derived one. Callers decide whether an unknown tag is an error.
					if (derivedClasses.TryGetValue(localName, out derivedClass) && derivedClass != null)
					{
						ClassHasPropertySerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id) as ClassHasPropertySerializer;
						Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClass.Name + "!");
						
						// CreateInstance is called on the derived serializer, so the element
						// created has the derived type with its own placeholders.
						newElement = derivedSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			return newElement;
		}

		/// <summary>
		/// Creates an instance of the ElementLink implementation class
		/// </summary>
		/// <param name="serializationContext">Context information</param>
		/// <param name="reader">Xml reader</param>
		/// <param name="partition">Partition to use if new element needs to be allocated</param>
 		/// <returns>The newly created ElementLink</returns>
		protected override
		ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Both roles start as placeholders. The property role is filled by
			// ReadTargetRolePlayer, and the model class role is left for the caller that owns the
			// link.
			return new ClassHasProperty(partition,
				 new RoleAssignment[] {
					 RoleAssignment.CreatePlaceholderRoleAssignment(ClassHasProperty.ModelClassDomainRoleId),
 					 RoleAssignment.CreatePlaceholderRoleAssignment(ClassHasProperty.PropertyDomainRoleId)});
		}
		
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);

			// The comparer matches the culture-sensitive compare used against XmlTagName, so both
			// lookups treat a tag name the same way.
			derivedClasses = new Dictionary<string,DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo parentClass = domainDataDirectory.GetDomainClass(ClassHasProperty.DomainClassId);
			Debug.Assert(parentClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			// AllDescendants covers every level of derivation, not only direct subclasses.
			ReadOnlyCollection<DomainClassInfo> allDerivedClasses = parentClass.AllDescendants;
			if (allDerivedClasses != null)
			{
				foreach (DomainClassInfo derivedClass in allDerivedClasses)
				{
					// Some notes:
					// (1) We should not create instances of abstract types
					// (2) The class name does not have to be unique in our metadata but we should end up creating only
 					//     one instance of the associated subclass, as long as we get the di items right.
 					// (3) Every non-abstract class should definitely map to a serializer.
 					Type derivedType = derivedClass.ImplementationClass;
 					// Abstract descendants are left out because CreateInstance could not build
 					// them.
 					if (!derivedType.IsAbstract)
 					{
						DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
 						if (serializer != null)
 						{
							string xmlTagName = serializer.XmlTagName;
 							// Descendants whose serializer has no tag name cannot appear as
 							// elements, so they get no entry.
 							if (!string.IsNullOrEmpty(xmlTagName))
 							{
								// Two non-abstract descendants sharing one tag would make the
								// lookup ambiguous. Add throws on a duplicate key even when the
								// assert is compiled out.
								Debug.Assert(!derivedClasses.ContainsKey(xmlTagName));
								derivedClasses.Add(xmlTagName, derivedClass);
							}
						}
					}
				}
			}
		}
		#endregion
		
		#region Monikers (Long form)

 		/// <summary>
		/// Attempts to create an instance of a ClasshasProperty from the Xml moniker.
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="reader">An XmlReader object to deserialize information from.</param>
 		/// <param name="partition">Partition to use if new moniker needs to be allocated</param>
		/// <returns>An instance of a Moniker if successful, or null otherwise.</returns>
		/// <remarks>If the XML element represents an instance of this type, or of a type derived from this type, then it will return an instance of this type, or null otherwise. If parsing fails, returns null and sets the serialization context to an error state. This method assumes that the reader is pointing at the beginning (outer-tag) of the first xml represenation of an instance of this type (or of an instance of a derived type).</remarks>
		public override
		Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			#region Validate Parameters
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (reader == null) throw new ArgumentNullException("reader");
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new ArgumentNullException("sourceRolePlayer");
			Debug.Assert(partition != null);
			if (partition == null) throw new ArgumentNullException("partition");
			#endregion
			
			Moniker moniker = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string localName = reader.LocalName;
				// MonikerTagName is empty for this type, so the direct branch is taken only for an
				// element with an empty local name. Otherwise the derived moniker table decides.
				if (string.Compare(localName, this.MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					moniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// Built lazily and cached like the element table, but keyed by moniker tag
					// names.
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);

					Debug.Assert(derivedClassMonikers != null);
					DomainClassInfo derivedClass = null;
					if (derivedClassMonikers.TryGetValue(localName,	out derivedClass) && derivedClass != null)
					{
						ClassHasPropertySerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id) as ClassHasPropertySerializer;
						Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClass.Name + "!");

						moniker = derivedSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			return moniker;
		}

		/// <summary>
		/// Creates an instance of the Moniker implementation class
		/// </summary>
		/// <param name="serializationContext">Context information</param>
		/// <param name="reader">Xml reader</param>
		/// <param name="sourceRolePlayer">The element playing the source role in this relationship</param>
		/// <param name="relDomainClassId">domain class id of relationship</param>
 		/// <param name="partition">Partition to use if new moniker needs to be allocated</param>
 		/// <returns>The newly created Moniker</returns>
		protected override
		Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// Creating a moniker for this relationship is refused outright. Any path that reaches
			// here, including a derived serializer that does not override it, throws.
			throw new NotSupportedException();
		}
		
		///Constructs a lookup table for moniker tag names to DomainClassInfo
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);

			derivedClassMonikers = new Dictionary<string,DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo parentClass = domainDataDirectory.GetDomainClass(ClassHasProperty.DomainClassId);
			Debug.Assert(parentClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo>	allDerivedClasses = parentClass.AllDescendants;
			if (allDerivedClasses != null)
			{
				foreach (DomainClassInfo derivedClass in allDerivedClasses)
				{
 					DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
 					if (serializer != null)
 					{
 						string monikerTagName = serializer.MonikerTagName;
 						// Only descendants with a non-empty moniker tag are listed. With no such
 						// descendant the table stays empty and every lookup returns null.
 						if (!string.IsNullOrEmpty(monikerTagName))
						{
							// Add throws on a duplicate moniker tag even when the assert is
							// compiled out.
							Debug.Assert(!derivedClassMonikers.ContainsKey(monikerTagName));
							derivedClassMonikers.Add(monikerTagName, derivedClass);
 						}
 					}
 				}
 			}
		}

		#endregion

		#region Monikers (Short form)

		/// <summary>
 		/// Generates the appropriate moniker for the instance
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process</param>
		/// <param name="element">An element that represents an instance of ClasshasProperty in the domain model</param>
		/// <param name="writer">An XmlWriter object to serialize information to</param>
		/// <param name="sourceRolePlayer">The element playing the source role in this relationship</param>
		/// <param name="relSerializer">The serializer used to write out the moniker. If serializer writes parent element associated with tagName, should use this serializer for tagName</param>
		/// <remarks>
		/// Writes out a moniker to the caller specified relationship tag associated with tagName.
		/// This method is responsible for writing out any moniker or partial monikers that 
		/// correspond to element. e.g. this method may not write out any elements that belong to the
		/// partial moniker of the parent (see vsl:domainXmlMonikerWriteDomainClass), nor does it have to write
		/// out anything if the moniker is partial.
		/// </remarks>
		public override
		void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			// Instead of writing anything, a reference to this link is reported as an error
			// through the serialization context.
			RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, "ClassHasProperty");
		}

		#endregion

		#region DomainClassInfo

		/// <summary>
		/// Commands the serializer to write (save) an instance of an ClassHasProperty
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model</param>
		/// <param name="writer">An XmlWriter object to serialize information to.</param>
		/// <param name="rootElementSettings">Information about how an instance of this type is serialized as a root element.</param>
		/// <remarks>This method writes out a fragment of XML that represents an instance of a domain model element. A top-level domain model element will be written out as an XML element whose name is provided by the 'XmlTagName' method, in the XML namespace associated by with the model in which it resides. In addition, extra namespace definitions and an XML declaration are written out. If this element is not being written as a root element, then the QualifiledName and RootElementSettings properties of the (serializationContext does not have to returns nulls.</remarks>
		public override
		void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			// Saving the link directly throws. The write helpers below write nothing.
			throw new NotSupportedException();
		}
		
		/// <summary>
		/// Serializes the properties of ClassHasProperty as XML attributes on the element being written.
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model </param>
		/// <param name="writer">An XmlWriter object to serialize information to.</param>
		/// <remarks>This method may use the 'ShouldSerializeProperty' method to determine whether or not any given property should be written out.</remarks>
		protected virtual void
		WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}
		/// <summary>
		/// Serializes the elements of ClassHasProperty
		/// </summary>
		/// <param name="serializationContext">Tracks the context during the serialization process.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model</param>
		/// <param name="writer">An XmlWriter object to serialize information to.</param>
		protected virtual void
		WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}
		#endregion
		
		#region Utility Methods

		/// <summary>
		/// Calculates the fully qualified name of the instance suitable for serialization.
		/// </summary>
		/// <param name="directory">A DomainXmlSerializerDirectory object that contains serializers for all DomainXmlSerializable objects with Xml representation.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model</param>
		/// <remarks>Calculates the fully qualified name of the instance suitable for serialization.</remarks>
		/// <returns>Fully qualified name of the instance.</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			#region Validate Parameters
			Debug.Assert(directory != null);
			if (directory == null) throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null) throw new ArgumentNullException("element");
			#endregion
			
			ClassHasProperty instance = element as ClassHasProperty;
			Debug.Assert(instance != null, "Expecting an instance of ClassHasProperty!");
			// The link's names are borrowed from the model class that owns it. A link without that
			// role player gets an empty name.
			ModelElement sourceRolePlayer = instance.ModelClass;
			if (sourceRolePlayer != null)
			{
				DomainClassXmlSerializer  roleSerializer = directory.GetSerializer(sourceRolePlayer.GetDomainClass().Id);
				Debug.Assert(roleSerializer != null, "Cannot find serializer for " + sourceRolePlayer.GetDomainClass().Name + "!");
				return roleSerializer.CalculateQualifiedName(directory, sourceRolePlayer);
			}
			else
			{
				return string.Empty;
			}
		}
		/// <summary>
		/// Calculates the partial moniker of the instance suitable for serialization.
		/// </summary>
		/// <param name="directory">A DomainXmlSerializerDirectory object that contains serializers for all DomainXmlSerializable objects with Xml representation.</param>
		/// <param name="element">An element that represents an instance of ClassHasProperty in the domain model</param>
		/// <remarks>Calculates the partial moniker of the instance suitable for serialization</remarks>
		/// <returns>a string representing the partial moniker of the instance.</returns>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			#region Validate Parameters
			Debug.Assert(directory != null);
			if (directory == null) throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null) throw new ArgumentNullException("element");
			#endregion
			
			ClassHasProperty instance = element as ClassHasProperty;
			Debug.Assert(instance != null, "Expecting an instance of ClassHasProperty!");
			// As in CalculateQualifiedName, the qualifier comes from the model class role player,
			// or is empty when it is missing.
			ModelElement sourceRolePlayer = instance.ModelClass;
			if (sourceRolePlayer != null)
			{
				DomainClassXmlSerializer roleSerializer = directory.GetSerializer(sourceRolePlayer.GetDomainClass().Id);
				Debug.Assert(roleSerializer != null, "Cannot find serializer for " + sourceRolePlayer.GetDomainClass().Name + "!");
				return roleSerializer.GetMonikerQualifier(directory, sourceRolePlayer);
			}
			else
			{
				return string.Empty;
			}
		}

		#endregion 
		#region Constants
		#region SerializesId
		/// <summary>
		/// Determines if this serializer is able to serialize and deserialize an element's ID.
		/// </summary>
		public override bool SerializesId
		{
			// No id attribute is read or written for this link, so the link gets no saved identity
			// of its own.
			get { return false; }
		}
		#endregion
		#region UsesFullForm
		/// <summary>
		/// Indicates that all instances should be serialized in the full form.
		/// </summary>
		public override bool UsesFullForm
		{
			// False selects the short form, in which the link's own element is not written around
			// the property element.
			get { return false; }
		}
		#endregion
		#endregion
	}
}
