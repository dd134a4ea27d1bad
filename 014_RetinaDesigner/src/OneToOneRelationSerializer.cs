/*
 * Reads and writes a OneToOneRelation link as an XML element named "oneToOneRelation", and builds
 * the moniker strings used to refer to the ModelClass elements it joins. On load, Read takes the
 * scalar properties from attributes, then takes the first child element that resolves as a
 * ModelClass moniker and binds it as the link's target, then reports any further elements as
 * unexpected. Write follows the same order: start tag, attributes, target moniker, end tag, so its
 * output matches what Read expects. Creation requests for tags this class doesn't own go through
 * two lookup tables, keyed by tag name and built lazily per serializer instance, to the serializer
 * of a derived domain class. Qualified names and moniker qualifiers for the link come from its
 * source element's serializer.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Microsoft.VisualStudio.Modeling;

namespace Retina.Designer
{
	/// <summary>
	/// Serializer for OneToOneRelation links; derived link classes are expected to have serializers
	/// deriving from this one, since creation is forwarded to them through a cast to this type.
	/// </summary>
	public class OneToOneRelationSerializer:DomainRelationshipXmlSerializer
	{
		/// <summary>
		/// Maps the XmlTagName of each non-abstract descendant domain class to its DomainClassInfo,
		/// using culture-sensitive comparison; stays null until InternalTryCreateInstance first
		/// needs a tag it doesn't own, and is then built once for this instance.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, DomainClassInfo> derivedClasses;
		/// <summary>
		/// Maps the MonikerTagName of each descendant domain class, abstract ones included, to its
		/// DomainClassInfo; built on first use by TryCreateMonikerInstance and kept for this
		/// instance.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, DomainClassInfo> derivedClassMonikers;

		/// <summary>
		/// Constructor
		/// </summary>
		public OneToOneRelationSerializer() : base()
		{
		}

		/// <summary>
		/// Gets the XML tag name for deserializing an element of this type.
		/// </summary>
		public override string XmlTagName
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return "oneToOneRelation"; }
		}

		/// <summary>
		/// Gets the XML tag name for deserializing a moniker to an instance of this type.
		/// </summary>
		public override string MonikerTagName
		{
			// Empty, so no moniker element matches this class directly and
			// TryCreateMonikerInstance falls through to the derived-class table.
			[System.Diagnostics.DebuggerStepThrough()]
			get { return string.Empty; }
		}

		/// <summary>
		/// Empty because links of this type carry no moniker attribute of their own.
		/// </summary>
		public override string MonikerAttributeName
		{
			[System.Diagnostics.DebuggerStepThrough()]
			get { return string.Empty; }
		}

		/// <summary>
		/// Deserializes the XmlReader that has been initialized in a parent class and maybe feeds it into partition.
		/// </summary>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Each argument is asserted in debug builds and also checked, so a null still fails in
			// release builds, with ArgumentNullException.
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");

			// Attributes are read first because the reader is still on the start tag here; once
			// SkipToFirstChild moves it, the attributes can no longer be read.
			ReadPropertiesFromAttributes(serializationContext, element, reader);

			// After a failure, all child parsing is skipped and only the final Skip runs, which
			// moves the reader past the whole element.
			if (!serializationContext.Result.Failed)
			{
				// An empty element such as <oneToOneRelation/> has no child naming a target, so it
				// is reported as a dangling relationship and not as a parse error.
				if (!reader.IsEmptyElement)
				{
					SerializationUtilities.SkipToFirstChild(reader);
					// The target moniker is expected before any other child, matching the order
					// Write produces.
					ReadTargetRolePlayer(serializationContext, element, reader);

					// Runs until the reader leaves element content, which normally means it has
					// reached the closing tag of this link.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						// ReadElements consumes nothing here, so any element still in place
						// afterwards is handled by the unexpected-element branch below.
						ReadElements(serializationContext, element, reader);

						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							// Skipping the unexpected element lets the loop go on with the next
							// sibling rather than stop at the first unknown tag.
							Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
						}
					}
				}
				else
				{
					// Reported with the fixed name "OneToOneRelation" that the message helper
					// shows to the user.
					RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "OneToOneRelation");
				}
			}
			// Assert: we are at "</element>"
			Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
		}

		/// <summary>
		/// Overridable that reads the role player 
		/// </summary>
		protected virtual void ReadTargetRolePlayer(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Same argument checks as Read, since this is virtual and may be reached through an
			// override.
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");

			// Stays null if no child resolves, which is what triggers the dangling-relationship
			// report at the end.
			Moniker targetMoniker = null;

			// Target: ModelClass
			DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(ModelClass.DomainClassId);
			// The target role player is always a ModelClass, so its serializer decides whether a
			// child element is a usable moniker.
			System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for ModelClass!");

			// Each child element in turn is tried as a moniker; children that don't resolve are
			// reported and skipped until one does, the reader leaves element content, or the
			// result fails.
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				// The link's Source is passed as the source role player, so the Source role must
				// already be set when this runs; the relationship id tells the ModelClass
				// serializer which relationship the moniker is for.
				targetMoniker = serializer.TryCreateMonikerInstance(serializationContext, reader, ((OneToOneRelation)element).Source, OneToOneRelation.DomainClassId, element.Partition);
				if (targetMoniker != null)
				{
					// The moniker replaces the placeholder Target role assignment made in
					// CreateInstance; the store resolves it to a real element later.
					DomainRoleInfo.SetRolePlayerMoniker(element as ElementLink, OneToOneRelation.TargetDomainRoleId, targetMoniker);
					// Moves past the moniker element, and the break leaves any following siblings
					// for ReadElements in Read.
					Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
					break;
				}

				RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
				Microsoft.VisualStudio.Modeling.SerializationUtilities.Skip(reader);
			}

			// True when no child resolved or the loop stopped on failure or end of input before
			// finding one.
			if (targetMoniker == null)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "OneToOneRelation");
			}
		}

		/// <summary>
		/// Overridable that reads the properties of the element.
		/// </summary>
		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element,XmlReader reader)
		{
			// All property attributes are read onto this cast instance; an element of another type
			// only trips the assert in debug builds.
			OneToOneRelation modelElement = element as OneToOneRelation;
			System.Diagnostics.Debug.Assert(modelElement != null, "Expecting an instance of OneToOneRelation");

			// ChildPosition
			if (!serializationContext.Result.Failed)
			{
				// GetAttribute returns null for an absent attribute, and the property keeps the
				// value it already has.
				string childPositionFromXml = reader.GetAttribute("childPosition");
				if (childPositionFromXml != null)
				{
					System.Boolean childPositionValue;
					// The raw text is unescaped and then parsed; text that fails to parse raises
					// an IgnoredPropertyValue warning and leaves the property unchanged, so the
					// load continues.
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(childPositionFromXml), out childPositionValue))
					{
						modelElement.ChildPosition = childPositionValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "childPosition", typeof (System.Boolean), childPositionFromXml);
					}
				}
			}
			// AllowNull
			if (!serializationContext.Result.Failed)
			{
				string allowNullFromXml = reader.GetAttribute("allowNull");
				if (allowNullFromXml != null)
				{
					System.Boolean allowNullValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(allowNullFromXml), out allowNullValue))
					{
						modelElement.AllowNull = allowNullValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "allowNull", typeof (System.Boolean), allowNullFromXml);
					}
				}
			}
			// IsReference
			if (!serializationContext.Result.Failed)
			{
				string isReferenceFromXml = reader.GetAttribute("isReference");
				if (isReferenceFromXml != null)
				{
					System.Boolean isReferenceValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(isReferenceFromXml), out isReferenceValue))
					{
						modelElement.IsReference = isReferenceValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isReference", typeof (System.Boolean), isReferenceFromXml);
					}
				}
			}
			// LazyLoad
			if (!serializationContext.Result.Failed)
			{
				string lazyLoadFromXml = reader.GetAttribute("lazyLoad");
				if (lazyLoadFromXml != null)
				{
					LazyLoadMode lazyLoadValue;
					// Parsed as a LazyLoadMode enum; text naming no member of it goes to the
					// warning branch.
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<LazyLoadMode>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(lazyLoadFromXml), out lazyLoadValue))
					{
						modelElement.LazyLoad = lazyLoadValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoad", typeof (LazyLoadMode), lazyLoadFromXml);
					}
				}
			}
			// ProxyType
			if (!serializationContext.Result.Failed)
			{
				string proxyTypeFromXml = reader.GetAttribute("proxyType");
				if (proxyTypeFromXml != null)
				{
					System.String proxyTypeValue;
					// For a string property this parse is expected to keep the unescaped text as
					// it is.
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.String>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(proxyTypeFromXml), out proxyTypeValue))
					{
						modelElement.ProxyType = proxyTypeValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "proxyType", typeof (System.String), proxyTypeFromXml);
					}
				}
			}
			// LazyLoadUsingProxy
			if (!serializationContext.Result.Failed)
			{
				string lazyLoadUsingProxyFromXml = reader.GetAttribute("lazyLoadUsingProxy");
				if (lazyLoadUsingProxyFromXml != null)
				{
					System.Boolean lazyLoadUsingProxyValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(lazyLoadUsingProxyFromXml), out lazyLoadUsingProxyValue))
					{
						modelElement.LazyLoadUsingProxy = lazyLoadUsingProxyValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoadUsingProxy", typeof (System.Boolean), lazyLoadUsingProxyFromXml);
					}
				}
			}
			// GenerateInverseNavigation
			if (!serializationContext.Result.Failed)
			{
				string generateInverseNavigationFromXml = reader.GetAttribute("generateInverseNavigation");
				if (generateInverseNavigationFromXml != null)
				{
					System.Boolean generateInverseNavigationValue;
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<System.Boolean>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(generateInverseNavigationFromXml), out generateInverseNavigationValue))
					{
						modelElement.GenerateInverseNavigation = generateInverseNavigationValue;
					}
					else
					{
					RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "generateInverseNavigation", typeof (System.Boolean), generateInverseNavigationFromXml);
					}
				}
			}
		}

		/// <summary>
		/// Overridable that reads the child elements of an element.
		/// </summary>
		protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}

		/// <summary>
		/// Reads the XmlReader input that we have been initialized with for an instance of this element suitable for creation in the partition.
		/// </summary>
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");
			System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new System.ArgumentNullException("partition");

			// false means the element may match this class's own tag as well as a derived class's
			// tag.
			return InternalTryCreateInstance(serializationContext, reader, partition, false);
		}

		/// <summary>
		/// Reads the XmlReader input that we've been initialized with for an instance of an element of a derived type of
		/// this element, suitable for creation as an ElementLink in a RelationshipSet.
		/// </summary>
		public override ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");
			System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new System.ArgumentNullException("partition");

			// true restricts matching to derived classes' tags; the result is cast to ElementLink
			// and is null when nothing matched.
			return InternalTryCreateInstance(serializationContext, reader, partition, true) as ElementLink;
		}

		/// <summary>
		/// Reads the XmlReader input that we've been initialized with for an instance of an element or an element of a 
		/// derived type, suitable for creation in the store.
		/// </summary>
		private ModelElement InternalTryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition, bool derivedTypesOnly)
		{
			ModelElement retVal = null;
			// Returns null unless the reader is on an element and no failure has been recorded, so
			// callers can try other serializers.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				string tagName = reader.LocalName;

				// A tag equal to "oneToOneRelation" creates an instance of this exact class unless
				// only derived types were asked for.
				if (!derivedTypesOnly && string.Compare(tagName, XmlTagName, System.StringComparison.CurrentCulture) == 0)
				{
					retVal = CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The derived-class table is built on the first lookup that needs it; later
					// calls reuse it.
					if (derivedClasses == null) ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					System.Diagnostics.Debug.Assert(derivedClasses != null);
					DomainClassInfo domainClassInfo = null;

					// An unknown tag leaves retVal null, meaning this serializer does not claim
					// the element.
					if (derivedClasses.TryGetValue(tagName, out domainClassInfo) && domainClassInfo != null)
					{
						// The derived serializer is reached through the directory and cast to this
						// type, so its CreateInstance override builds the derived link.
						Retina.Designer.OneToOneRelationSerializer derivedSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as Retina.Designer.OneToOneRelationSerializer;
						System.Diagnostics.Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						retVal = derivedSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Creates an instance of an OneToOneRelation in the partition specified.
		/// </summary>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Both roles start as placeholders because the role players are not known yet when the
			// element is created; Read later sets the Target role from its moniker.
			return new OneToOneRelation(partition,
						Microsoft.VisualStudio.Modeling.RoleAssignment.CreatePlaceholderRoleAssignment(OneToOneRelation.SourceDomainRoleId),
						Microsoft.VisualStudio.Modeling.RoleAssignment.CreatePlaceholderRoleAssignment(OneToOneRelation.TargetDomainRoleId));
		}

		/// <summary>
		/// Create a lookup table of all derived domainclasses.
		/// </summary>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			// Called only while the table is still null, so it is built once per serializer
			// instance.
			System.Diagnostics.Debug.Assert(derivedClasses == null);
			derivedClasses = new System.Collections.Generic.Dictionary<string, DomainClassInfo>(System.StringComparer.CurrentCulture);
			DomainClassInfo derivedFrom = domainDataDirectory.GetDomainClass(OneToOneRelation.DomainClassId);
			System.Diagnostics.Debug.Assert(derivedFrom != null, "Cannot find DomainClassInfo for ModelRoot!");
			// The table is filled from every descendant of OneToOneRelation known to the domain
			// data directory.
			System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = derivedFrom.AllDescendants;
			if (derivedDomainClasses != null)
			{
				System.Type domainClassType;
				DomainClassXmlSerializer derivedSerializer;
				string derivedDomainClassTagName;

				foreach (DomainClassInfo derivedDomainClass in derivedDomainClasses)
				{
					domainClassType = derivedDomainClass.ImplementationClass;
					// Abstract classes are left out because no instance of them can be created
					// from a tag.
					if (!domainClassType.IsAbstract)
					{
						derivedSerializer = serializationContext.Directory.GetSerializer(derivedDomainClass.Id);
						if (derivedSerializer != null)
						{
							derivedDomainClassTagName = derivedSerializer.XmlTagName;
							// Classes whose serializer reports no tag name cannot be matched by
							// tag, so they are skipped.
							if (!string.IsNullOrEmpty(derivedDomainClassTagName))
							{
								// Two descendants with the same tag trip this assert in debug
								// builds; in release builds Dictionary.Add throws
								// ArgumentException on the duplicate key.
								System.Diagnostics.Debug.Assert(!derivedClasses.ContainsKey(derivedDomainClassTagName));
								derivedClasses.Add(derivedDomainClassTagName, derivedDomainClass);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Reads the XmlReader input that we have been initialized with for an instance of this element's moniker suitable for creation in the partition.
		/// </summary>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, System.Guid relDomainClassId, Partition partition)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");
			System.Diagnostics.Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new System.ArgumentNullException("sourceRolePlayer");
			System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new System.ArgumentNullException("partition");

			Moniker retVal = null;
			// Returns null when the reader isn't on an element or a failure is already recorded.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				string tagName = reader.LocalName;
				// With the empty MonikerTagName defined here, an element's local name, which is
				// never empty, doesn't match, so moniker creation goes through the derived-class
				// table.
				if (string.Compare(tagName, MonikerTagName, System.StringComparison.CurrentCulture) == 0)
				{
					retVal = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// The moniker table is separate from the creation table because it is keyed by
					// MonikerTagName and also includes abstract classes.
					if (derivedClassMonikers == null) ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					System.Diagnostics.Debug.Assert(derivedClassMonikers != null);
					DomainClassInfo domainClassInfo = null;

					if (derivedClassMonikers.TryGetValue(tagName, out domainClassInfo) && domainClassInfo != null)
					{
						Retina.Designer.OneToOneRelationSerializer derivedSerializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as Retina.Designer.OneToOneRelationSerializer;
						System.Diagnostics.Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						// Uses the derived serializer's own CreateMonikerInstance, so only derived
						// classes that support monikers produce one.
						retVal = derivedSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Creates a Moniker instance in the partition specified.
		/// </summary>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, System.Guid relDomainClassId, Partition partition)
		{
			// Throws whenever it is reached, since instances of this class have no moniker form;
			// WriteMoniker likewise reports that it can't write one.
			throw new System.NotSupportedException();
		}

		/// <summary>
		/// Create a lookup table of all derived domainclasses.
		/// </summary>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			System.Diagnostics.Debug.Assert(derivedClassMonikers == null);
			// Built once, like derivedClasses, but filled from each descendant's MonikerTagName.
			derivedClassMonikers = new System.Collections.Generic.Dictionary<string, DomainClassInfo>(System.StringComparer.CurrentCulture);
			DomainClassInfo derivedFrom = domainDataDirectory.GetDomainClass(OneToOneRelation.DomainClassId);
			System.Diagnostics.Debug.Assert(derivedFrom != null, "Cannot find DomainClassInfo for ModelRoot!");
			System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedDomainClasses = derivedFrom.AllDescendants;
			if (derivedDomainClasses != null)
			{
				DomainClassXmlSerializer derivedSerializer;
				string derivedDomainClassXmlTagName;

				// Unlike the creation table, abstract descendants are included, since a moniker
				// only refers to an element and does not create one.
				foreach (DomainClassInfo derivedDomainClass in derivedDomainClasses)
				{
					derivedSerializer = serializationContext.Directory.GetSerializer(derivedDomainClass.Id);
					if (derivedSerializer != null)
					{
						derivedDomainClassXmlTagName = derivedSerializer.MonikerTagName;
						// Descendants without a moniker tag cannot be referenced this way and are
						// skipped.
						if (!string.IsNullOrEmpty(derivedDomainClassXmlTagName))
						{
							System.Diagnostics.Debug.Assert(!derivedClassMonikers.ContainsKey(derivedDomainClassXmlTagName));
							derivedClassMonikers.Add(derivedDomainClassXmlTagName, derivedDomainClass);
						}
					}
				}
			}
		}

		/// <summary>
		/// Writes the moniker of an element to the XmlWriter given, ideally in form that stays stable if this element is moved from one Element Group to another.
		/// </summary>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			// Records a serialization error and writes nothing, so references to a link of this
			// type cannot be written as monikers.
			RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, "OneToOneRelation");
		}

		/// <summary>
		/// Serializes the instance of this element given into the XmlWriter and RootElementSettings given.
		/// </summary>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			System.Diagnostics.Debug.Assert(writer != null);
			if (writer == null) throw new System.ArgumentNullException("writer");

			// The element is written in the schema target namespace when one is given, otherwise
			// with no namespace.
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace)) writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace); else writer.WriteStartElement(XmlTagName);
			if (rootElementSettings != null && rootElementSettings.Version != null) writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));

			// Attributes must be written before any child element, because XmlWriter only accepts
			// attributes while the start tag is still open.
			WritePropertiesAsAttributes(serializationContext, element, writer);

			OneToOneRelation modelElement = element as OneToOneRelation;
			System.Diagnostics.Debug.Assert(modelElement != null, "Expecting an instance of OneToOneRelation!");

			// The link's target is written as a moniker, not inline, because the ModelClass it
			// points to is serialized elsewhere.
			ModelElement targetElement = modelElement.Target;
			
			DomainClassXmlSerializer targetElementSerializer;
			// The serializer is chosen by the target's actual domain class, so a target of a class
			// derived from ModelClass uses its own serializer.
			targetElementSerializer = serializationContext.Directory.GetSerializer((targetElement.GetDomainClass()).Id);
			System.Diagnostics.Debug.Assert(targetElementSerializer != null, "Cannot find serializer for " + targetElement.GetDomainClass().Name + "!");
			// Writes the moniker as the first child, which is the position ReadTargetRolePlayer
			// reads it from; the link's Source and this serializer are passed so the moniker can
			// be qualified relative to the source.
			targetElementSerializer.WriteMoniker(serializationContext, targetElement, writer, (ModelElement)modelElement.Source, this);

			if (!serializationContext.Result.Failed)
			{
				// WriteElements writes nothing in this class; it is the hook where a derived
				// serializer adds child elements.
				WriteElements(serializationContext, element, writer);
			}
			// Closes the element opened above, even when a failure was recorded along the way.
			writer.WriteEndElement();
		}

		/// <summary>
		/// Writes the properties of ModelElement.
		/// </summary>
		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Writes the attributes that ReadPropertiesFromAttributes reads back, under the same
			// names.
			OneToOneRelation modelElement = element as OneToOneRelation;
			System.Diagnostics.Debug.Assert(modelElement != null, "Expecting an instance of OneToOneRelation");

			// ChildPosition
			if (!serializationContext.Result.Failed)
			{
				bool childPositionValue = modelElement.ChildPosition;
				// Converts the value with the serialization utilities so the text matches what the
				// reader parses.
				string childPositionStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<System.Boolean>(serializationContext, childPositionValue);
				if (!serializationContext.Result.Failed)
				{
					// Defaults are left out unless WriteOptionalPropertiesWithDefaultValue is set;
					// ChildPosition false gives "false" and is not written, while true gives
					// "true" and is written as childPosition="true".
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || !string.Equals(childPositionStr, "false", StringComparison.Ordinal))
					{
						writer.WriteAttributeString("childPosition", childPositionStr);
					}
				}
			}
			// AllowNull
			if (!serializationContext.Result.Failed)
			{
				bool allowNullValue = modelElement.AllowNull;
				string allowNullStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<System.Boolean>(serializationContext, allowNullValue);
				if (!serializationContext.Result.Failed)
				{
					// Unlike childPosition, allowNull is written whatever its value, so a false
					// value still appears as allowNull="false".
					writer.WriteAttributeString("allowNull", allowNullStr);
				}
			}
			// IsReference
			if (!serializationContext.Result.Failed)
			{
				bool isReferenceValue = modelElement.IsReference;
				string isReferenceStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<System.Boolean>(serializationContext, isReferenceValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || !string.Equals(isReferenceStr, "false", StringComparison.Ordinal))
					{
						writer.WriteAttributeString("isReference", isReferenceStr);
					}
				}
			}
			// LazyLoad
			if (!serializationContext.Result.Failed)
			{
				LazyLoadMode lazyLoadValue = modelElement.LazyLoad;
				string lazyLoadStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<LazyLoadMode>(serializationContext, lazyLoadValue);
				if (!serializationContext.Result.Failed)
				{
					// The default here is "On", so a LazyLoad of On is left out unless optional
					// defaults are requested, and any other mode is written.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || !string.Equals(lazyLoadStr, "On", StringComparison.Ordinal))
					{
						writer.WriteAttributeString("lazyLoad", lazyLoadStr);
					}
				}
			}
			// ProxyType
			if (!serializationContext.Result.Failed)
			{
				string proxyTypeValue = modelElement.ProxyType;
				if (!serializationContext.Result.Failed)
				{
					// A null or empty ProxyType is left out, and a non-empty one is written as it
					// is, without passing through GetString.
					if (!string.IsNullOrEmpty(proxyTypeValue)) writer.WriteAttributeString("proxyType", proxyTypeValue);
				}
			}
			// LazyLoadUsingProxy
			if (!serializationContext.Result.Failed)
			{
				bool lazyLoadUsingProxyValue = modelElement.LazyLoadUsingProxy;
				string lazyLoadUsingProxyStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<System.Boolean>(serializationContext, lazyLoadUsingProxyValue);
				if (!serializationContext.Result.Failed)
				{
					// Written whatever its value, like allowNull.
					writer.WriteAttributeString("lazyLoadUsingProxy", lazyLoadUsingProxyStr);
				}
			}
			// GenerateInverseNavigation
			if (!serializationContext.Result.Failed)
			{
				bool generateInverseNavigationValue = modelElement.GenerateInverseNavigation;
				string generateInverseNavigationStr = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<System.Boolean>(serializationContext, generateInverseNavigationValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when "false" unless optional defaults are requested; when read
					// back, an absent attribute leaves the property as it was.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || !string.Equals(generateInverseNavigationStr, "false", StringComparison.Ordinal))
					{
						writer.WriteAttributeString("generateInverseNavigation", generateInverseNavigationStr);
					}
				}
			}
		}

		/// <summary>
		/// Overridable that write the child elements of an element.
		/// </summary>
		protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}

		/// <summary>
		/// Calculates the qualified name of a generic element, suitable for the fully qualified moniker part of a moniker. For an element with a name,
		/// the Calculated qualified name would be the qualified name of the referenced element.
		/// </summary>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new System.ArgumentNullException("directory");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");

			// The link has no name of its own, so its qualified name is taken from its source
			// element.
			OneToOneRelation modelElement = element as OneToOneRelation;
			System.Diagnostics.Debug.Assert(modelElement != null, "Expecting an instance of OneToOneRelation!");

			ModelElement sourceElement;
			// With no Source, the qualified name is the empty string.
			sourceElement = modelElement.Source;
			if (sourceElement != null)
			{
				DomainClassXmlSerializer sourceElementSerializer;
				sourceElementSerializer = directory.GetSerializer((sourceElement.GetDomainClass()).Id);
				System.Diagnostics.Debug.Assert(sourceElementSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				// Delegates to the serializer of the source's actual domain class, so the result
				// is exactly the source's qualified name.
				return sourceElementSerializer.CalculateQualifiedName(directory, sourceElement);
			}
			else
			{
				 return string.Empty;
			}
		}

		/// <summary>
		/// Calculates the qualifier, if any, for the moniker to the instance of the element that we use when serializing monikers.
		/// </summary>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new System.ArgumentNullException("directory");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");

			// Like CalculateQualifiedName, the qualifier comes from the source element, and is
			// empty when there is no Source.
			OneToOneRelation modelElement = element as OneToOneRelation;
			System.Diagnostics.Debug.Assert(modelElement != null, "Expecting an instance of OneToOneRelation!");

			ModelElement sourceElement;
			sourceElement = modelElement.Source;
			if (sourceElement != null)
			{
				DomainClassXmlSerializer sourceElementSerializer;
				sourceElementSerializer = directory.GetSerializer((sourceElement.GetDomainClass()).Id);
				System.Diagnostics.Debug.Assert(sourceElementSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				// The link therefore shares its source's qualifier, which keeps references to it
				// relative to the same scope as the source.
				return sourceElementSerializer.GetMonikerQualifier(directory, sourceElement);
			}
			else
			{
				 return string.Empty;
			}
		}

		/// <summary>
		/// Convert a string representation of a moniker in XML to a target type reference to the moniker.
		/// </summary>
		public override Moniker MonikerizeReference(SerializationContext serializationContext, ModelElement sourceElement, System.Guid domainClassId, string monikerString, Store store)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(sourceElement != null);
			if (sourceElement == null) throw new System.ArgumentNullException("sourceElement");
			// Only ModelClass sources are expected, matching the Source role this relationship
			// uses.
			System.Diagnostics.Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(monikerString));
			// An empty moniker string is rejected along with null, both with
			// ArgumentNullException.
			if (string.IsNullOrEmpty(monikerString)) throw new System.ArgumentNullException("monikerString");
			System.Diagnostics.Debug.Assert(store != null);
			if (store == null) throw new System.ArgumentNullException("store");

			MonikerKey monikerKey = null;
			// A string the resolver treats as fully qualified is used unchanged in the key.
			if (Microsoft.VisualStudio.Modeling.SimpleMonikerResolver.IsFullyQualified(monikerString))
			{
				// The key pairs the moniker text with this relationship's id and the target domain
				// class id given by the caller.
				monikerKey = new MonikerKey(monikerString, OneToOneRelation.DomainClassId, domainClassId, store);
			}
			else
			{
				DomainClassXmlSerializer sourceElementSerializer = serializationContext.Directory.GetSerializer((sourceElement.GetDomainClass()).Id);
				System.Diagnostics.Debug.Assert(sourceElementSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				// A short name is made absolute by prefixing the source's moniker qualifier; for
				// example, prefix "pkg" and moniker "Order" give the key "pkg/Order".
				string prefix = sourceElementSerializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				monikerKey = new MonikerKey(string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}/{1}", prefix, monikerString), OneToOneRelation.DomainClassId, domainClassId, store);
			}
			// The Moniker is unresolved here; the store binds it to an element once the whole
			// model has been read.
			return new Moniker(monikerKey, store);
		}

		/// <summary>
		/// Create a string representation of a moniker reference.
		/// </summary>
		public override string SerializeReference(SerializationContext serializationContext, ModelElement sourceElement, ModelElement targetElement)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(sourceElement != null);
			if (sourceElement == null) throw new System.ArgumentNullException("sourceElement");
			System.Diagnostics.Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			System.Diagnostics.Debug.Assert(targetElement != null);
			if (targetElement == null) throw new System.ArgumentNullException("targetElement");
			System.Diagnostics.Debug.Assert(targetElement is ModelClass, "Expecting an instance of ModelClass!");

			// The reference text starts as the target's full qualified name and is shortened only
			// under the condition below.
			DomainClassXmlSerializer targetElementSerializer = serializationContext.Directory.GetSerializer((targetElement.GetDomainClass()).Id);
			System.Diagnostics.Debug.Assert(targetElementSerializer != null, "Cannot find serializer for " + targetElement.GetDomainClass().Name + "!");
			string fullyQualifiedName = targetElementSerializer.CalculateQualifiedName(serializationContext.Directory, targetElement);
			string monikerQualifier = targetElementSerializer.GetMonikerQualifier(serializationContext.Directory, targetElement);

			// Shortening is tried only when the target has a qualifier at all.
			if (!string.IsNullOrEmpty(monikerQualifier))
			{
				DomainClassXmlSerializer sourceElementSerializer = serializationContext.Directory.GetSerializer((sourceElement.GetDomainClass()).Id);
				System.Diagnostics.Debug.Assert(sourceElementSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				string sourceElementMonikerQualifier = sourceElementSerializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				// The short form is used only when source and target share a qualifier, so
				// MonikerizeReference can rebuild the full name from the source's qualifier.
				if (string.Compare(monikerQualifier, sourceElementMonikerQualifier, System.StringComparison.CurrentCulture) == 0)
				{
					// The full name is expected to start with the qualifier and a slash, which is
					// the prefix the Substring below removes.
					System.Diagnostics.Debug.Assert(fullyQualifiedName.StartsWith(monikerQualifier + "/", System.StringComparison.CurrentCulture));
					// Removes the qualifier and its slash; for example, qualifier "pkg" and full
					// name "pkg/Order" give "Order".
					string shortName = fullyQualifiedName.Substring(monikerQualifier.Length + 1);
					// The short name is kept only if the resolver wouldn't read it as fully
					// qualified, otherwise reading it back would skip the prefix and give a
					// different key.
					if (!Microsoft.VisualStudio.Modeling.SimpleMonikerResolver.IsFullyQualified(shortName)) fullyQualifiedName = shortName;
				}
			}
			// Returns the full name when the qualifiers differ, either qualifier is empty, or the
			// short form would be read as fully qualified.
			return fullyQualifiedName;
		}

		/// <summary>Indicates whether the id for the element should be serialized.</summary>
		public override bool SerializesId { get { return false; } }

		/// <summary>Influences the degree of qualification used when calling SerializeReference.</summary>
		public override bool UsesFullForm { get { return true; } }
	}

}
