/*
 * Reads and writes ModelProperty elements as XML for a Visual Studio modeling store, and resolves
 * references to them by qualified name. On load, TryCreateInstance checks the element tag. It then
 * creates a ModelProperty itself or hands off to a derived class's serializer through a
 * tag-to-class dictionary built lazily. Read next takes attributes through
 * ReadPropertiesFromAttributes and child elements through the inherited ReadElements. Monikers
 * (name references) follow the same dispatch with their own dictionary, and the relationship
 * serializer builds the reference object. On save, Write emits the start tag, optional namespace
 * and dslVersion, Id, attributes and children, and most steps stop once
 * serializationContext.Result.Failed is set.
 */
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Diagrams;

namespace Retina.Designer
{
	#region Serializer class
	/// <summary>
	/// Serializer class for ModelProperty.
	/// </summary>
	public class ModelPropertySerializer : ModelElementWithAccessSerializer
	{
		#region Fields
		/// <summary>
		/// Maps the XML tag of each non-abstract descendant of ModelProperty that has a serializer
		/// and a non-empty tag to its DomainClassInfo. It stays null until TryCreateInstance first
		/// meets a tag other than "modelProperty", and is then built once and reused by this
		/// serializer instance. Keys use a current-culture, case-sensitive comparer.
		/// </summary>
		private global::System.Collections.Generic.Dictionary<string, global::Microsoft.VisualStudio.Modeling.DomainClassInfo> derivedClasses;
		/// <summary>
		/// Maps moniker tag names to descendant classes, filled lazily by
		/// ConstructDerivedClassMonikersLookupTable on the first moniker tag that is not
		/// "modelPropertyMoniker". Unlike derivedClasses, this table does not leave out abstract
		/// descendants.
		/// </summary>
		private global::System.Collections.Generic.Dictionary<string, global::Microsoft.VisualStudio.Modeling.DomainClassInfo> derivedClassMonikers;
		#endregion

		#region Constructor
		/// <summary>
		/// Default constructor.
		/// </summary>
		public ModelPropertySerializer()
		{
		}
		#endregion

		#region XmlTagName operations
		/// <summary>
		/// Xml tag name for ModelProperty.
		/// </summary>
		public override string XmlTagName
		{
			// DebuggerStepThrough makes the debugger step over this trivial getter rather than
			// into it.
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// TryCreateInstance compares incoming tags to this value, and Write emits it, so
				// changing it stops existing files with this tag from loading as ModelProperty.
				return "modelProperty";
			}
		}
		/// <summary>
		/// Xml tag name for ModelProperty monikers.
		/// </summary>
		public override string MonikerTagName
		{
			// DebuggerStepThrough makes the debugger step over this trivial getter rather than
			// into it.
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// WriteMoniker emits this tag for references, and TryCreateMonikerInstance matches
				// against it when reading them back.
				return "modelPropertyMoniker";
			}
		}
		/// <summary>
		/// Xml attribute name for ModelProperty monikers.
		/// </summary>
		public override string MonikerAttributeName
		{
			// DebuggerStepThrough makes the debugger step over this trivial getter rather than
			// into it.
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// The attribute inside a moniker element that holds the qualified name:
				// WriteMoniker writes it and CreateMonikerInstance reads it.
				return "name";
			}
		}
		#endregion

		#region Read operations
		/// <summary>
		/// Read method for ModelProperty.
		/// Called by: RetinaDesignerSerializationBehavior serializer (for root element types)
		/// Called by: ModelElementWithAccessSerializer serializer (for embedded element types)
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element owning this data.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, global::System.Xml.XmlReader reader)
		{
			#region Check parameters
			// Each null argument fails a Debug.Assert in debug builds and throws
			// ArgumentNullException in every build, so callers get the same exception either way.
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");
			#endregion
			#region Read properties from attributes
			// Attributes must be read while the reader still sits on this element's start tag,
			// because GetAttribute only sees the current node's attributes; after SkipToFirstChild
			// they are no longer reachable.
			ReadPropertiesFromAttributes(serializationContext, element, reader);
			#endregion
			// A failure reported while reading attributes skips all child processing, but the
			// final Skip below still runs so the reader moves on.
			if (!serializationContext.Result.Failed)
			{
				// A self-closing element such as <modelProperty ... /> has no children, so nothing
				// is read between the attributes and the final Skip.
				if (!reader.IsEmptyElement)
				{
					#region Skip to first child
					// Positions the reader for the loop below, which only proceeds while the
					// current node is an element.
					SerializationUtilities.SkipToFirstChild(reader);
					#endregion
					// Each pass lets ReadElements consume the child elements it recognises; the
					// loop ends on failure, end of input, or when the reader reaches a non-element
					// node such as this element's end tag.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == global::System.Xml.XmlNodeType.Element)
					{
						#region Read embedded elements
						ReadElements(serializationContext, element, reader);
						// If ReadElements returns still positioned on an element, that child was
						// not recognised by any embedded-element reader.
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == global::System.Xml.XmlNodeType.Element)
						{
							// The unknown child is reported and then skipped; without the Skip the
							// reader would stay on the same node and the loop would never advance.
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
						}
						#endregion
					}
				}
			}
			#region Skip past XML node at the end
			// Runs even after a failure, so the caller always gets the reader moved on from this
			// element rather than left inside it.
			SerializationUtilities.Skip(reader);
			#endregion
		}
		/// <summary>
		/// Read properties from xml attributes
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element owning this data.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		protected override void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, global::System.Xml.XmlReader reader)
		{
			// Inherited attributes are read first, in the same order that
			// WritePropertiesAsAttributes writes them.
			base.ReadPropertiesFromAttributes(serializationContext, element, reader);
			// The element is expected to be a ModelProperty; the `as` cast is used for every
			// property assignment that follows.
			global::System.Diagnostics.Debug.Assert(element is ModelProperty, "Expecting an instance of ModelProperty");
			var modelProperty = element as ModelProperty;
			// ColumnName data
			if (!serializationContext.Result.Failed)
			{
				// A missing attribute gives null, and the property then keeps the value it already
				// had. Write leaves out several attributes when they hold their default text, so
				// those defaults must match what a fresh ModelProperty holds for a save-and-load
				// round trip to keep values.
				string columnNameValue = reader.GetAttribute("columnName");
				if (columnNameValue != null)
				{
					global::System.String typedColumnNameValue;
					// Every attribute block below follows this pattern: unescape the XML text,
					// convert it to the property type with TryGetValue, assign on success,
					// otherwise report IgnoredPropertyValue with the raw text and leave the
					// property unchanged. Each block is skipped once Result.Failed is set.
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(columnNameValue), out typedColumnNameValue))
					{
						modelProperty.ColumnName = typedColumnNameValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "columnName", typeof(global::System.String), columnNameValue);
					}
				}
			}
			// ColumnType data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this attribute out when the enum's text is "String", so a missing
				// columnType leaves ColumnType at its existing value.
				string columnTypeValue = reader.GetAttribute("columnType");
				if (columnTypeValue != null)
				{
					global::Retina.Designer.RetinaType typedColumnTypeValue;
					// Text that does not convert to a RetinaType value is reported as ignored; it
					// does not fail the whole read unless the message call sets Failed.
					if (SerializationUtilities.TryGetValue<global::Retina.Designer.RetinaType>(SerializationUtilities.UnescapeXmlString(columnTypeValue), out typedColumnTypeValue))
					{
						modelProperty.ColumnType = typedColumnTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "columnType", typeof(global::Retina.Designer.RetinaType), columnTypeValue);
					}
				}
			}
			// CustomColumnType data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves out customColumnType when it is null, and also when it is empty
				// unless optional defaults are written, so a missing attribute here is normal.
				string customColumnTypeValue = reader.GetAttribute("customColumnType");
				if (customColumnTypeValue != null)
				{
					global::System.String typedCustomColumnTypeValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(customColumnTypeValue), out typedCustomColumnTypeValue))
					{
						modelProperty.CustomColumnType = typedCustomColumnTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "customColumnType", typeof(global::System.String), customColumnTypeValue);
					}
				}
			}
			// CustomMemberType data
			if (!serializationContext.Result.Failed)
			{
				// Handled like customColumnType: null is never written and empty is written only
				// when optional defaults are requested.
				string customMemberTypeValue = reader.GetAttribute("customMemberType");
				if (customMemberTypeValue != null)
				{
					global::System.String typedCustomMemberTypeValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(customMemberTypeValue), out typedCustomMemberTypeValue))
					{
						modelProperty.CustomMemberType = typedCustomMemberTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "customMemberType", typeof(global::System.String), customMemberTypeValue);
					}
				}
			}
			// Calculated data
			if (!serializationContext.Result.Failed)
			{
				// Write always emits calculated, so files saved by this serializer normally carry
				// this attribute.
				string calculatedValue = reader.GetAttribute("calculated");
				if (calculatedValue != null)
				{
					global::System.Boolean typedCalculatedValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(calculatedValue), out typedCalculatedValue))
					{
						modelProperty.Calculated = typedCalculatedValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "calculated", typeof(global::System.Boolean), calculatedValue);
					}
				}
			}
			// KeyType data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "None".
				string keyTypeValue = reader.GetAttribute("keyType");
				if (keyTypeValue != null)
				{
					global::Retina.Designer.KeyType typedKeyTypeValue;
					if (SerializationUtilities.TryGetValue<global::Retina.Designer.KeyType>(SerializationUtilities.UnescapeXmlString(keyTypeValue), out typedKeyTypeValue))
					{
						modelProperty.KeyType = typedKeyTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "keyType", typeof(global::Retina.Designer.KeyType), keyTypeValue);
					}
				}
			}
			// Accessor data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "Public".
				string accessorValue = reader.GetAttribute("accessor");
				if (accessorValue != null)
				{
					global::Retina.Designer.Accessor typedAccessorValue;
					if (SerializationUtilities.TryGetValue<global::Retina.Designer.Accessor>(SerializationUtilities.UnescapeXmlString(accessorValue), out typedAccessorValue))
					{
						modelProperty.Accessor = typedAccessorValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "accessor", typeof(global::Retina.Designer.Accessor), accessorValue);
					}
				}
			}
			// PropertyType data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "Property".
				string propertyTypeValue = reader.GetAttribute("propertyType");
				if (propertyTypeValue != null)
				{
					global::Retina.Designer.PropertyType typedPropertyTypeValue;
					if (SerializationUtilities.TryGetValue<global::Retina.Designer.PropertyType>(SerializationUtilities.UnescapeXmlString(propertyTypeValue), out typedPropertyTypeValue))
					{
						modelProperty.PropertyType = typedPropertyTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "propertyType", typeof(global::Retina.Designer.PropertyType), propertyTypeValue);
					}
				}
			}
			// DebuggerDisplay data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false".
				string debuggerDisplayValue = reader.GetAttribute("debuggerDisplay");
				if (debuggerDisplayValue != null)
				{
					global::System.Boolean typedDebuggerDisplayValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(debuggerDisplayValue), out typedDebuggerDisplayValue))
					{
						modelProperty.DebuggerDisplay = typedDebuggerDisplayValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "debuggerDisplay", typeof(global::System.Boolean), debuggerDisplayValue);
					}
				}
			}
			// Validator data
			if (!serializationContext.Result.Failed)
			{
				// Write emits validator whenever it is non-null, including the empty string, so an
				// empty attribute here sets Validator to an empty value.
				string validatorValue = reader.GetAttribute("validator");
				if (validatorValue != null)
				{
					global::System.String typedValidatorValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(validatorValue), out typedValidatorValue))
					{
						modelProperty.Validator = typedValidatorValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "validator", typeof(global::System.String), validatorValue);
					}
				}
			}
			// DefaultMember data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false".
				string defaultMemberValue = reader.GetAttribute("defaultMember");
				if (defaultMemberValue != null)
				{
					global::System.Boolean typedDefaultMemberValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(defaultMemberValue), out typedDefaultMemberValue))
					{
						modelProperty.DefaultMember = typedDefaultMemberValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "defaultMember", typeof(global::System.Boolean), defaultMemberValue);
					}
				}
			}
			// NonPersistent data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false".
				string nonPersistentValue = reader.GetAttribute("nonPersistent");
				if (nonPersistentValue != null)
				{
					global::System.Boolean typedNonPersistentValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(nonPersistentValue), out typedNonPersistentValue))
					{
						modelProperty.NonPersistent = typedNonPersistentValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "nonPersistent", typeof(global::System.Boolean), nonPersistentValue);
					}
				}
			}
			// IsLoaded data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves isLoaded out when its text is "true", the reverse of most flags
				// here. A missing attribute therefore only means true if the property itself
				// already starts true.
				string isLoadedValue = reader.GetAttribute("isLoaded");
				if (isLoadedValue != null)
				{
					global::System.Boolean typedIsLoadedValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(isLoadedValue), out typedIsLoadedValue))
					{
						modelProperty.IsLoaded = typedIsLoadedValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isLoaded", typeof(global::System.Boolean), isLoadedValue);
					}
				}
			}
			// IsSaved data
			if (!serializationContext.Result.Failed)
			{
				// Like isLoaded, Write leaves this out when its text is "true", so the property's
				// starting value must be true for an absent attribute to round-trip.
				string isSavedValue = reader.GetAttribute("isSaved");
				if (isSavedValue != null)
				{
					global::System.Boolean typedIsSavedValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(isSavedValue), out typedIsSavedValue))
					{
						modelProperty.IsSaved = typedIsSavedValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isSaved", typeof(global::System.Boolean), isSavedValue);
					}
				}
			}
			// IgnoreMember data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false".
				string ignoreMemberValue = reader.GetAttribute("ignoreMember");
				if (ignoreMemberValue != null)
				{
					global::System.Boolean typedIgnoreMemberValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(ignoreMemberValue), out typedIgnoreMemberValue))
					{
						modelProperty.IgnoreMember = typedIgnoreMemberValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "ignoreMember", typeof(global::System.Boolean), ignoreMemberValue);
					}
				}
			}
			// IsIdentity data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false".
				string isIdentityValue = reader.GetAttribute("isIdentity");
				if (isIdentityValue != null)
				{
					global::System.Boolean typedIsIdentityValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(isIdentityValue), out typedIsIdentityValue))
					{
						modelProperty.IsIdentity = typedIsIdentityValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isIdentity", typeof(global::System.Boolean), isIdentityValue);
					}
				}
			}
			// IdGeneratorLocation data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "Entity".
				string idGeneratorLocationValue = reader.GetAttribute("idGeneratorLocation");
				if (idGeneratorLocationValue != null)
				{
					global::Retina.Designer.IdentityGenerationLocation typedIdGeneratorLocationValue;
					if (SerializationUtilities.TryGetValue<global::Retina.Designer.IdentityGenerationLocation>(SerializationUtilities.UnescapeXmlString(idGeneratorLocationValue), out typedIdGeneratorLocationValue))
					{
						modelProperty.IdGeneratorLocation = typedIdGeneratorLocationValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "idGeneratorLocation", typeof(global::Retina.Designer.IdentityGenerationLocation), idGeneratorLocationValue);
					}
				}
			}
			// Caption data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves caption out when it is null or empty, so both read back as whatever
				// Caption already holds.
				string captionValue = reader.GetAttribute("caption");
				if (captionValue != null)
				{
					global::System.String typedCaptionValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(captionValue), out typedCaptionValue))
					{
						modelProperty.Caption = typedCaptionValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "caption", typeof(global::System.String), captionValue);
					}
				}
			}
			// PropertyDescription data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when it is null or empty, so an absent attribute leaves
				// PropertyDescription unchanged.
				string propertyDescriptionValue = reader.GetAttribute("propertyDescription");
				if (propertyDescriptionValue != null)
				{
					global::System.String typedPropertyDescriptionValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(propertyDescriptionValue), out typedPropertyDescriptionValue))
					{
						modelProperty.PropertyDescription = typedPropertyDescriptionValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "propertyDescription", typeof(global::System.String), propertyDescriptionValue);
					}
				}
			}
			// IdGeneratorType data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when it is null or empty, so an absent attribute leaves
				// IdGeneratorType unchanged.
				string idGeneratorTypeValue = reader.GetAttribute("idGeneratorType");
				if (idGeneratorTypeValue != null)
				{
					global::System.String typedIdGeneratorTypeValue;
					if (SerializationUtilities.TryGetValue<global::System.String>(SerializationUtilities.UnescapeXmlString(idGeneratorTypeValue), out typedIdGeneratorTypeValue))
					{
						modelProperty.IdGeneratorType = typedIdGeneratorTypeValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "idGeneratorType", typeof(global::System.String), idGeneratorTypeValue);
					}
				}
			}
			// IsNullable data
			if (!serializationContext.Result.Failed)
			{
				// Write leaves this out when its text is "false", the last attribute in the order
				// written.
				string isNullableValue = reader.GetAttribute("isNullable");
				if (isNullableValue != null)
				{
					global::System.Boolean typedIsNullableValue;
					if (SerializationUtilities.TryGetValue<global::System.Boolean>(SerializationUtilities.UnescapeXmlString(isNullableValue), out typedIsNullableValue))
					{
						modelProperty.IsNullable = typedIsNullableValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isNullable", typeof(global::System.Boolean), isNullableValue);
					}
				}
			}
		}
		#endregion
		#region TryCreateInstance operations
		/// <summary>
		/// Try to create an instance of ModelProperty or a derived class based on the element name in the reader
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		/// <param name="partition">Destination partition.</param>
		/// <returns>ModelElement instance or null</returns>
		/// Called by: RetinaDesignerSerializationBehavior serializer.
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, global::System.Xml.XmlReader reader, Partition partition)
		{
			#region Check parameters
			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build.
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");
			global::System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new global::System.ArgumentNullException("partition");
			#endregion
			// Null is returned when the context has already failed, the reader is at end of input
			// or not on an element, or the tag matches neither this class nor any registered
			// descendant.
			ModelElement createdElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == global::System.Xml.XmlNodeType.Element)
			{
				// Check the local name against the class node name. If it matches then create the instance as usual
				string elementName = reader.LocalName;
				// StringComparison.CurrentCulture is case-sensitive, so "modelProperty" matches
				// while "ModelProperty" does not and falls through to the descendant lookup.
				if (string.Compare(elementName, this.XmlTagName, global::System.StringComparison.CurrentCulture) == 0)
				{
					// The tag names this class exactly, so the element is created directly without
					// consulting the descendant table.
					createdElement = this.CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					#region Build dictionary of derived classes if missing
					// The descendant table is built on first need and then kept, so later lookups
					// cost only a dictionary access; it reflects the domain classes and
					// serializers known at that first call.
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					// After construction the table exists even when it has no entries, so
					// TryGetValue below is always safe to call.
					global::System.Diagnostics.Debug.Assert(derivedClasses != null);
					#endregion
					#region Lookup serializer
					// Lookup the local name in the Dictionary
					global::Microsoft.VisualStudio.Modeling.DomainClassInfo derivedClass = null;
					// A tag that is absent, or mapped to null, leaves createdElement null.
					if (derivedClasses.TryGetValue(elementName, out derivedClass) &&
						derivedClass != null)
					{
						// Get the serializer and call its CreateInstance method
						global::Retina.Designer.ModelPropertySerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id) as global::Retina.Designer.ModelPropertySerializer;
						// The lookup casts to ModelPropertySerializer; a descendant whose
						// serializer does not derive from this class yields null, which this
						// assert flags in debug builds.
						global::System.Diagnostics.Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClass.Name + "!");
						// C# allows calling the protected CreateInstance on another instance of
						// the same class, so the derived serializer's own override, if any,
						// decides which object is built.
						createdElement = derivedSerializer.CreateInstance(serializationContext, reader, partition);
					}
					#endregion
				}
			}
			return createdElement;
		}
		/// <summary>
		/// Create instance of ModelProperty (or derived).
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		/// <param name="partition">Destination partition.</param>
		/// <returns>ModelElement instance or null</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, global::System.Xml.XmlReader reader, Partition partition)
		{
			// The Id attribute is read raw, without XML unescaping, unlike the property
			// attributes.
			string idString = reader.GetAttribute("Id");
			global::System.Guid id;
			try
			{
				// A missing or empty Id does not reject the element: a fresh Guid is made so the
				// element still gets its own identity, and MissingId records a message naming the
				// generated value.
				if (string.IsNullOrEmpty(idString))
				{
					// Every element must have an ID. If we see an old one without an
					// Id, then we'll generate it because we can't guarantee that the
					// document element being read previously sited the new element.
					// We need to ensure that each model element we create is properly sited.
					id = global::System.Guid.NewGuid();
					RetinaDesignerSerializationBehaviorSerializationMessages.MissingId(serializationContext, reader, id);
				}
				else
				{
					// Guid parsing throws FormatException for malformed text; the catch blocks
					// below turn that into a message instead of an exception.
					id = new global::System.Guid(idString);
				}
				// The Id is passed through a PropertyAssignment with
				// ElementFactory.IdPropertyAssignment so the new element is created in the given
				// partition with exactly that Id. Always a ModelProperty instance is built here,
				// whatever the tag.
				return new global::Retina.Designer.ModelProperty(partition, new PropertyAssignment(global::Microsoft.VisualStudio.Modeling.ElementFactory.IdPropertyAssignment, id));
			}
			catch (global::System.ArgumentNullException)
			{
				// Each catch reports InvalidPropertyValue with the raw Id text and then falls
				// through to return null.
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(global::System.Guid), idString);
			}
			catch (global::System.FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(global::System.Guid), idString);
			}
			catch (global::System.OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(global::System.Guid), idString);
			}
			// Reached only after one of the caught exceptions; null tells the caller that no
			// element was created.
			return null;
		}
		/// <summary>
		/// Construct the a dictionary of xml elements and their associated classes
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain Data Directory.</param>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			// Builds the table once; a second call in debug builds trips this assert.
			global::System.Diagnostics.Debug.Assert(derivedClasses == null);
			// Uses the same current-culture comparison as TryCreateInstance, so a lookup here
			// agrees with the direct tag check there.
			derivedClasses = new System.Collections.Generic.Dictionary<string, DomainClassInfo>(global::System.StringComparer.CurrentCulture);
			// Starts from ModelProperty's own domain class; AllDescendants then yields every class
			// deriving from it, directly or further down.
			DomainClassInfo elementClass = domainDataDirectory.GetDomainClass(ModelProperty.DomainClassId);
			global::System.Diagnostics.Debug.Assert(elementClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedClassInfos = elementClass.AllDescendants;
			if (derivedClassInfos != null)
			{
				foreach (DomainClassInfo derivedClass in derivedClassInfos)
				{
					global::System.Type classType = derivedClass.ImplementationClass;
					// Abstract classes are left out because no element of that exact type can be
					// created from a tag.
					if (!classType.IsAbstract)
					{
						// Descendants without a registered serializer, or with an empty tag, are
						// silently left out and so never match.
						DomainClassXmlSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
						if (derivedClassSerializer != null)
						{
							string derivedClassXmlTag = derivedClassSerializer.XmlTagName;
							if (!string.IsNullOrEmpty(derivedClassXmlTag))
							{
								// A duplicate tag trips the assert in debug builds, and
								// Dictionary.Add throws ArgumentException on a duplicate key in
								// any build.
								global::System.Diagnostics.Debug.Assert(!derivedClasses.ContainsKey(derivedClassXmlTag));
								derivedClasses.Add(derivedClassXmlTag, derivedClass);
							}
						}
					}
				}
			}
		}
		#endregion
		#region TryCreateMonikerInstance operations
		/// <summary>
		/// Try to create an instance of ModelProperty or a derived class based on the element name in the reader
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		/// <param name="sourceRolePlayer">Source Role Player.</param>
		/// <param name="relDomainClassId">Domain Relationship Class Id.</param>
		/// <param name="partition">Destination partition.</param>
		/// <returns>Moniker instance or null</returns>
		/// Called by: RetinaDesignerSerializationBehavior serializer.
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, global::System.Xml.XmlReader reader, ModelElement sourceRolePlayer, global::System.Guid relDomainClassId, Partition partition)
		{
			#region Check parameters
			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build; sourceRolePlayer is the element on the other end of the reference.
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(reader != null);
			if (reader == null) throw new global::System.ArgumentNullException("reader");
			global::System.Diagnostics.Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new global::System.ArgumentNullException("sourceRolePlayer");
			global::System.Diagnostics.Debug.Assert(partition != null);
			if (partition == null) throw new global::System.ArgumentNullException("partition");
			#endregion
			// Null is returned on an earlier failure, when not on an element, or for a tag not
			// matched by this class or any registered descendant.
			Moniker createdMonikerElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == global::System.Xml.XmlNodeType.Element)
			{
				// Check the local name against the class moniker node name. If it matches then create the instance as usual
				string elementName = reader.LocalName;
				// Case-sensitive current-culture comparison: only "modelPropertyMoniker" is
				// handled directly.
				if (string.Compare(elementName, this.MonikerTagName, global::System.StringComparison.CurrentCulture) == 0)
				{
					createdMonikerElement = this.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					#region Build dictionary of derived classes if missing
					// Built on first need from the moniker tag names of descendant serializers,
					// separately from the element table.
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					global::System.Diagnostics.Debug.Assert(derivedClassMonikers != null);
					#endregion
					#region Lookup serializer
					// Lookup the local name in the Dictionary
					global::Microsoft.VisualStudio.Modeling.DomainClassInfo derivedClass = null;
					// An unknown moniker tag leaves the result null.
					if (derivedClassMonikers.TryGetValue(elementName, out derivedClass) &&
						derivedClass != null)
					{
						// Get the serializer and call its CreateMonikerInstance method
						global::Retina.Designer.ModelPropertySerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id) as global::Retina.Designer.ModelPropertySerializer;
						// The serializer is cast to ModelPropertySerializer; a descendant
						// serializer of another type yields null and trips this assert in debug
						// builds.
						global::System.Diagnostics.Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClass.Name + "!");
						// The derived serializer's CreateMonikerInstance gets the same arguments,
						// including relDomainClassId, so it uses the same relationship serializer.
						createdMonikerElement = derivedSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
					#endregion
				}
			}
			return createdMonikerElement;
		}
		/// <summary>
		/// Create instance of ModelPropertyMoniker (or derived).
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">Xml reader to read data from.</param>
		/// <param name="sourceRolePlayer">Source Role Player.</param>
		/// <param name="relDomainClassId">Domain Relationship Class Id.</param>
		/// <param name="partition">Destination partition.</param>
		/// <returns>Moniker instance or null</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, global::System.Xml.XmlReader reader, ModelElement sourceRolePlayer, global::System.Guid relDomainClassId, Partition partition)
		{
			// Reads the name attribute and removes XML escaping before it is used as a qualified
			// name.
			string qname = SerializationUtilities.UnescapeXmlString(reader.GetAttribute(this.MonikerAttributeName));
			// A missing or empty name cannot identify a target, so MissingMoniker is reported and
			// no moniker is built.
			if (string.IsNullOrEmpty(qname))
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, this.MonikerAttributeName);
				return null;
			}
			// The relationship serializer chosen by relDomainClassId decides how the name is
			// turned into a reference.
			DomainRelationshipXmlSerializer relSerializer = serializationContext.Directory.GetSerializer(relDomainClassId) as DomainRelationshipXmlSerializer;
			global::System.Diagnostics.Debug.Assert(relSerializer != null, "Cannot find serializer for DomainRelationship with Id " + relDomainClassId + "!");
			// MonikerizeReference builds the moniker for a ModelProperty target from the name, in
			// the context of sourceRolePlayer and the partition's store.
			Moniker monikerElement = relSerializer.MonikerizeReference(serializationContext, sourceRolePlayer, ModelProperty.DomainClassId, qname, partition.Store);
			// Location and the line and column below tie the moniker back to its place in the file
			// for error messages.
			monikerElement.Location = serializationContext.Location;
			// Line and column are set only when the reader implements IXmlLineInfo; other readers
			// leave them unset.
			global::System.Xml.IXmlLineInfo iLineInfo = reader as global::System.Xml.IXmlLineInfo;
			if (iLineInfo != null)
			{
				monikerElement.Line = iLineInfo.LineNumber;
				monikerElement.Column = iLineInfo.LinePosition;
			}
			return monikerElement;
		}
		/// <summary>
		/// Construct the a dictionary of xml moniker elements and their associated classes
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain Data Directory.</param>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			// Builds the moniker table once; a second call trips this assert in debug builds.
			global::System.Diagnostics.Debug.Assert(derivedClassMonikers == null);
			// Uses the same current-culture comparison as the tag check in
			// TryCreateMonikerInstance.
			derivedClassMonikers = new System.Collections.Generic.Dictionary<string, DomainClassInfo>(global::System.StringComparer.CurrentCulture);
			// Starts from ModelProperty's domain class and walks all of its descendants.
			DomainClassInfo elementClass = domainDataDirectory.GetDomainClass(ModelProperty.DomainClassId);
			global::System.Diagnostics.Debug.Assert(elementClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedClassInfos = elementClass.AllDescendants;
			if (derivedClassInfos != null)
			{
				// No IsAbstract check here: any descendant with a serializer and a non-empty
				// moniker tag is included.
				foreach (DomainClassInfo derivedClass in derivedClassInfos)
				{
					// Descendants without a registered serializer are left out and never match a
					// moniker tag.
					DomainClassXmlSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
					if (derivedClassSerializer != null)
					{
						string derivedClassXmlMonikerTag = derivedClassSerializer.MonikerTagName;
						if (!string.IsNullOrEmpty(derivedClassXmlMonikerTag))
						{
							// A duplicate moniker tag trips the assert in debug builds, and
							// Dictionary.Add throws ArgumentException in any build.
							global::System.Diagnostics.Debug.Assert(!derivedClassMonikers.ContainsKey(derivedClassXmlMonikerTag));
							derivedClassMonikers.Add(derivedClassXmlMonikerTag, derivedClass);
						}
					}
				}
			}
		}
		#endregion
		#region Write operations
		/// <summary>
		/// Serialize an model element reference.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ModelElement to serialize.</param>
		/// <param name="writer">Xml writer to write data to.</param>
		/// <param name="sourceRolePlayer">Source role player element.</param>
		/// <param name="relSerializer">Domain Relationship Serializer.</param>
		/// Called by: Designer.
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, global::System.Xml.XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			#region Check parameters
			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build.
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
			#endregion
			// The relationship serializer turns the referenced element into the name string,
			// relative to sourceRolePlayer; CreateMonikerInstance hands the same kind of string
			// back to that serializer when reading.
			string qualifiedName = relSerializer.SerializeReference(serializationContext, sourceRolePlayer, element);
			// An empty name would be written as an empty attribute, and CreateMonikerInstance
			// rejects it as missing on load.
			global::System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(qualifiedName));
			// Produces a self-contained element of the form <modelPropertyMoniker name="..." />,
			// with no children.
			writer.WriteStartElement(this.MonikerTagName);
			writer.WriteAttributeString(this.MonikerAttributeName, qualifiedName);
			writer.WriteEndElement();
		}
		/// <summary>
		/// Write method for ModelProperty and subclasses.
		/// Called by: RetinaDesignerSerializationBehavior serializer (for root element types)
		/// Called by: ModelElementWithAccessSerializer serializer (for embedded element types)
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element to serialize.</param>
		/// <param name="writer">Xml writer to write data to.</param>
		/// <param name="rootElementSettings">Optional settings related to the root element (which is the owner of this element). This includes source tracking information used for error reporting.</param>
		/// Called by: Designer.
		public override void Write(SerializationContext serializationContext, ModelElement element, global::System.Xml.XmlWriter writer, RootElementSettings rootElementSettings)
		{
			#region Check parameters

			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build; rootElementSettings may be null.
			global::System.Diagnostics.Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new global::System.ArgumentNullException("serializationContext");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			global::System.Diagnostics.Debug.Assert(writer != null);
			if (writer == null) throw new global::System.ArgumentNullException("writer");

			#endregion
			// The namespace is used only when settings are given and it is non-empty; otherwise
			// the tag is written with no namespace argument.
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(this.XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(this.XmlTagName);

			if (rootElementSettings != null && rootElementSettings.Version != null)
				writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));

			// Write element Id as an attribute (if it's not a nested element)
			writer.WriteAttributeString("Id", element.Id.ToString("D", global::System.Globalization.CultureInfo.CurrentCulture));

			// Attributes must come before WriteElements, because XmlWriter only accepts attributes
			// while the start tag is still open.
			WritePropertiesAsAttributes(serializationContext, element, writer);
			// Children are skipped after a failure, but WriteEndElement still runs so every
			// started element is closed.
			if (!serializationContext.Result.Failed)
			{
				WriteElements(serializationContext, element, writer);
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// Write properties as xml attributes
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element to serialize.</param>
		/// <param name="writer">Xml writer to write data to.</param>
		protected override void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, global::System.Xml.XmlWriter writer)
		{
			// Base attributes come first, matching the read order in ReadPropertiesFromAttributes.
			base.WritePropertiesAsAttributes(serializationContext, element, writer);
			global::System.Diagnostics.Debug.Assert(element is ModelProperty, "Expecting an instance of ModelProperty");
			var modelProperty = element as ModelProperty;
			#region ColumnName

			if (!serializationContext.Result.Failed)
			{
				// Every block below reads the property only while Result.Failed is not set.
				global::System.String columnNameValue = modelProperty.ColumnName;
				if (!serializationContext.Result.Failed)
				{
					// Both null and empty leave the attribute out, so on load ColumnName keeps
					// whatever value it already has.
					if (!string.IsNullOrEmpty(columnNameValue))
						writer.WriteAttributeString("columnName", columnNameValue);
				}
			}
			#endregion
			#region ColumnType

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.RetinaType columnTypeValue = modelProperty.ColumnType;
				// GetString turns the enum into text and may report a failure, which is why Failed
				// is checked again before writing.
				string strColumnTypeValue = SerializationUtilities.GetString<global::Retina.Designer.RetinaType>(serializationContext, columnTypeValue);
				if (!serializationContext.Result.Failed)
				{
					// The attribute is left out when its text is exactly "String" (ordinal,
					// case-sensitive), unless the context asks for optional properties with
					// default values.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strColumnTypeValue, "String") != 0)
					{
						writer.WriteAttributeString("columnType", strColumnTypeValue);
					}
				}
			}
			#endregion
			#region CustomColumnType

			if (!serializationContext.Result.Failed)
			{
				global::System.String customColumnTypeValue = modelProperty.CustomColumnType;
				if (!serializationContext.Result.Failed)
				{
					// A null value is never written; an empty string is written only when optional
					// defaults are requested, otherwise any non-empty text is written.
					if (customColumnTypeValue != null &&
						(serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(customColumnTypeValue, string.Empty) != 0))
					{
						writer.WriteAttributeString("customColumnType", customColumnTypeValue);
					}
				}
			}
			#endregion
			#region CustomMemberType

			if (!serializationContext.Result.Failed)
			{
				global::System.String customMemberTypeValue = modelProperty.CustomMemberType;
				if (!serializationContext.Result.Failed)
				{
					// Same rule as customColumnType: null is never written, and empty is written
					// only when optional defaults are requested.
					if (customMemberTypeValue != null &&
						(serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(customMemberTypeValue, string.Empty) != 0))
					{
						writer.WriteAttributeString("customMemberType", customMemberTypeValue);
					}
				}
			}
			#endregion
			#region Calculated

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean calculatedValue = modelProperty.Calculated;
				// GetString may report a failure, so Failed is checked again before writing.
				string strCalculatedValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, calculatedValue);
				if (!serializationContext.Result.Failed)
				{
					// Unlike the other flags, calculated has no default check and is written on
					// every save that gets this far.
					writer.WriteAttributeString("calculated", strCalculatedValue);
				}
			}
			#endregion
			#region KeyType

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.KeyType keyTypeValue = modelProperty.KeyType;
				string strKeyTypeValue = SerializationUtilities.GetString<global::Retina.Designer.KeyType>(serializationContext, keyTypeValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "None", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strKeyTypeValue, "None") != 0)
					{
						writer.WriteAttributeString("keyType", strKeyTypeValue);
					}
				}
			}
			#endregion
			#region Accessor

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.Accessor accessorValue = modelProperty.Accessor;
				string strAccessorValue = SerializationUtilities.GetString<global::Retina.Designer.Accessor>(serializationContext, accessorValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "Public", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strAccessorValue, "Public") != 0)
					{
						writer.WriteAttributeString("accessor", strAccessorValue);
					}
				}
			}
			#endregion
			#region PropertyType

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.PropertyType propertyTypeValue = modelProperty.PropertyType;
				string strPropertyTypeValue = SerializationUtilities.GetString<global::Retina.Designer.PropertyType>(serializationContext, propertyTypeValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "Property", unless optional defaults are
					// requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strPropertyTypeValue, "Property") != 0)
					{
						writer.WriteAttributeString("propertyType", strPropertyTypeValue);
					}
				}
			}
			#endregion
			#region DebuggerDisplay

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean debuggerDisplayValue = modelProperty.DebuggerDisplay;
				string strDebuggerDisplayValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, debuggerDisplayValue);
				if (!serializationContext.Result.Failed)
				{
					// The ordinal comparison is case-sensitive, so the attribute is left out only
					// when GetString yields exactly "false".
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strDebuggerDisplayValue, "false") != 0)
					{
						writer.WriteAttributeString("debuggerDisplay", strDebuggerDisplayValue);
					}
				}
			}
			#endregion
			#region Validator

			if (!serializationContext.Result.Failed)
			{
				global::System.String validatorValue = modelProperty.Validator;
				if (!serializationContext.Result.Failed)
				{
					// Written for any non-null value, so an empty string is saved as validator=""
					// rather than left out.
					if (validatorValue != null)
						writer.WriteAttributeString("validator", validatorValue);
				}
			}
			#endregion
			#region DefaultMember

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean defaultMemberValue = modelProperty.DefaultMember;
				string strDefaultMemberValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, defaultMemberValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "false", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strDefaultMemberValue, "false") != 0)
					{
						writer.WriteAttributeString("defaultMember", strDefaultMemberValue);
					}
				}
			}
			#endregion
			#region NonPersistent

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean nonPersistentValue = modelProperty.NonPersistent;
				string strNonPersistentValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, nonPersistentValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "false", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strNonPersistentValue, "false") != 0)
					{
						writer.WriteAttributeString("nonPersistent", strNonPersistentValue);
					}
				}
			}
			#endregion
			#region IsLoaded

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean isLoadedValue = modelProperty.IsLoaded;
				string strIsLoadedValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, isLoadedValue);
				if (!serializationContext.Result.Failed)
				{
					// The default here is "true": a property that is true is left out, and one
					// that is false is always written, for example isLoaded="false".
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIsLoadedValue, "true") != 0)
					{
						writer.WriteAttributeString("isLoaded", strIsLoadedValue);
					}
				}
			}
			#endregion
			#region IsSaved

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean isSavedValue = modelProperty.IsSaved;
				string strIsSavedValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, isSavedValue);
				if (!serializationContext.Result.Failed)
				{
					// Same as isLoaded: left out when "true", so only a false value appears in the
					// file unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIsSavedValue, "true") != 0)
					{
						writer.WriteAttributeString("isSaved", strIsSavedValue);
					}
				}
			}
			#endregion
			#region IgnoreMember

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean ignoreMemberValue = modelProperty.IgnoreMember;
				string strIgnoreMemberValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, ignoreMemberValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "false", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIgnoreMemberValue, "false") != 0)
					{
						writer.WriteAttributeString("ignoreMember", strIgnoreMemberValue);
					}
				}
			}
			#endregion
			#region IsIdentity

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean isIdentityValue = modelProperty.IsIdentity;
				string strIsIdentityValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, isIdentityValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "false", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIsIdentityValue, "false") != 0)
					{
						writer.WriteAttributeString("isIdentity", strIsIdentityValue);
					}
				}
			}
			#endregion
			#region IdGeneratorLocation

			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.IdentityGenerationLocation idGeneratorLocationValue = modelProperty.IdGeneratorLocation;
				string strIdGeneratorLocationValue = SerializationUtilities.GetString<global::Retina.Designer.IdentityGenerationLocation>(serializationContext, idGeneratorLocationValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "Entity", unless optional defaults are requested.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIdGeneratorLocationValue, "Entity") != 0)
					{
						writer.WriteAttributeString("idGeneratorLocation", strIdGeneratorLocationValue);
					}
				}
			}
			#endregion
			#region Caption

			if (!serializationContext.Result.Failed)
			{
				global::System.String captionValue = modelProperty.Caption;
				if (!serializationContext.Result.Failed)
				{
					// Null and empty are both left out, regardless of
					// WriteOptionalPropertiesWithDefaultValue.
					if (!string.IsNullOrEmpty(captionValue))
						writer.WriteAttributeString("caption", captionValue);
				}
			}
			#endregion
			#region PropertyDescription

			if (!serializationContext.Result.Failed)
			{
				global::System.String propertyDescriptionValue = modelProperty.PropertyDescription;
				if (!serializationContext.Result.Failed)
				{
					// Null and empty are both left out, regardless of the optional-defaults
					// setting.
					if (!string.IsNullOrEmpty(propertyDescriptionValue))
						writer.WriteAttributeString("propertyDescription", propertyDescriptionValue);
				}
			}
			#endregion
			#region IdGeneratorType

			if (!serializationContext.Result.Failed)
			{
				global::System.String idGeneratorTypeValue = modelProperty.IdGeneratorType;
				if (!serializationContext.Result.Failed)
				{
					// Null and empty are both left out, regardless of the optional-defaults
					// setting.
					if (!string.IsNullOrEmpty(idGeneratorTypeValue))
						writer.WriteAttributeString("idGeneratorType", idGeneratorTypeValue);
				}
			}
			#endregion
			#region IsNullable

			if (!serializationContext.Result.Failed)
			{
				global::System.Boolean isNullableValue = modelProperty.IsNullable;
				string strIsNullableValue = SerializationUtilities.GetString<global::System.Boolean>(serializationContext, isNullableValue);
				if (!serializationContext.Result.Failed)
				{
					// Left out when its text is "false", unless optional defaults are requested;
					// this is the last attribute written.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue ||
						string.CompareOrdinal(strIsNullableValue, "false") != 0)
					{
						writer.WriteAttributeString("isNullable", strIsNullableValue);
					}
				}
			}
			#endregion
		}
		#endregion

		#region Naming Operations
		/// <summary>
		/// CalculateQualifiedName operation
		/// This method is used to get the fully qualified name of the element, built from
		/// the qualified name of its embedding parent (if any) and the element's own name.
		/// </summary>
		/// <param name="directory">DomainXmlSerializerDirectory.</param>
		/// <param name="element">The element for which the qualified name is being calculated.</param>
		public override string CalculateQualifiedName(global::Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory, ModelElement element)
		{
			#region Check parameters
			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build.
			global::System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new global::System.ArgumentNullException("directory");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			#endregion
			global::System.Diagnostics.Debug.Assert(element is ModelProperty, "Expecting an instance of ModelProperty!");
			var modelProperty = element as ModelProperty;
			// The element's Name is its last path segment; a null Name formats as empty text in
			// string.Format.
			string className = modelProperty.Name;
			string parentName = null;
			// The embedding parent is the element that owns this one through an embedding
			// relationship, or null if there is none.
			ModelElement parent = DomainClassInfo.FindEmbeddingElement(modelProperty);
			if (parent != null)
			{
				// The parent's own serializer computes its qualified name, so names build
				// recursively up the embedding chain.
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parent.GetDomainClass().Id);
				global::System.Diagnostics.Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parent.GetDomainClass().Name + "!");
				parentName = parentSerializer.CalculateQualifiedName(directory, parent);
			}
			// With no parent, or a parent whose name is empty, the result is a single segment:
			// Name "Total" gives "/Total".
			if (string.IsNullOrEmpty(parentName))
			{
				return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "/{0}", className);
			}
			else if (global::Microsoft.VisualStudio.Modeling.SimpleMonikerResolver.IsFullyQualified(parentName))
			{
				// A parent name already counted as fully qualified is used as is: parent "/Order"
				// and Name "Total" give "/Order/Total".
				return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "{0}/{1}", parentName, className);
			}
			else
			{
				// Otherwise a leading slash is added: parent name "Order" and Name "Total" give
				// "/Order/Total".
				return string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "/{0}/{1}", parentName, className);
			}
		}
		/// <summary>
		/// GetMonikerQualification operation
		/// This method is used to get the string representation of the  qualifier to be prepended
		/// to the monikerName in the case of conflict. This qualifier is typically either the name 
		/// of the parent element or the type of this element.
		/// </summary>
		/// <param name="directory">DomainXmlSerializerDirectory.</param>
		/// <param name="element">The element for which the qualifier is being generated.</param>
		public override string GetMonikerQualifier(global::Microsoft.VisualStudio.Modeling.DomainXmlSerializerDirectory directory, ModelElement element)
		{
			#region Check parameters
			// Null arguments fail a Debug.Assert in debug builds and throw ArgumentNullException
			// in every build.
			global::System.Diagnostics.Debug.Assert(directory != null);
			if (directory == null) throw new global::System.ArgumentNullException("directory");
			global::System.Diagnostics.Debug.Assert(element != null);
			if (element == null) throw new global::System.ArgumentNullException("element");
			#endregion
			global::System.Diagnostics.Debug.Assert(element is ModelProperty, "Expecting an instance of ModelProperty!");
			var modelProperty = element as ModelProperty;
			// Use qualifier from parent
			ModelElement parent = DomainClassInfo.FindEmbeddingElement(modelProperty);
			// The qualifier is taken from the parent, recursively, so every element in one
			// embedding chain shares the qualifier of the chain's top.
			if (parent != null)
			{
				DomainClassXmlSerializer parentSerializer = directory.GetSerializer(parent.GetDomainClass().Id);
				global::System.Diagnostics.Debug.Assert(parentSerializer != null, "Cannot find serializer for " + parent.GetDomainClass().Name + "!");
				// Delegates to the parent's serializer, which may apply its own rule instead of
				// recursing further.
				return parentSerializer.GetMonikerQualifier(directory, parent);
			}
			else
			{
				// An element that no other element embeds has an empty qualifier.
				return string.Empty;
			}
		}
		#endregion
	}
	#endregion
}
