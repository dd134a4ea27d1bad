/*
 * Reads and writes the customAccess and access XML attributes shared by ModelElementWithAccess
 * elements, and hands creation of elements and monikers to the serializer of the concrete subclass
 * named by the current XML tag. Its own tag, moniker tag and moniker attribute names are empty, so
 * Read, Write and CreateInstance throw. TryCreateInstance and TryCreateMonikerInstance each build,
 * on first use, a table from tag name to descendant domain class and forward to that class's
 * serializer. The attribute methods run after the base class's and skip further work once the
 * context result has failed. Qualified names and moniker qualifiers are built recursively from the
 * serializer of the embedding element.
 */
#pragma warning disable 1591

namespace Retina.Designer
{
	#region ModelElementWithAccessSerializer
	/// <summary>
	/// ModelElementWithAccessSerializer is used to serialize instances of ModelElementWithAccess and its subclasses. It will not be used to instantiate ModelElementWithAccess itself.
	/// </summary>
	public class ModelElementWithAccessSerializer : NamedElementSerializer
	{
		#region Constructors
		/// <summary>
		/// Constructs the ModelElementWithAccessSerializer.
		/// </summary>
		public ModelElementWithAccessSerializer()
			: base()
		{
		}
		#endregion
		#region Public properties
		/// <summary>
		/// Gets a string representing the xml tag name of the class. This class is abstract, so if the value of this property is empty, this class will not handle xml tags directly and will delegate to the serializers of its subclasses.
		/// </summary>
		public override string XmlTagName
		{
			// Because this value is empty, the lookup table builder adds no entry for a serializer
			// that returns it, so elements are dispatched only to subclass serializers that supply
			// a real tag name.
			[System.Diagnostics.DebuggerStepThrough]
			get { return string.Empty; }
		}
		/// <inheritdoc cref="Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer.MonikerTagName"/>
		public override string MonikerTagName
		{
			// An empty moniker tag likewise keeps a serializer out of the derivedClassMonikers
			// table built by ConstructDerivedClassMonikersLookupTable.
			[System.Diagnostics.DebuggerStepThrough]
			get { return string.Empty; }
		}
		/// <summary>
		/// XML Attribute name that is used to serialize moniker
		/// </summary>
		public override string MonikerAttributeName
		{
			// CreateMonikerInstance reads the moniker value from the attribute named here, and it
			// reports MissingMoniker when that attribute's value is missing or empty.
			[System.Diagnostics.DebuggerStepThrough]
			get { return string.Empty; }
		}
		#endregion
		#region Public methods
		/// <summary>
		/// Nested elements are read and deserialized by specific deserializers, not ModelElementWithAccessSerializer.
		/// </summary>
		public override void Read(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.ModelElement element, System.Xml.XmlReader reader)
		{
			// Elements are read only through the subclass serializer chosen by TryCreateInstance,
			// so a direct call on this class is an error.
			throw new System.NotSupportedException();
		}
		/// <inheritdoc />
		protected override void ReadPropertiesFromAttributes(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.ModelElement element, System.Xml.XmlReader reader)
		{
			// Call the base first
			base.ReadPropertiesFromAttributes(serializationContext, element, reader);
			// The element must be a ModelElementWithAccess; the assert checks this only in debug
			// builds.
			ModelElementWithAccess instance = element as ModelElementWithAccess;
			System.Diagnostics.Debug.Assert(instance != null, "Expecting an instance of ModelElementWithAccess");
			// Each attribute is read only while the context has not failed, so a failure in the
			// base attributes or in customAccess stops the remaining reads.
			if (serializationContext.Result.Failed == false)
			{
				// Attempt to get custom access property as attribute
				string customAccessValue = reader.GetAttribute("customAccess");
				// A missing attribute leaves CustomAccess at whatever value the element already
				// holds.
				if (customAccessValue != null)
				{
					string customAccessValueObj;
					// The text is unescaped before conversion; if conversion fails, the raw text
					// is reported through IgnoredPropertyValue and the property stays unchanged.
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<string>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(customAccessValue), out customAccessValueObj))
					{
						instance.CustomAccess = customAccessValueObj;
					}
					else
					{
						// Could not convert the value, so ignore.
						Retina.Designer.RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "customAccess", typeof(string), customAccessValue);
					}
				}
			}
			if (serializationContext.Result.Failed == false)
			{
				// Attempt to get access property as attribute
				string accessValue = reader.GetAttribute("access");
				if (accessValue != null)
				{
					Retina.Designer.PropertyAccess accessValueObj;
					// Text that does not parse as a PropertyAccess value is reported and ignored,
					// so Access keeps its current value rather than failing the load.
					if (Microsoft.VisualStudio.Modeling.SerializationUtilities.TryGetValue<Retina.Designer.PropertyAccess>(Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(accessValue), out accessValueObj))
					{
						instance.Access = accessValueObj;
					}
					else
					{
						// Could not find value within the Enum, so ignore.
						Retina.Designer.RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "access", typeof(Retina.Designer.PropertyAccess), accessValue);
					}
				}
			}
		}
		/// <inheritdoc />
		public override Microsoft.VisualStudio.Modeling.ModelElement TryCreateInstance(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, System.Xml.XmlReader reader, Microsoft.VisualStudio.Modeling.Partition partition)
		{
			// The argument checks throw in release builds too, not only through the debug asserts.
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null)
				throw new System.ArgumentNullException("reader");
			System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null)
				throw new System.ArgumentNullException("partition");

			Microsoft.VisualStudio.Modeling.ModelElement element = null;

			// The result is null unless no failure has occurred and the reader sits on an element
			// node, so text nodes, end tags and EOF yield no element.
			if (serializationContext.Result.Failed == false && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				string tagName = reader.LocalName;
				// Find the instance serializer that can handle the current tag.
				if (derivedClasses == null)
				{
					// The table is built once per serializer instance and then reused for later
					// calls, even calls made with a different partition or context.
					ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
				}
				System.Diagnostics.Debug.Assert(derivedClasses != null);
				Microsoft.VisualStudio.Modeling.DomainClassInfo domainClass = null;
				// Tags are matched with the current-culture comparer; a tag with no entry returns
				// null, meaning this serializer does not handle that element.
				if (derivedClasses.TryGetValue(tagName, out domainClass) && domainClass != null)
				{
					// The concrete subclass serializer creates the element; the cast holds because
					// every entry is a descendant of ModelElementWithAccess, and the assert checks
					// it in debug builds.
					ModelElementWithAccessSerializer serializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelElementWithAccessSerializer;
					System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for " + domainClass.Name + "!");
					element = serializer.CreateInstance(serializationContext, reader, partition);
				}
			}
			return element;
		}
		/// <summary>
		/// Nested elements are read and deserialized by specific deserializers, not ModelElementWithAccessSerializer. In this case we wouldn't know which class to instantiate, so the method does not make sense here.
		/// </summary>
		protected override Microsoft.VisualStudio.Modeling.ModelElement CreateInstance(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, System.Xml.XmlReader reader, Microsoft.VisualStudio.Modeling.Partition partition)
		{
			// Only subclass serializers, reached through TryCreateInstance, know which concrete
			// class to instantiate.
			throw new System.NotSupportedException();
		}
		#region Helpers
		private void ConstructDerivedClassesLookupTable(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.DomainDataDirectory domainDataDirectory)
		{
			System.Diagnostics.Debug.Assert(derivedClasses == null);
			// Keys are compared with StringComparer.CurrentCulture, the same comparer used for
			// lookups in TryCreateInstance.
			derivedClasses = new System.Collections.Generic.Dictionary<string,Microsoft.VisualStudio.Modeling.DomainClassInfo>(System.StringComparer.CurrentCulture);
			// The table covers every descendant of the ModelElementWithAccess domain class, as
			// reported by AllDescendants.
			Microsoft.VisualStudio.Modeling.DomainClassInfo domainClass = domainDataDirectory.GetDomainClass(Retina.Designer.ModelElementWithAccess.DomainClassId);
			System.Diagnostics.Debug.Assert(domainClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Modeling.DomainClassInfo> allDescendants = domainClass.AllDescendants;
			if (allDescendants != null)
			{
				foreach(Microsoft.VisualStudio.Modeling.DomainClassInfo descendant in allDescendants)
				{
					System.Type implClass = descendant.ImplementationClass;
					// Abstract implementation classes are skipped because no instance of them can
					// be created from a tag.
					if (!implClass.IsAbstract)
					{
						Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(descendant.Id);
						if (serializer != null)
						{
							string xmlTag = serializer.XmlTagName;
							// Descendants whose serializer reports an empty tag, like this one,
							// cannot be addressed by a tag and are left out.
							if (!string.IsNullOrEmpty(xmlTag))
							{
								// A duplicate tag trips the assert in debug builds; in release
								// builds Dictionary.Add throws an ArgumentException for the
								// repeated key.
								System.Diagnostics.Debug.Assert(!derivedClasses.ContainsKey(xmlTag));
								derivedClasses.Add(xmlTag, descendant);
							}
						}
					}
					else
					{
                        //This class is abstract and might have no serializer. Ignore Silently
					}
				}
			}
		}
		/// <summary>
		/// Cached tag-to-class table; it stays null until the first TryCreateInstance call that
		/// reaches an element node.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, Microsoft.VisualStudio.Modeling.DomainClassInfo> derivedClasses;
		#endregion
		/// <inheritdoc />
		public override Microsoft.VisualStudio.Modeling.Moniker TryCreateMonikerInstance(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, System.Xml.XmlReader reader, Microsoft.VisualStudio.Modeling.ModelElement sourceRolePlayer, System.Guid relDomainClassId, Microsoft.VisualStudio.Modeling.Partition partition)
		{
			System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new System.ArgumentNullException("serializationContext");
			System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null)
				throw new System.ArgumentNullException("reader");
			System.Diagnostics.Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null)
				throw new System.ArgumentNullException("sourceRolePlayer");
			System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null)
				throw new System.ArgumentNullException("partition");

			Microsoft.VisualStudio.Modeling.Moniker moniker = null;

			// The same guard as TryCreateInstance: there is no moniker unless the context is still
			// valid and the reader is on an element.
			if (serializationContext.Result.Failed == false && !reader.EOF && reader.NodeType == System.Xml.XmlNodeType.Element)
			{
				string tagName = reader.LocalName;
				// Find the instance serializer that can handle the current tag.
				if (derivedClassMonikers == null)
				{
					// Built once per serializer instance, on the first moniker lookup that reaches
					// an element.
					ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
				}
				System.Diagnostics.Debug.Assert(derivedClassMonikers != null);
				Microsoft.VisualStudio.Modeling.DomainClassInfo domainClass = null;
				// Moniker tags form a separate key space from element tags; an unknown tag gives a
				// null moniker.
				if (derivedClassMonikers.TryGetValue(tagName, out domainClass) && domainClass != null)
				{
					ModelElementWithAccessSerializer serializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelElementWithAccessSerializer;
					System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for " + domainClass.Name + "!");
					// The subclass serializer's CreateMonikerInstance reads the moniker attribute
					// and builds the reference.
					moniker = serializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
			}
			return moniker;
		}
		/// <inheritdoc />
		protected override Microsoft.VisualStudio.Modeling.Moniker CreateMonikerInstance(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, System.Xml.XmlReader reader, Microsoft.VisualStudio.Modeling.ModelElement sourceRolePlayer, System.Guid relDomainClassId, Microsoft.VisualStudio.Modeling.Partition partition)
		{
			// The moniker value is read from the moniker attribute and handed to the
			// relationship serializer, which turns it into a moniker for this reference.
			string monikerValue = Microsoft.VisualStudio.Modeling.SerializationUtilities.UnescapeXmlString(reader.GetAttribute(MonikerAttributeName));
			// When the attribute is missing or empty, MissingMoniker is reported and null is
			// returned, so the caller gets no moniker for this reference.
			if (string.IsNullOrEmpty(monikerValue))
			{
				Retina.Designer.RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, MonikerAttributeName);
				return null;
			}
			// The relationship's serializer turns the text into a moniker; the assert only checks
			// in debug builds that such a serializer exists.
			Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer relSerializer = serializationContext.Directory.GetSerializer(relDomainClassId) as Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer;
			System.Diagnostics.Debug.Assert(relSerializer != null, "Cannot find serializer for DomainRelationship with Id " + relDomainClassId + "!");
			// The target class passed is ModelElementWithAccess itself, so the reference may
			// resolve to any element of that class or its descendants.
			Microsoft.VisualStudio.Modeling.Moniker newMoniker = relSerializer.MonikerizeReference(serializationContext, sourceRolePlayer, Retina.Designer.ModelElementWithAccess.DomainClassId, monikerValue, partition.Store);
			// The document location and, where available, the line and column are stored so that
			// the moniker carries its source position.
			newMoniker.Location = serializationContext.Location;
			System.Xml.IXmlLineInfo lineInfo = reader as System.Xml.IXmlLineInfo;
			// Readers that do not implement IXmlLineInfo leave Line and Column at their default
			// values.
			if (lineInfo != null )
			{
				newMoniker.Line = lineInfo.LineNumber;
				newMoniker.Column = lineInfo.LinePosition;
			}
			return newMoniker;
		}
		private void ConstructDerivedClassMonikersLookupTable(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.DomainDataDirectory domainDataDirectory)
		{
			System.Diagnostics.Debug.Assert(derivedClassMonikers == null);
			derivedClassMonikers = new System.Collections.Generic.Dictionary<string,Microsoft.VisualStudio.Modeling.DomainClassInfo>(System.StringComparer.CurrentCulture);
			Microsoft.VisualStudio.Modeling.DomainClassInfo domainClass = domainDataDirectory.GetDomainClass(Retina.Designer.ModelElementWithAccess.DomainClassId);
			System.Diagnostics.Debug.Assert(domainClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			System.Collections.ObjectModel.ReadOnlyCollection<Microsoft.VisualStudio.Modeling.DomainClassInfo> allDescendants = domainClass.AllDescendants;
			if (allDescendants != null)
			{
				foreach(Microsoft.VisualStudio.Modeling.DomainClassInfo descendant in allDescendants)
				{
					// Unlike the element table, abstract descendants are not filtered out here;
					// any descendant whose serializer has a non-empty moniker tag is included.
					Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(descendant.Id);
					if (serializer != null)
					{
						string monikerTag = serializer.MonikerTagName;
						if (!string.IsNullOrEmpty(monikerTag))
						{
							System.Diagnostics.Debug.Assert(!derivedClassMonikers.ContainsKey(monikerTag));
							derivedClassMonikers.Add(monikerTag, descendant);
						}
					}
				}
			}
		}
		/// <summary>
		/// Cached moniker-tag table, null until the first TryCreateMonikerInstance call that
		/// reaches an element.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, Microsoft.VisualStudio.Modeling.DomainClassInfo> derivedClassMonikers;
		/// <inheritdoc />
		public override void WriteMoniker(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.ModelElement element, System.Xml.XmlWriter writer,Microsoft.VisualStudio.Modeling.ModelElement sourceRolePlayer, Microsoft.VisualStudio.Modeling.DomainRelationshipXmlSerializer relSerializer)
		{
			// Nothing is written; the context only receives a CannotMonikerizeElement message for
			// this class.
			Retina.Designer.RetinaDesignerSerializationBehaviorSerializationMessages.CannotMonikerizeElement(serializationContext, "ModelElementWithAccess");
		}
		/// <inheritdoc />
		public override void Write(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.ModelElement element, System.Xml.XmlWriter writer, Microsoft.VisualStudio.Modeling.RootElementSettings rootElementSettings)
		{
			// Writing is done only by the concrete subclass serializers.
			throw new System.NotSupportedException();
		}
		/// <inheritdoc />
		protected override void WritePropertiesAsAttributes(Microsoft.VisualStudio.Modeling.SerializationContext serializationContext, Microsoft.VisualStudio.Modeling.ModelElement element, System.Xml.XmlWriter writer)
		{
			// Call the base first
			base.WritePropertiesAsAttributes(serializationContext, element, writer);
			ModelElementWithAccess instance = element as ModelElementWithAccess;
			System.Diagnostics.Debug.Assert(instance != null, "Expecting an instance of ModelElementWithAccess");
			if (serializationContext.Result.Failed == false)
			{
				// Serialize CustomAccess property as attribute
				string customAccessValue = instance.CustomAccess;
				if (serializationContext.Result.Failed == false)
				{
					// A null or empty CustomAccess is not written, and on reading the missing
					// attribute leaves the property unchanged.
					if (!string.IsNullOrEmpty(customAccessValue)) writer.WriteAttributeString("customAccess", customAccessValue);
				}
			}
			// Excluding default attributes and attributes whose value equals the default value.
			if (serializationContext.Result.Failed == false)
			{
				// Serialize Access property as attribute
				Retina.Designer.PropertyAccess accessValue = instance.Access;
				// GetString can mark the context as failed, which is why the result is checked
				// again before anything is written.
				string accessValueString = Microsoft.VisualStudio.Modeling.SerializationUtilities.GetString<Retina.Designer.PropertyAccess>(serializationContext, accessValue);
				if (serializationContext.Result.Failed == false)
				{
					// The attribute is left out when its string equals "Property" (ordinal
					// comparison), unless the context asks for optional defaults; reading a
					// document without it leaves Access at the new element's value.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(accessValueString, "Property") != 0)
					{
						writer.WriteAttributeString("access", accessValueString);
					}
				}
			}
		}
		/// <inheritdoc />
		public override string CalculateQualifiedName(Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory, Microsoft.VisualStudio.Modeling.ModelElement element)
		{
			System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null)
				throw new System.ArgumentNullException("directory");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null)
				throw new System.ArgumentNullException("element");

			ModelElementWithAccess instance = element as ModelElementWithAccess;
			System.Diagnostics.Debug.Assert(instance != null, "Expecting an instance of ModelElementWithAccess!");

			// The element's own Name forms the last path segment of the result.
			string name = instance.Name;

			string qualifier = null;

			// Get the qualifier from a serializer of an ancestor, which is a model element
			Microsoft.VisualStudio.Modeling.ModelElement embeddingElement = Microsoft.VisualStudio.Modeling.DomainClassInfo.FindEmbeddingElement(instance);
			// Without an embedding element, the qualifier stays null and the result is the name
			// rooted at "/".
			if (embeddingElement != null)
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = directory.GetSerializer(embeddingElement.GetDomainClass().Id);
				System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for " + embeddingElement.GetDomainClass().Name + "!");
				// The recursion climbs the embedding chain, each ancestor serializer computing its
				// own qualified name.
				qualifier = serializer.CalculateQualifiedName(directory, embeddingElement);
			}

			// For example, with name "Foo" and no qualifier the result is "/Foo".
			if (string.IsNullOrEmpty(qualifier))
			{
				return string.Format(System.Globalization.CultureInfo.CurrentCulture, "/{0}", name );
			}
			else if (Microsoft.VisualStudio.Modeling.SimpleMonikerResolver.IsFullyQualified(qualifier))
			{
				// If IsFullyQualified accepts qualifier Q, the result is "Q/Foo", and no extra
				// leading slash is added.
				return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}/{1}", qualifier, name );
			}
			else
			{
				// Otherwise a leading slash is added, so qualifier "Pkg" with name "Foo" gives
				// "/Pkg/Foo".
				return string.Format(System.Globalization.CultureInfo.CurrentCulture, "/{0}/{1}", qualifier, name );
			}
		}
		/// <inheritdoc />
		public override string GetMonikerQualifier(Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory, Microsoft.VisualStudio.Modeling.ModelElement element)
		{
			System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null)
				throw new System.ArgumentNullException("directory");
			System.Diagnostics.Debug.Assert(element != null);
			if (element == null)
				throw new System.ArgumentNullException("element");

			ModelElementWithAccess instance = element as ModelElementWithAccess;
			System.Diagnostics.Debug.Assert(instance != null, "Expecting an instance of ModelElementWithAccess!");
						
			// Get the qualifier from a serializer of an ancestor, which is a model element
			Microsoft.VisualStudio.Modeling.ModelElement embeddingElement = Microsoft.VisualStudio.Modeling.DomainClassInfo.FindEmbeddingElement(instance);
			// The qualifier comes from the embedding element's serializer, so it recurses up the
			// chain; an element that has no embedding element gets an empty qualifier.
			if (embeddingElement != null)
			{
				Microsoft.VisualStudio.Modeling.DomainClassXmlSerializer serializer = directory.GetSerializer(embeddingElement.GetDomainClass().Id);
				System.Diagnostics.Debug.Assert(serializer != null, "Cannot find serializer for " + embeddingElement.GetDomainClass().Name + "!");
				return serializer.GetMonikerQualifier(directory, embeddingElement);
			}
			else
			{
				return string.Empty;
			}

		}
		#endregion
	}
	#endregion
}

#pragma warning restore 1591
