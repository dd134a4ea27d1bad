/*
 * Reads and writes ModelClass elements of a Visual Studio DSL Tools model as XML, covering their
 * attributes, their owned properties and three kinds of outgoing relationship. Read takes the
 * scalar attributes from the start tag and then walks the wrapper elements targets, properties,
 * manyToManyTargets and oneToOneTarget. It hands each child to the serializer that the
 * SerializationContext directory returns for that child's domain class. Write emits the same shape
 * in that order and leaves out attributes that hold their default text. TryCreateInstance and
 * TryCreateMonikerInstance use two tag-to-class tables, built lazily and then kept on this
 * serializer instance, to tell whether the current tag belongs to ModelClass or a descendant.
 * References are written as modelClassMoniker elements, and their names are built by asking the
 * serializer of the owning Model.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Diagrams;


namespace Retina.Designer
{
	/// <summary>
	/// Serializer for ModelClass.
	/// </summary>
	public class ModelClassSerializer : ModelElementWithAccessSerializer
	{
		/// <summary>
		/// Element derived types map, sorted by derived element type name.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClasses;

		/// <summary>
		/// Moniker derived types map, sorted by derived element type name.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;


		/// <summary>
		/// Returns the XML tag name of the element being serialized.
		/// </summary>
		public override string XmlTagName
		{
			// TryCreateInstance compares the current tag against this value, Write opens the
			// element with it, and descendants' serializers add their own values to the
			// derived-class lookup table.
			[global::System.Diagnostics.DebuggerStepThrough]
			get { return "modelClass"; }
		}
		
		/// <summary>
		/// Returns the XML tag name of the referenced element being serialized.
		/// </summary>
		public override string MonikerTagName
		{
			// TryCreateMonikerInstance matches incoming reference elements against this name, and
			// WriteMoniker emits it as the reference element's tag.
			[global::System.Diagnostics.DebuggerStepThrough]
			get { return "modelClassMoniker"; }
		}
		
		/// <summary>
		/// Returns the XML attribute name of the referenced element being serialized.
		/// </summary>
		public override string MonikerAttributeName
		{
			// CreateMonikerInstance reads the reference string from this attribute and
			// WriteMoniker writes it there, so both sides must agree on it for a saved reference
			// to load again.
			[global::System.Diagnostics.DebuggerStepThrough]
			get { return "name"; }
		}

		/// <summary>
		/// Reads properties, nested elements and references from an Xml element.
		/// </summary>
		public override void Read(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlReader reader)
		{
			// Each argument is asserted for debug builds and also checked with a thrown
			// ArgumentNullException, so a null argument fails in release builds as well.
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");

			// Attributes are read while the reader still sits on the start tag, because
			// GetAttribute only sees the current element. Moving into the children first would
			// lose them.
			ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed)
			{
				// A self-closing modelClass element has no content, so the reader is left on it
				// and only the final Skip moves past it.
				if (!reader.IsEmptyElement)
				{
					// SkipToFirstChild moves the reader onto the first child element, which is the
					// position ReadElements and the relation readers expect.
					Microsoft.VisualStudio.Modeling.SerializationUtilities.SkipToFirstChild(reader);
					// The loop ends on the closing tag, end of file or a failed result. A text
					// node or any other non-element node also ends it.
					while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
					{
						// Each pass lets ReadElements consume every child it recognises. It
						// returns with the reader on the first child it does not handle.
						ReadElements(serializationContext, element, reader);
						// An element still under the reader at this point was not taken by
						// ReadElements. It is therefore unknown to this class.
						if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
						{
							// The unknown element is reported rather than treated as fatal.
							// Skipping it is what lets the loop make progress, since otherwise the
							// same element would be offered to ReadElements again without end.
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
					}
				}
			}
			// This runs on every path, including after a failure, and moves the reader past this
			// modelClass element so the caller continues at its next sibling.
			Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
		}
		
		/// <summary> Reads the attributes in the serialization format. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The instance of the domain element on which the properties are to be set.</param>
		/// <param name="reader">Provides methods to read the serialization format.</param>
		protected override void ReadPropertiesFromAttributes(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlReader reader)
		{
			// Base attributes are handled first, and then the ModelClass attributes are read one
			// by one below.
			base.ReadPropertiesFromAttributes(serializationContext, element, reader);

			// The rest of this method expects a ModelClass; the cast is only asserted in debug
			// builds.
			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass");

			// Every attribute block follows the same rules: it is skipped once the result has
			// failed, an absent attribute (GetAttribute returns null) leaves the property at the
			// value the element already holds, and a present one is unescaped and converted. A
			// value that does not convert is reported through IgnoredPropertyValue with the raw
			// text and the target type, and reading then goes on with the next attribute.
			if (!serializationContext.Result.Failed)
			{
				// Text properties such as this one are converted with TryGetValue<string>, so any
				// text is accepted. An empty attribute value is still assigned.
				string xmlString = reader.GetAttribute("selectorFieldName");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.SelectorFieldName = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "selectorFieldName", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("selectorFieldValue");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.SelectorFieldValue = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "selectorFieldValue", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// tableName is read the same way as the selector attributes. When Write gets an
				// empty or null value, it drops the attribute, so after a save and load such a
				// property keeps whatever value a new element starts with.
				string xmlString = reader.GetAttribute("tableName");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.TableName = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "tableName", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// versionControl is parsed into the EntityVersionControl enumeration. Text that
				// names no member is reported and ignored, so the property keeps its prior value.
				string xmlString = reader.GetAttribute("versionControl");
				if (xmlString != null)
				{
					global::Retina.Designer.EntityVersionControl propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.EntityVersionControl>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.VersionControl = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "versionControl", typeof(global::Retina.Designer.EntityVersionControl), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// useAutoImport is parsed as a Boolean. Write omits it when the value is "true",
				// so a file without this attribute leaves the property at its initial value.
				string xmlString = reader.GetAttribute("useAutoImport");
				if (xmlString != null)
				{
					global::System.Boolean propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.UseAutoImport = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useAutoImport", typeof(global::System.Boolean), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("baseClassName");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.BaseClassName = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "baseClassName", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// implementINotifyPropertyChanged, useGenericRelations and
				// implementINotifyPropertyChanging all use InheritableBoolean. Write leaves each
				// of them out while it holds "Inherit".
				string xmlString = reader.GetAttribute("implementINotifyPropertyChanged");
				if (xmlString != null)
				{
					global::Retina.Designer.InheritableBoolean propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.InheritableBoolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.ImplementINotifyPropertyChanged = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "implementINotifyPropertyChanged", typeof(global::Retina.Designer.InheritableBoolean), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("useGenericRelations");
				if (xmlString != null)
				{
					global::Retina.Designer.InheritableBoolean propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.InheritableBoolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.UseGenericRelations = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useGenericRelations", typeof(global::Retina.Designer.InheritableBoolean), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("implementINotifyPropertyChanging");
				if (xmlString != null)
				{
					global::Retina.Designer.InheritableBoolean propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.InheritableBoolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.ImplementINotifyPropertyChanging = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "implementINotifyPropertyChanging", typeof(global::Retina.Designer.InheritableBoolean), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// inheritance is parsed into EntityInheritance. Write omits it while it is "None",
				// so an absent attribute is the common case for classes with no inheritance set.
				string xmlString = reader.GetAttribute("inheritance");
				if (xmlString != null)
				{
					global::Retina.Designer.EntityInheritance propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.EntityInheritance>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.Inheritance = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "inheritance", typeof(global::Retina.Designer.EntityInheritance), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// versionControlFields is stored as one unparsed string. Any internal structure it
				// has is not checked here.
				string xmlString = reader.GetAttribute("versionControlFields");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.VersionControlFields = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "versionControlFields", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("entityFactory");
				if (xmlString != null)
				{
					string propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.EntityFactory = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "entityFactory", typeof(global::System.String), xmlString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				// persistencePolicy is parsed into the PersistencePolicy enumeration and, like
				// versionControl, is written only when it is not "None" or when optional defaults
				// are requested.
				string xmlString = reader.GetAttribute("persistencePolicy");
				if (xmlString != null)
				{
					global::Retina.Designer.PersistencePolicy propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::Retina.Designer.PersistencePolicy>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.PersistencePolicy = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "persistencePolicy", typeof(global::Retina.Designer.PersistencePolicy), xmlString);
					}
				}
			}
			// isAbstract is the last attribute read. Write omits it while it is "false", so only
			// abstract classes normally carry it.
			if (!serializationContext.Result.Failed)
			{
				string xmlString = reader.GetAttribute("isAbstract");
				if (xmlString != null)
				{
					global::System.Boolean propValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<global::System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(xmlString), out propValue))
					{
						instanceElement.IsAbstract = propValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isAbstract", typeof(global::System.Boolean), xmlString);
					}
				}
			}
		}
		
		/// <summary> Reads the element in the serialization format. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The instance of the domain element on which the child is to be set.</param>
		/// <param name="reader">Provides methods to read the serialization format.</param>
		protected override void ReadElements(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlReader reader)
		{
			// The base reads first, and this override picks up with the reader wherever the base
			// leaves it.
			base.ReadElements(serializationContext,element,reader);

			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass!");

			// ModelClass children are only looked for while the reader is on an element. A closing
			// tag or a failed result leaves the reader untouched, and Read's loop ends.
			if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
				ReadChildElements(serializationContext, instanceElement, reader);
		}

		/// <summary>
		/// Consumes any run of the four known wrapper elements, in any order and with repeats
		/// allowed. It returns on the first other tag, so Read can report that tag as unexpected.
		/// </summary>
		private static void ReadChildElements(SerializationContext serializationContext, ModelClass element, System.Xml.XmlReader reader)
		{
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				// Tag names are matched case-sensitively by the switch. For example, a wrapper
				// spelled Targets falls to the default branch.
				switch(reader.LocalName)
				{
					case "targets":
						// An empty wrapper such as a self-closing targets element holds no links,
						// so it is just stepped over.
						if (reader.IsEmptyElement)
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						else
						{
							// Entering the wrapper puts the reader on its first link element. The
							// relation reader loops until it reaches the wrapper's closing tag,
							// and the following Skip moves past that closing tag.
							Microsoft.VisualStudio.Modeling.SerializationUtilities.SkipToFirstChild(reader);
							ReadManyToOneRelationInstances(serializationContext, element, reader);
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						break;
					case "properties":
						if (reader.IsEmptyElement)
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						else
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.SkipToFirstChild(reader);
							// The properties wrapper holds the class's owned ModelProperty
							// elements, read by ReadClassHasPropertyInstances, which expects the
							// short form.
							ReadClassHasPropertyInstances(serializationContext, element, reader);
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						break;
					case "manyToManyTargets":
						if (reader.IsEmptyElement)
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						else
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.SkipToFirstChild(reader);
							// manyToManyTargets is handled exactly like targets but creates
							// ManyToManyRelation links.
							ReadManyToManyRelationInstances(serializationContext, element, reader);
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						break;
					case "oneToOneTarget":
						if (reader.IsEmptyElement)
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						else
						{
							Microsoft.VisualStudio.Modeling.SerializationUtilities.SkipToFirstChild(reader);
							// oneToOneTarget holds at most one link. ReadOneToOneRelationInstance
							// reads only the first usable child.
							ReadOneToOneRelationInstance(serializationContext, element, reader);
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
						break;
					default:
						// Returning instead of skipping leaves the unknown element under the
						// reader, so the caller decides how to report it.
						return;
				}
			}
		}

		/// <summary>
		/// Reads each child of targets as a ManyToOneRelation whose source is this ModelClass. It
		/// accepts the full relationship element, or as a fallback a bare ModelClass moniker, and
		/// it skips anything else.
		/// </summary>
		private static void ReadManyToOneRelationInstances(SerializationContext serializationContext, ModelClass element, System.Xml.XmlReader reader)
		{
			while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				// The ManyToOneRelation serializer is looked up once per child. Its
				// TryCreateInstance also recognises tags of derived relation classes.
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(global::Retina.Designer.ManyToOneRelation.DomainClassId);
				global::System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for ManyToOneRelation!");
				// A null result means the current tag is not a ManyToOneRelation element. In that
				// case the code below tries the moniker form.
				global::Retina.Designer.ManyToOneRelation newElement = serializer.TryCreateInstance(serializationContext, reader, element.Partition) as global::Retina.Designer.ManyToOneRelation;
				if (newElement != null)
				{
					// The link's source role is bound to this ModelClass before the child
					// serializer reads the rest of the link element.
					DomainRoleInfo.SetRolePlayer(newElement, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId, element);
					// The serializer is chosen from the created link's actual domain class, so a
					// derived relation type is read by its own serializer.
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(newElement.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+newElement.GetDomainClass().Name+"!");
					childSerializer.Read(serializationContext, newElement, reader);
				}
				else
				{
					// Fallback: the child may be just a reference to a target ModelClass, with no
					// relationship element around it.
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializerForTach_ManyToOneRelation = serializationContext.Directory.GetSerializer(global::Retina.Designer.ModelClass.DomainClassId);
					global::System.Diagnostics.Debug.Assert(serializerForTach_ManyToOneRelation != null, "Cannot find serializer for ModelClass!");
					// The moniker is resolved against this class as source and in the context of
					// ManyToOneRelation. That context lets the relationship serializer build the
					// reference.
					Microsoft.VisualStudio.Modeling.Moniker reference = serializerForTach_ManyToOneRelation.TryCreateMonikerInstance(serializationContext, reader, element, global::Retina.Designer.ManyToOneRelation.DomainClassId, element.Partition);
					if (reference != null)
					{
						// The short form is accepted but reported, and a link with the moniker as
						// its target is then created. The moniker is only a reference here, not a
						// loaded element.
						RetinaDesignerSerializationBehaviorSerializationMessages.ExpectingFullFormRelationship(serializationContext, reader, typeof(ManyToOneRelation));
						// Process as if it were a well-formed relationship.
						new global::Retina.Designer.ManyToOneRelation(
						element.Partition, new RoleAssignment[] { new RoleAssignment(global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId, element), new RoleAssignment(global::Retina.Designer.ManyToOneRelation.TargetDomainRoleId, reference) }
						);
						// The moniker element is stepped over here; in this branch nothing else
						// moves the reader off it.
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
					else
					{
						// A child that is neither a link nor a moniker is dropped without any
						// message.
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		/// <summary>
		/// Reads the class's owned properties. The expected form is a bare ModelProperty element,
		/// and the full ClassHasProperty link element is the fallback.
		/// </summary>
		private static void ReadClassHasPropertyInstances(SerializationContext serializationContext, ModelClass element, System.Xml.XmlReader reader)
		{
			while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(global::Retina.Designer.ModelProperty.DomainClassId);
				global::System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for ModelProperty!");
				// TryCreateInstance returns null when the child is not a ModelProperty (or
				// descendant) tag. In that case the full relationship form is tried next.
				global::Retina.Designer.ModelProperty newElement = serializer.TryCreateInstance(serializationContext, reader, element.Partition) as global::Retina.Designer.ModelProperty;
				if (newElement != null)
				{
					// Adding to Properties creates the embedding ClassHasProperty link, which
					// makes this class the property's owner before the property's own content is
					// read.
					element.Properties.Add(newElement);
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(newElement.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+newElement.GetDomainClass().Name+"!");
					childSerializer.Read(serializationContext, newElement, reader);
				}
				else
				{
					System.Type n_ClassHasProperty = typeof(global::Retina.Designer.ClassHasProperty);
					// A full relationship element is handled by the ClassHasProperty relationship
					// serializer, which can also create derived link types.
					Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer relSerializer = serializationContext.Directory.GetSerializer(global::Retina.Designer.ClassHasProperty.DomainClassId) as Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer;
					global::System.Diagnostics.Debug.Assert(relSerializer != null, "Cannot find serializer for ClassHasProperty!");
					global::Retina.Designer.ClassHasProperty newRel = relSerializer.TryCreateInstance(serializationContext, reader, element.Partition) as global::Retina.Designer.ClassHasProperty;
					if (newRel != null)
					{
						// A link of exactly ClassHasProperty type was expected in short form,
						// because WriteChildElements writes such links as bare ModelProperty
						// elements. The message is only a warning, and the link is still read.
						// Derived link types are expected in full form and raise no message.
						if (newRel.GetType() == n_ClassHasProperty)
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.ExpectingShortFormRelationship(serializationContext, reader, typeof(ClassHasProperty));
						}
						// The ModelClass role of the new link is set to this class, and the link's
						// serializer then fills in the rest from the element.
						DomainRoleInfo.SetRolePlayer(newRel, global::Retina.Designer.ClassHasProperty.ModelClassDomainRoleId, element);
						Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(newRel.GetDomainClass().Id);
						global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+newRel.GetDomainClass().Name+"!");
						childSerializer.Read(serializationContext, newRel, reader);
					}
					else
					{
						// A child that is neither a ModelProperty nor a ClassHasProperty link is
						// skipped without any message.
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		/// <summary>
		/// Reads each child of manyToManyTargets in the same way ReadManyToOneRelationInstances
		/// reads targets, creating ManyToManyRelation links with this class as source.
		/// </summary>
		private static void ReadManyToManyRelationInstances(SerializationContext serializationContext, ModelClass element, System.Xml.XmlReader reader)
		{
			while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(global::Retina.Designer.ManyToManyRelation.DomainClassId);
				global::System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for ManyToManyRelation!");
				global::Retina.Designer.ManyToManyRelation newElement = serializer.TryCreateInstance(serializationContext, reader, element.Partition) as global::Retina.Designer.ManyToManyRelation;
				if (newElement != null)
				{
					DomainRoleInfo.SetRolePlayer(newElement, global::Retina.Designer.ManyToManyRelation.SourceDomainRoleId, element);
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(newElement.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+newElement.GetDomainClass().Name+"!");
					childSerializer.Read(serializationContext, newElement, reader);
				}
				else
				{
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializerForTach_ManyToManyRelation = serializationContext.Directory.GetSerializer(global::Retina.Designer.ModelClass.DomainClassId);
					global::System.Diagnostics.Debug.Assert(serializerForTach_ManyToManyRelation != null, "Cannot find serializer for ModelClass!");
					Microsoft.VisualStudio.Modeling.Moniker reference = serializerForTach_ManyToManyRelation.TryCreateMonikerInstance(serializationContext, reader, element, global::Retina.Designer.ManyToManyRelation.DomainClassId, element.Partition);
					if (reference != null)
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.ExpectingFullFormRelationship(serializationContext, reader, typeof(ManyToManyRelation));
						// Process as if it were a well-formed relationship.
						new global::Retina.Designer.ManyToManyRelation(
						element.Partition, new RoleAssignment[] { new RoleAssignment(global::Retina.Designer.ManyToManyRelation.SourceDomainRoleId, element), new RoleAssignment(global::Retina.Designer.ManyToManyRelation.TargetDomainRoleId, reference) }
						);
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
					else
					{
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		/// <summary>
		/// Reads at most one OneToOneRelation for this class, from either the full link element or
		/// a bare ModelClass moniker.
		/// </summary>
		private static void ReadOneToOneRelationInstance(SerializationContext serializationContext, ModelClass element, System.Xml.XmlReader reader)
		{
			// When this class already is the source of a OneToOneRelation, the current child is
			// skipped and no second link is made.
			if (DomainRoleInfo.GetElementLinks<OneToOneRelation>(element, OneToOneRelation.SourceDomainRoleId).Count > 0)
			{
				Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
				return;
			}
			while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(global::Retina.Designer.OneToOneRelation.DomainClassId);
				global::System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for OneToOneRelation!");
				global::Retina.Designer.OneToOneRelation newElement = serializer.TryCreateInstance(serializationContext, reader, element.Partition) as global::Retina.Designer.OneToOneRelation;
				if (newElement != null)
				{
					DomainRoleInfo.SetRolePlayer(newElement, global::Retina.Designer.OneToOneRelation.SourceDomainRoleId, element);
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(newElement.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+newElement.GetDomainClass().Name+"!");
					childSerializer.Read(serializationContext, newElement, reader);
					// The loop stops after the first link is read, so any later children of
					// oneToOneTarget are not turned into links here.
					break;
				}
				else
				{
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializerForTach_OneToOneRelation = serializationContext.Directory.GetSerializer(global::Retina.Designer.ModelClass.DomainClassId);
					global::System.Diagnostics.Debug.Assert(serializerForTach_OneToOneRelation != null, "Cannot find serializer for ModelClass!");
					Microsoft.VisualStudio.Modeling.Moniker reference = serializerForTach_OneToOneRelation.TryCreateMonikerInstance(serializationContext, reader, element, global::Retina.Designer.OneToOneRelation.DomainClassId, element.Partition);
					if (reference != null)
					{
						// As with the other relations, a bare moniker is reported and then treated
						// as a full link whose target is the referenced class.
						RetinaDesignerSerializationBehaviorSerializationMessages.ExpectingFullFormRelationship(serializationContext, reader, typeof(OneToOneRelation));
						// Process as if it were a well-formed relationship.
						new global::Retina.Designer.OneToOneRelation(
						element.Partition, new RoleAssignment[] { new RoleAssignment(global::Retina.Designer.OneToOneRelation.SourceDomainRoleId, element), new RoleAssignment(global::Retina.Designer.OneToOneRelation.TargetDomainRoleId, reference) }
						);
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						// The loop also stops after the moniker form, so a single link is created
						// on either path.
						break;
					}
					else
					{
						// Unrecognised children are skipped, and the loop keeps looking for a
						// usable one.
						Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		
		/// <summary> Returns a new instance of the element. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="reader">XmlReader containing serialization information for the instance.</param>
		/// <param name="partition">Partition into which the element should be placed.</param>
		public override ModelElement TryCreateInstance(
			SerializationContext serializationContext,
			System.Xml.XmlReader reader,
			Partition partition)
		{
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");
			global::System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new global::System.ArgumentNullException("partition");

			ModelElement element = null;
			// No element is created when the result has already failed, at end of file, or when
			// the reader is not on an element. The method then returns null.
			if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				string localName = reader.LocalName;
				// An exact, case-sensitive match against "modelClass" creates a plain ModelClass.
				// Any other tag is checked against the descendants table.
				if (string.Compare(localName, XmlTagName, global::System.StringComparison.CurrentCulture) == 0)
				{
					element = CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The descendants table is built on the first tag that does not match, from
					// the partition passed in that call. It is then kept in derivedClasses for all
					// later calls on this serializer instance.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					global::System.Diagnostics.Debug.Assert(derivedClasses != null);

					DomainClassInfo domainClass = null;
					// A tag missing from the table leaves element null. For example, a
					// modelProperty tag under targets returns null here, and the caller then tries
					// its next form.
					if (derivedClasses.TryGetValue(localName, out domainClass) && domainClass != null)
					{
						// The matched descendant's own serializer is asked for CreateInstance
						// directly, so the tag is not matched a second time.
						ModelClassSerializer lookupSerializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelClassSerializer;
						global::System.Diagnostics.Debug.Assert(lookupSerializer != null, "Cannot find serializer for "+domainClass.Name+"!");
						element = lookupSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			// Null signals "not a ModelClass element" rather than an error. Callers such as the
			// relation readers rely on that to choose the next form to try.
			return element;
		}

		/// <summary> Creates a new instance of the element. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="reader">XmlReader containing serialization information for the instance.</param>
		/// <param name="partition">Partition into which the element should be placed.</param>
		protected override ModelElement CreateInstance(
			SerializationContext serializationContext,
			System.Xml.XmlReader reader,
			Partition partition)
		{
			// The reader is not used here; the new element starts empty, and Read fills its
			// attributes and children afterwards.
			return new ModelClass(partition);
		}

		/// <summary>
		/// Fills derivedClasses with one entry per concrete descendant of ModelClass, keyed by that
		/// descendant serializer's XML tag.
		/// </summary>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			global::System.Diagnostics.Debug.Assert(derivedClasses == null);
			// The key comparer uses the current culture, matching the comparison TryCreateInstance
			// uses for the base tag.
			derivedClasses = new Dictionary<string, DomainClassInfo>(global::System.StringComparer.CurrentCulture);
			DomainClassInfo rootDomainClass = domainDataDirectory.GetDomainClass(global::Retina.Designer.ModelClass.DomainClassId);
			global::System.Diagnostics.Debug.Assert(rootDomainClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Modeling.DomainClassInfo> descendants = rootDomainClass.AllDescendants;
			if (descendants != null)
			{
				foreach (DomainClassInfo derivedClass in descendants)
				{
					Type derivedClassType = derivedClass.ImplementationClass;
					// Abstract descendants are left out, since CreateInstance would have to build
					// an instance of them.
					if (!derivedClassType.IsAbstract)
					{
						Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
						// Descendants with no registered serializer, or with a null or empty tag,
						// get no entry. Their elements therefore make TryCreateInstance return
						// null.
						if (serializer != null)
						{
							string derivedXmlTagName = serializer.XmlTagName;
							if (!string.IsNullOrEmpty(derivedXmlTagName))
							{
								// Two descendants with the same tag trip the debug assert.
								// Dictionary.Add then throws ArgumentException in any build.
								global::System.Diagnostics.Debug.Assert(!derivedClasses.ContainsKey(derivedXmlTagName));
								derivedClasses.Add(derivedXmlTagName, derivedClass);
							}
						}
					}
				}
			}
		}

		/// <summary> Create a moniker instance for the element. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="reader">XmlReader containing serialization information for the Moniker instance.</param>
		/// <param name="sourceRolePlayer">Source endpoint of the relationship for which the Moniker represents the Target.</param>
		/// <param name="relDomainClassId">Id for the Domain Class for the containing relationship.</param>
		/// <param name="partition">Partition into which the Moniker is to be placed.</param>
		public override Microsoft.VisualStudio.Modeling.Moniker TryCreateMonikerInstance(
			SerializationContext serializationContext,
			System.Xml.XmlReader reader,
			ModelElement sourceRolePlayer,
			global::System.Guid relDomainClassId,
			Partition partition)
		{
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");
			global::System.Diagnostics.Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new global::System.ArgumentNullException("sourceRolePlayer");
			global::System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new global::System.ArgumentNullException("partition");

			Microsoft.VisualStudio.Modeling.Moniker moniker = null;
			if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == System.Xml.XmlNodeType.Element))
			{
				string localName = reader.LocalName;
				// An exact match on "modelClassMoniker" builds the moniker here. Other tags are
				// looked up among descendants' moniker tags.
				if (string.Compare(localName, MonikerTagName, global::System.StringComparison.CurrentCulture) == 0)
				{
					moniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// The moniker table is built lazily on the first tag that does not match, just
					// like the element table, and is then kept for later calls.
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					global::System.Diagnostics.Debug.Assert(derivedClassMonikers != null);

					DomainClassInfo domainClass = null;
					// A tag that no descendant claims leaves moniker null, which tells the
					// relation readers that the child is no reference either.
					if (derivedClassMonikers.TryGetValue(localName, out domainClass) && domainClass != null)
					{
						ModelClassSerializer lookupSerializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelClassSerializer;
						global::System.Diagnostics.Debug.Assert(lookupSerializer != null, "Cannot find serializer for "+domainClass.Name+"!");
						moniker = lookupSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			// The moniker is only a reference to be resolved later, not the target element itself.
			return moniker;
		}
		
		/// <summary> Create a moniker instance for the element. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="reader">XmlReader containing serialization information for the Moniker instance.</param>
		/// <param name="sourceRolePlayer">Source endpoint of the relationship for which the Moniker represents the Target.</param>
		/// <param name="relDomainClassId">Id for the Domain Class for the containing relationship.</param>
		/// <param name="partition">Partition into which the Moniker is to be placed.</param>
		protected override Microsoft.VisualStudio.Modeling.Moniker CreateMonikerInstance(
			SerializationContext serializationContext,
			System.Xml.XmlReader reader,
			ModelElement sourceRolePlayer,
			global::System.Guid relDomainClassId,
			Partition partition)
		{
			// The reference text comes from the name attribute. An empty result is reported as a
			// missing moniker, and null is returned so the caller skips the element.
			string monikerString = Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(reader.GetAttribute(MonikerAttributeName));
			if (string.IsNullOrEmpty(monikerString))
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, MonikerAttributeName);
				return null;
			}
			else
			{
				// The relationship's serializer turns the text into a Moniker for a ModelClass
				// target, because only it knows how references are written for that relationship.
				Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer relSerializer = serializationContext.Directory.GetSerializer(relDomainClassId) as Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer;
				global::System.Diagnostics.Debug.Assert(relSerializer != null, "Cannot find serializer for DomainRelationship with Id "+relDomainClassId+"!");
				Microsoft.VisualStudio.Modeling.Moniker moniker = relSerializer.MonikerizeReference(serializationContext, sourceRolePlayer, global::Retina.Designer.ModelClass.DomainClassId, monikerString, partition.Store);
				// The moniker is given the file location and, when the reader tracks positions,
				// the line and column of the reference element.
				moniker.Location = serializationContext.Location;
				System.Xml.IXmlLineInfo lineInfo = reader as System.Xml.IXmlLineInfo;
				if (lineInfo != null)
				{
					moniker.Line = lineInfo.LineNumber;
					moniker.Column = lineInfo.LinePosition;
				}
				return moniker;
			}
		}

		/// <summary>
		/// Fills derivedClassMonikers from every descendant's moniker tag. Abstract descendants are
		/// kept here, because a moniker creates no instance of its class.
		/// </summary>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			global::System.Diagnostics.Debug.Assert(derivedClassMonikers == null);
			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(global::System.StringComparer.CurrentCulture);
			DomainClassInfo rootDomainClass = domainDataDirectory.GetDomainClass(global::Retina.Designer.ModelClass.DomainClassId);
			global::System.Diagnostics.Debug.Assert(rootDomainClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Modeling.DomainClassInfo> descendants = rootDomainClass.AllDescendants;
			if (descendants != null)
			{
				foreach (DomainClassInfo derivedClass in descendants)
				{
					// Descendants without a serializer or with an empty moniker tag get no entry,
					// so their references are not recognised.
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
					if (serializer != null)
					{
						string derivedMonikerTagName = serializer.MonikerTagName;
						if (!string.IsNullOrEmpty(derivedMonikerTagName))
						{
							global::System.Diagnostics.Debug.Assert(!derivedClassMonikers.ContainsKey(derivedMonikerTagName));
							// Duplicate moniker tags fail the debug assert and make Add throw in
							// any build.
							derivedClassMonikers.Add(derivedMonikerTagName, derivedClass);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes a Moniker for the element represented by DomainModelSerializer.
		/// </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The ModelElement for which to generate a Moniker.</param>
		/// <param name="writer">XmlWriter for the output of serialized Moniker information.</param>
		/// <param name="sourceRolePlayer">Source endpoint of the relationship for which the generated Moniker represents the Target.</param>
		/// <param name="relSerializer">Serializer for the relationship containing this Moniker.</param>
		public override void WriteMoniker(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlWriter writer,
			ModelElement sourceRolePlayer,
			Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer relSerializer)
		{
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			global::System.Diagnostics.Debug.Assert(writer != null);
			if (writer == null) throw new global::System.ArgumentNullException("writer");
			global::System.Diagnostics.Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new global::System.ArgumentNullException("sourceRolePlayer");
			global::System.Diagnostics.Debug.Assert(relSerializer != null);
			if (relSerializer == null) throw new global::System.ArgumentNullException("relSerializer");

			// The relationship serializer produces the reference text for this element as seen
			// from the source role player. The assert expects it to be non-empty.
			string monikerAttribValue = relSerializer.SerializeReference(serializationContext, sourceRolePlayer, element);
			global::System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(monikerAttribValue));
			// The output is a single self-closing modelClassMoniker element whose name attribute
			// carries that reference text.
			writer.WriteStartElement(MonikerTagName);
			writer.WriteAttributeString(MonikerAttributeName, monikerAttribValue);
			writer.WriteEndElement();
		}
		

		/// <summary>
		/// Writes the root element and attributes of the element being serialized.
		/// </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The ModelElement for which to generate CustomSerialization output.</param>
		/// <param name="writer">XmlWriter for the output of serialized element instance hierarchy and properties information.</param>
		/// <param name="rootElementSettings">The settings for the element (instance) being serialized.</param>
		public override void Write(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlWriter writer,
			RootElementSettings rootElementSettings)
		{
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			global::System.Diagnostics.Debug.Assert(writer != null);
			if (writer == null) throw new global::System.ArgumentNullException("writer");

			// When root settings name a target namespace, the element is placed in that namespace.
			// Otherwise it is written without one.
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(XmlTagName);
			if(rootElementSettings != null && rootElementSettings.Version != null)
				writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			// Attributes must be written before any child element, since an XmlWriter cannot add
			// attributes after element content has started.
			WritePropertiesAsAttributes(serializationContext, element, writer);
			if (!serializationContext.Result.Failed)
			{
				WriteElements(serializationContext, element, writer);
			}
			// The end tag is written even after a failure, so the XML stays balanced.
			writer.WriteEndElement();
		}

		/// <summary> Writes properties in the serialization format. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The instance of the domain element for which to write properties.</param>
		/// <param name="writer">XmlWriter for the output of serialized element instance hierarchy and properties information.</param>
		protected override void WritePropertiesAsAttributes(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlWriter writer)
		{
			// Base attributes come first, matching the order ReadPropertiesFromAttributes reads
			// them in.
			base.WritePropertiesAsAttributes(serializationContext, element, writer);
			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass");

			if (!serializationContext.Result.Failed)
			{
				// Text properties are written only when non-empty, so null and empty both save as
				// a missing attribute.
				string propertyValue = instanceElement.SelectorFieldName;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("selectorFieldName", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string propertyValue = instanceElement.SelectorFieldValue;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("selectorFieldValue", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string propertyValue = instanceElement.TableName;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("tableName", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.EntityVersionControl propValue = instanceElement.VersionControl;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.EntityVersionControl>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					// Enumeration and Boolean values are written as text and left out when they
					// equal their default text, unless WriteOptionalPropertiesWithDefaultValue
					// asks for them. For example, VersionControl becoming "None" writes nothing,
					// and any other name is written. The comparison is ordinal and case-sensitive.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "None") != 0)
					{
						writer.WriteAttributeString("versionControl", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean propValue = instanceElement.UseAutoImport;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::System.Boolean>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					// useAutoImport's default is "true", so only a false value appears in the file
					// unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "true") != 0)
					{
						writer.WriteAttributeString("useAutoImport", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string propertyValue = instanceElement.BaseClassName;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("baseClassName", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.InheritableBoolean propValue = instanceElement.ImplementINotifyPropertyChanged;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.InheritableBoolean>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					// Each InheritableBoolean attribute is left out while its text is "Inherit".
					// Any other value is written.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "Inherit") != 0)
					{
						writer.WriteAttributeString("implementINotifyPropertyChanged", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.InheritableBoolean propValue = instanceElement.UseGenericRelations;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.InheritableBoolean>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "Inherit") != 0)
					{
						writer.WriteAttributeString("useGenericRelations", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.InheritableBoolean propValue = instanceElement.ImplementINotifyPropertyChanging;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.InheritableBoolean>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "Inherit") != 0)
					{
						writer.WriteAttributeString("implementINotifyPropertyChanging", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.EntityInheritance propValue = instanceElement.Inheritance;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.EntityInheritance>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					// inheritance is skipped while it is "None", the same default text as
					// versionControl and persistencePolicy.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "None") != 0)
					{
						writer.WriteAttributeString("inheritance", valueString);
					}
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string propertyValue = instanceElement.VersionControlFields;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("versionControlFields", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				string propertyValue = instanceElement.EntityFactory;
				if (!serializationContext.Result.Failed)
				{
					if(!string.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("entityFactory", propertyValue);
				}
			}

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.PersistencePolicy propValue = instanceElement.PersistencePolicy;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::Retina.Designer.PersistencePolicy>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "None") != 0)
					{
						writer.WriteAttributeString("persistencePolicy", valueString);
					}
				}
			}
			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean propValue = instanceElement.IsAbstract;
				string valueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<global::System.Boolean>(serializationContext, propValue);
				if (!serializationContext.Result.Failed)
				{
					// isAbstract is written only when true, or when defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(valueString, "false") != 0)
					{
						writer.WriteAttributeString("isAbstract", valueString);
					}
				}
			}
		}
		
		/// <summary> Writes elements in the serialization format. </summary>
		/// <param name="serializationContext">Context information for the serialization process. This includes serialization settings and serialization error callbacks.</param>
		/// <param name="element">The element for which to write child and references information.</param>
		/// <param name="writer">XmlWriter for the output of serialized element instance hierarchy and properties information.</param>
		protected override void WriteElements(
			SerializationContext serializationContext,
			ModelElement element,
			System.Xml.XmlWriter writer)
		{
			// The base's child elements are written first, and the ModelClass wrappers follow
			// after them.
			base.WriteElements(serializationContext,element,writer);

			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass!");
			// Child wrappers are written only when attributes were written without a failure.
			if (!serializationContext.Result.Failed) WriteChildElements(serializationContext, instanceElement, writer);
		}

		/// <summary>
		/// Writes the four wrapper elements in the order targets, properties, manyToManyTargets,
		/// oneToOneTarget. A wrapper is emitted only when it has at least one link, so a class with
		/// no links writes none of them.
		/// </summary>
		private static void WriteChildElements(SerializationContext serializationContext, ModelClass element, System.Xml.XmlWriter writer)
		{
			// Outgoing many-to-one links are written in full form, each by the serializer of its
			// own domain class. That is the form ReadManyToOneRelationInstances expects.
			System.Collections.ObjectModel.ReadOnlyCollection<Retina.Designer.ManyToOneRelation> many = ManyToOneRelation.GetLinksToTargets(element);
			if (!serializationContext.Result.Failed && many.Count > 0)
			{
				writer.WriteStartElement("targets");
				foreach (ManyToOneRelation child in many)
				{
					// A failure stops the loop early, but the wrapper's end tag below is still
					// written.
					if (serializationContext.Result.Failed)
						break;
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(child.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+child.GetDomainClass().Name+"!");
					childSerializer.Write(serializationContext, child, writer);
				}
				writer.WriteEndElement();
			}
			System.Collections.ObjectModel.ReadOnlyCollection<ClassHasProperty> embedded = ClassHasProperty.GetLinksToProperties(element);
			if (!serializationContext.Result.Failed && embedded.Count > 0)
			{
				writer.WriteStartElement("properties");
				Type n_ClassHasProperty = typeof(Retina.Designer.ClassHasProperty);
				foreach (ClassHasProperty child in embedded)
				{
					if (serializationContext.Result.Failed)
						break;
					// Links of a derived ClassHasProperty type are written in full so their extra
					// data survives. A plain ClassHasProperty is written as its ModelProperty
					// alone, the short form the reader expects.
					if (child.GetType() != n_ClassHasProperty)
					{
						Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(child.GetDomainClass().Id);
						global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+child.GetDomainClass().Name+"!");
						childSerializer.Write(serializationContext, child, writer);
					}
					else
					{
						// For the plain link only the owned property is written. On reading,
						// adding it to Properties recreates the link.
						ModelProperty target = child.Property;
						Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializerForTach_ClassHasProperty = serializationContext.Directory.GetSerializer(target.GetDomainClass().Id);
						global::System.Diagnostics.Debug.Assert(childSerializerForTach_ClassHasProperty != null, "Cannot find serializer for "+target.GetDomainClass().Name+"!");
						childSerializerForTach_ClassHasProperty.Write(serializationContext, target, writer);
					}
				}
				writer.WriteEndElement();
			}
			// Many-to-many links are written in full form, matching
			// ReadManyToManyRelationInstances.
			System.Collections.ObjectModel.ReadOnlyCollection<Retina.Designer.ManyToManyRelation> manytomany = ManyToManyRelation.GetLinksToManyToManyTargets(element);
			if (!serializationContext.Result.Failed && manytomany.Count > 0)
			{
				writer.WriteStartElement("manyToManyTargets");
				foreach (ManyToManyRelation child in manytomany)
				{
					if (serializationContext.Result.Failed)
						break;
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(child.GetDomainClass().Id);
					global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+child.GetDomainClass().Name+"!");
					childSerializer.Write(serializationContext, child, writer);
				}
				writer.WriteEndElement();
			}
			// At most one one-to-one link is fetched, and a null result means the oneToOneTarget
			// wrapper is left out.
			Retina.Designer.OneToOneRelation tach_OneToOneRelation = OneToOneRelation.GetLinkToOneToOneTarget(element);
			if (!serializationContext.Result.Failed && tach_OneToOneRelation != null)
			{
				writer.WriteStartElement("oneToOneTarget");
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(tach_OneToOneRelation.GetDomainClass().Id);
				global::System.Diagnostics.Debug.Assert(childSerializer != null, "Cannot find serializer for "+tach_OneToOneRelation.GetDomainClass().Name+"!");
				childSerializer.Write(serializationContext, tach_OneToOneRelation, writer);
				writer.WriteEndElement();
			}
		}

		/// <summary> Calculates a fully qualified name for a element. </summary>
		/// <param name="directory">The serializer directory used for the targeted serialization operation. Useful for recursive serialization.</param>
		/// <param name="element">The instance of the domain element for which the qualified name is requested.</param>
		public override string CalculateQualifiedName(
			Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory,
			ModelElement element)
		{
			global::System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new global::System.ArgumentNullException("directory");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass!");
			// The qualified name is the class's Name appended to the owning Model's qualified
			// name, which that Model's serializer computes.
			string localName = instanceElement.Name;
			string parent = null;
			ModelElement parentElement = instanceElement.Model;
			if (parentElement != null)
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				global::System.Diagnostics.Debug.Assert(parentSerializer != null, "Cannot find serializer for "+parentElement.GetDomainClass().Name+"!");
				parent = parentSerializer.CalculateQualifiedName(directory, parentElement);
			}
			// Without an owner, or when the owner's name is empty, the result is rooted directly.
			// For example, Name "Order" gives "/Order".
			if (string.IsNullOrEmpty(parent))
			{
				return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "/{0}", localName);
			}
			else
			{
				// A parent name that the resolver reports as fully qualified is used as it is, and
				// "/" plus the local name is appended. Otherwise a leading "/" is added as well,
				// so a parent "Model" with Name "Order" gives "/Model/Order".
				if (Microsoft.VisualStudio.Modeling.SimpleMonikerResolver.IsFullyQualified(parent))
				{
					return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "{0}/{1}", parent, localName);
				}
				else
				{
					return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "/{0}/{1}", parent, localName);
				}
			}
		}

		/// <summary> Discovers a fully qualified name to be used as the qualifier for a moniker dependent on this element. </summary>
		/// <param name="directory">The serializer directory used for the targeted serialization operation. Useful for recursive serialization.</param>
		/// <param name="element">The instance of the domain element for which the qualified name is requested.</param>
		public override string GetMonikerQualifier(
			Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory,
			ModelElement element)
		{
			global::System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new global::System.ArgumentNullException("directory");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			ModelClass instanceElement = element as ModelClass;
			global::System.Diagnostics.Debug.Assert(instanceElement != null, "Expecting an instance of ModelClass!");
			// The qualifier comes entirely from the owning Model's serializer, so every class
			// under the same Model shares it.
			ModelElement parentElement = instanceElement.Model;
			if (parentElement != null)
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parentElement.GetDomainClass().Id);
				global::System.Diagnostics.Debug.Assert(parentSerializer != null, "Cannot find serializer for "+parentElement.GetDomainClass().Name+"!");
				return parentSerializer.GetMonikerQualifier(directory, parentElement);
			}
			else
			{
				// A class with no owning Model has an empty qualifier.
				return string.Empty;
			}
		}
	}
}
