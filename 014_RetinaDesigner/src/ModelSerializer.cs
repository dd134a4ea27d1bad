namespace Retina.Designer
{
	using System;
	using System.CodeDom.Compiler;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.Xml;
	using System.Xml.Schema;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Diagrams;
	
	/// <summary>
	/// Serializes ModelElements and related types from and to XML according to the rules defined in this DSL.
	/// </summary>
	public class ModelSerializer : DomainClassXmlSerializer
	{
		#region Fields
		private Dictionary<string, DomainClassInfo> derivedClasses;
		private Dictionary<string, DomainClassInfo> derivedClassMonikers;
		#endregion
		#region Root Element Methods
		/// <summary>
		/// Reads the root element of the serialized model, checking its version and validating it against a schema when one is available.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Root element to read into.</param>
		/// <param name="reader">XmlReader to read serialized XML from.</param>
		/// <param name="schemaResolver">Resolver used to find the schema for validation; may be null.</param>
		public override void ReadRootElement(SerializationContext serializationContext, ModelElement element, XmlReader reader, ISchemaResolver schemaResolver)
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
			// The version is checked before any schema work. A failed result skips validation and
			// reading alike, so the element is left unread.
			CheckVersion(serializationContext, reader);
			if (!serializationContext.Result.Failed)
			{
				// Schema validation runs only when a resolver is supplied and the root element has
				// a namespace. Otherwise the plain reader is used below.
				if (schemaResolver != null)
				{
					string targetNamespace = reader.NamespaceURI;
					if (!String.IsNullOrEmpty(targetNamespace))
					{
						IList<string> schemaPaths = schemaResolver.ResolveSchema(targetNamespace);
						if (schemaPaths != null && schemaPaths.Count > 0)
						{
							// When several schemas match, only the first is used. The ambiguity is
							// reported but does not stop loading.
							if (schemaPaths.Count > 1)
							{
								RetinaDesignerSerializationBehaviorSerializationMessages.AmbiguousSchema(serializationContext, reader, targetNamespace, schemaPaths[0]);
							}
							// The schema set shares the reader's name table so that element and
							// attribute names are atomized against the same table.
							XmlSchemaSet schemaSet = new XmlSchemaSet(reader.NameTable);
							schemaSet.Add(targetNamespace, schemaPaths[0]);
							XmlReaderSettings readerSettings = new XmlReaderSettings();
							// Auto conformance lets the validating reader wrap a reader that is
							// already positioned on the root element.
							readerSettings.ConformanceLevel = ConformanceLevel.Auto;
							readerSettings.ValidationType = ValidationType.Schema;
							readerSettings.Schemas = schemaSet;
							RetinaDesignerSerializationBehaviorSchemaValidationCallback validationCallback = new RetinaDesignerSerializationBehaviorSchemaValidationCallback(serializationContext);
							readerSettings.ValidationEventHandler += new ValidationEventHandler(validationCallback.Handler);
							using (XmlReader validatingReader = XmlReader.Create(reader, readerSettings))
							{
								// The callback gets the validating reader only after it has been
								// created, so that validation messages report that reader's
								// position.
								validationCallback.Reader = validatingReader;
								this.Read(serializationContext, element, validatingReader);
							}
							// This return prevents the element from being read a second time by
							// the unvalidated path below.
							return;
						}
						// A namespace with no resolvable schema is reported, and the document is
						// still read without validation.
						RetinaDesignerSerializationBehaviorSerializationMessages.NoSchema(serializationContext, reader, targetNamespace);
					}
				}
				this.Read(serializationContext, element, reader);
			}
		}
		
		/// <summary>
		/// Checks the dslVersion attribute of the root element against the expected version.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader positioned on the root element.</param>
		private static void CheckVersion(SerializationContext serializationContext, XmlReader reader)
		{
			// The expected version must stay equal to the one WriteRootElement writes, or every
			// file this serializer saves will report a version mismatch when it is loaded again.
			Version expectedVersion = new Version("1.0.0.0");
			string dslVersionStr = reader.GetAttribute("dslVersion");
			if (dslVersionStr != null)
			{
				try
				{
					Version actualVersion = new Version(dslVersionStr);
					if (actualVersion != expectedVersion)
					{
						// A mismatch is only reported here. Whether loading stops depends on how
						// the message affects serializationContext.Result, which ReadRootElement
						// checks next.
						RetinaDesignerSerializationBehaviorSerializationMessages.VersionMismatch(serializationContext, reader, expectedVersion, actualVersion);
					}
				}
				catch (ArgumentException)
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "dslVersion", typeof(Version), dslVersionStr);
				}
				catch (FormatException)
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "dslVersion", typeof(Version), dslVersionStr);
				}
				catch (OverflowException)
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "dslVersion", typeof(Version), dslVersionStr);
				}
			}
		}
		
		/// <summary>
		/// Writes the root element of the model with the schema namespace and version.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Root element to write.</param>
		/// <param name="writer">XmlWriter to write XML to.</param>
		public override void WriteRootElement(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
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
			Debug.Assert(writer != null);
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			RootElementSettings rootElementSettings = new RootElementSettings();
			// The namespace written here is what ReadRootElement later passes to the schema
			// resolver.
			rootElementSettings.SchemaTargetNamespace = "http://schemas.microsoft.com/dsltools/RetinaDesigner";
			rootElementSettings.Version = new Version("1.0.0.0");
			this.Write(serializationContext, element, writer, rootElementSettings);
		}
		#endregion
		#region Constructor
		/// <summary>
		/// Constructor.
		/// </summary>
		public ModelSerializer()
		{
		}
		#endregion
		#region Public Properties
		/// <summary>
		/// XML tag name of Model in the serialized XML document.
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get { return "model"; }
		}
		
		/// <summary>
		/// XML tag name of Model's moniker in the serialized XML document.
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get { return "modelMoniker"; }
		}
		
		/// <summary>
		/// XML attribute name of Model's moniker identifier in the serialized XML document.
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get { return "Id"; }
		}
		#endregion
		#region Serialization methods
		/// <summary>
		/// Reads XML serialization of the specified model element.
		/// Throws ArgumentNullException if any parameter is null.
		/// </summary>
		/// <param name="serializationContext">An instance of <see cref="SerializationContext"/>Serialization context; can be queried for serializers and message logging.</param>
		/// <param name="element">An instance of <see cref="Model"/>Model element whose properties and children must be read from the XML.</param>
		/// <param name="reader">XmlReader to read serialized XML from.</param>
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
			// Attributes are read before child elements, so the settings are already applied when
			// the classes are read.
			ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed)
			{
				if (!reader.IsEmptyElement)
				{
					SerializationUtilities.SkipToFirstChild(reader);
					// Each pass either consumes a known child or reports and skips an unknown one,
					// so the loop always moves forward until the end tag or a failure.
					while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
					{
						this.ReadElements(serializationContext, element, reader);
						if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
						{
							// ReadElements returns with the reader still on an element only when
							// it did not recognise that element.
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
						}
					}
				}
			}
			// This runs even after a failure or for an empty element, so the caller always gets
			// the reader past this element.
			SerializationUtilities.Skip(reader);
		}
		
		/// <summary>
		/// Reads static properties of the the specified model element from XML attributes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element to read static properties of.</param>
		/// <param name="reader">XmlReader to read serialized XML from.</param>
		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Every property block below runs only while the result has not failed. An absent
			// attribute leaves the property at its current value. A value that cannot be converted
			// is reported as ignored and likewise leaves the property unchanged.
			Model modelRoot = element as Model;
			Debug.Assert(modelRoot != null, "Expecting an instance of Model");
			// Property 'UseNullables'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("useNullables");
				if (propertyValueString != null)
				{
					NullableUsage propertyValue;
					// The raw attribute is unescaped before conversion, but the message reports
					// the original, still-escaped text.
					if (SerializationUtilities.TryGetValue<NullableUsage>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.UseNullables = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useNullables", typeof(NullableUsage), propertyValueString);
					}
				}
			}
			// Property 'CaseOfPrivateFields'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("caseOfPrivateFields");
				if (propertyValueString != null)
				{
					FieldCase propertyValue;
					if (SerializationUtilities.TryGetValue<FieldCase>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.CaseOfPrivateFields = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "caseOfPrivateFields", typeof(FieldCase), propertyValueString);
					}
				}
			}
			// Property 'UseBaseClass'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("useBaseClass");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.UseBaseClass = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useBaseClass", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'BaseClassName'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("baseClassName");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.BaseClassName = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "baseClassName", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'GeneratesDoubleDerived'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("generatesDoubleDerived");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.GeneratesDoubleDerived = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "generatesDoubleDerived", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'DoubleDerivedNameSuffix'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("doubleDerivedNameSuffix");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.DoubleDerivedNameSuffix = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "doubleDerivedNameSuffix", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'UseGeneratedCodeAttribute'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("useGeneratedCodeAttribute");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.UseGeneratedCodeAttribute = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useGeneratedCodeAttribute", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'AssemblyPath'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("assemblyPath");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.AssemblyPath = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "assemblyPath", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'RetinaAssemblyName'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("retinaAssemblyName");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.RetinaAssemblyName = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "retinaAssemblyName", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'UseVirtualProperties'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("useVirtualProperties");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.UseVirtualProperties = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useVirtualProperties", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'Namespace'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("namespace");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.Namespace = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "namespace", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'ImplementINotifyPropertyChanged'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("implementINotifyPropertyChanged");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.ImplementINotifyPropertyChanged = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "implementINotifyPropertyChanged", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'UseGenericRelations'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("useGenericRelations");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.UseGenericRelations = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "useGenericRelations", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'PropertyNameFilterExpression'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("propertyNameFilterExpression");
				if (propertyValueString != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue<string>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.PropertyNameFilterExpression = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "propertyNameFilterExpression", typeof(string), propertyValueString);
					}
				}
			}
			// Property 'InitializeIListFields'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("initializeIListFields");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.InitializeIListFields = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "initializeIListFields", typeof(bool), propertyValueString);
					}
				}
			}
			// Property 'ImplementINotifyPropertyChanging'
			if (!serializationContext.Result.Failed)
			{
				string propertyValueString = reader.GetAttribute("implementINotifyPropertyChanging");
				if (propertyValueString != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(propertyValueString), out propertyValue))
					{
						modelRoot.ImplementINotifyPropertyChanging = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "implementINotifyPropertyChanging", typeof(bool), propertyValueString);
					}
				}
			}
		}
		
		/// <summary>
		/// Reads child elements of Model.
		/// </summary>
		/// <param name="serializationContext">A <see cref="SerializationContext"/> to use.</param>
		/// <param name="element">An instance of <see cref="Model"/> to read child elements into.</param>
		/// <param name="reader">An instance of <see cref="XmlReader"/> to read from.</param>
		protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			Model modelRoot = element as Model;
			Debug.Assert(modelRoot != null, "Expecting an instance of Model!");
			// Only one child element is handled per call. The loop in Read calls this again for
			// the next one.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
				ReadChildElements(serializationContext, modelRoot, reader);
		}
		
		/// <summary>
		/// Reads all child elements of Model into the specified instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Instance of the element to deserialize into.</param>
		/// <param name="reader">XmlReader to deserialize from.</param>
		private static void ReadChildElements(SerializationContext serializationContext, Model element, XmlReader reader)
		{
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				// Only the "classes" element is recognised here. Any other element is left in
				// place for Read to report and skip. The comparison is culture-sensitive, not
				// ordinal.
				if (String.Compare(reader.LocalName, "classes", StringComparison.CurrentCulture) == 0)
				{
					// An empty "classes" element is skipped directly, because stepping into its
					// first child would move past it.
					if (reader.IsEmptyElement)
					{
						SerializationUtilities.Skip(reader);
					}
					else
					{
						SerializationUtilities.SkipToFirstChild(reader);
						ReadModelHasClassInstances(serializationContext, element, reader);
						// This moves the reader past the closing "classes" tag once its children
						// have been read.
						SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		/// <summary>
		/// Reads all ModelHasClass instances into model's Classes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Instance of the PresentationElement class.</param>
		/// <param name="reader">Reader from which to deserialize property.</param>
		private static void ReadModelHasClassInstances(SerializationContext serializationContext, Model element, XmlReader reader)
		{
			// Each entry is either a class element in short form or an explicit link element.
			// Anything that is neither is skipped, so the loop always advances.
			while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				DomainClassXmlSerializer classSerializer = serializationContext.Directory.GetSerializer(ModelClass.DomainClassId);
				Debug.Assert(classSerializer != null, "Cannot find serializer for ModelClass!");
				// The ModelClass serializer is tried first, and it may hand off to a serializer
				// for a derived class. The class is added to Classes before its content is read,
				// so it is already attached to the model while its children are read.
				ModelClass newModelClass = classSerializer.TryCreateInstance(serializationContext, reader, element.Partition) as ModelClass;
				if (newModelClass != null)
				{
					element.Classes.Add(newModelClass);
					// The serializer is looked up again for the actual domain class of the new
					// instance, which may be more derived than ModelClass.
					DomainClassXmlSerializer newModelClassSerializer = serializationContext.Directory.GetSerializer(newModelClass.GetDomainClass().Id);
					Debug.Assert(newModelClassSerializer != null, "Cannot find serializer for " + newModelClass.GetDomainClass().Name + "!");
					newModelClassSerializer.Read(serializationContext, newModelClass, reader);
				}
				else
				{
					Type relationClassType = typeof(ModelHasClass);
					DomainRelationshipXmlSerializer linkInstanceSerializer = serializationContext.Directory.GetSerializer(ModelHasClass.DomainClassId) as DomainRelationshipXmlSerializer;
					Debug.Assert(linkInstanceSerializer != null, "Cannot find serializer for ModelHasClass!");
					ModelHasClass newModelHasClass = linkInstanceSerializer.TryCreateInstance(serializationContext, reader, element.Partition) as ModelHasClass;
					if (newModelHasClass != null)
					{
						ElementLink linkInstance = (ElementLink)newModelHasClass;
						// A link of exactly ModelHasClass should have been written in short form,
						// as a bare class element. Finding it in long form is reported but still
						// accepted. Only subclasses of the link are expected in long form.
						if (linkInstance.GetType() == relationClassType)
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.ExpectingShortFormRelationship(serializationContext, reader, typeof(ModelHasClass));
						}
						// The Model role player is set before the link's content is read. The link
						// element itself does not carry its parent.
						DomainRoleInfo.SetRolePlayer(linkInstance, ModelHasClass.ModelDomainRoleId, element);
						DomainClassXmlSerializer newModelHasClassSerializer = serializationContext.Directory.GetSerializer(((ModelHasClass)linkInstance).GetDomainClass().Id);
						Debug.Assert(newModelHasClassSerializer != null, "Cannot find serializer for " + ((ModelElement)linkInstance).GetDomainClass().Name + "!");
						newModelHasClassSerializer.Read(serializationContext, linkInstance as ModelHasClass, reader);
					}
					else
					{
						// An element that neither serializer can create is skipped so that the
						// loop can continue.
						SerializationUtilities.Skip(reader);
					}
				}
			}
		}
		
		
		/// <summary>
		/// TryCreateInstance method might either create an instance of this ModelElement class
		/// or choose the real serializer which will create an instance of proper class.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to use to deserialize the property (to handle short-form or long-form).</param>
		/// <param name="partition">A model element partition.</param>
		/// <returns>New instance of the corresponding ModelElement type or null, if a serializer for a proper class has not been found.</returns>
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
			
			ModelElement modelRoot = null;
			// The result is null when the context has already failed, the reader is not on an
			// element, or the tag names neither Model nor a known concrete derived class.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string localName = reader.LocalName;
				if (String.Compare(localName, this.XmlTagName, StringComparison.CurrentCulture) == 0)
				{
					modelRoot = CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The lookup table of derived tag names is built the first time it is needed
					// and then kept for the lifetime of this serializer instance. Later changes to
					// the domain data directory are not picked up.
					if (this.derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(this.derivedClasses != null);
					DomainClassInfo domainClass = null;
					if (this.derivedClasses.TryGetValue(localName, out domainClass) && domainClass != null)
					{
						// The instance is created by the derived class's own serializer, so that
						// its CreateInstance override runs.
						ModelSerializer deserializer = serializationContext.Directory.GetSerializer(domainClass.Id) as ModelSerializer;
						Debug.Assert(deserializer != null, "Cannot find serializer for " + domainClass.Name + "!");
						modelRoot = deserializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			return modelRoot;
		}
		
		
		/// <summary>
		/// Creates an instance of Model class.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to use to deserialize the property (to handle short-form or long-form).</param>
		/// <param name="partition">Model element partition.</param>
		/// <returns>New instance of the Model class.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// We must have an Id for an instance of this class.
			string idString = reader.GetAttribute("Id");
			Guid elementId;
			ModelElement newInstance;
			try
			{
				// A missing or empty Id does not reject the element. A new Guid is generated and
				// reported, so a reloaded file gets a different Id for that element each time.
				if (String.IsNullOrEmpty(idString))
				{
					elementId = Guid.NewGuid();
					RetinaDesignerSerializationBehaviorSerializationMessages.MissingId(serializationContext, reader, elementId);
				}
				else
				{
					// An Id that is present but malformed leads to one of the catch blocks below.
					// The element is then not created, and the method returns null.
					elementId = new Guid(idString);
				}
				newInstance = new Model(
					partition,
					new PropertyAssignment(ElementFactory.IdPropertyAssignment, elementId)
					);
			}
			catch (ArgumentNullException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idString);
				return null;
			}
			catch (FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idString);
				return null;
			}
			catch (OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idString);
				return null;
			}
			return newInstance;
		}
		
		/// <summary>
		/// Maps the XML tag name of each concrete descendant of Model to its domain class. Abstract
		/// classes are left out because they cannot be instantiated. Classes without a serializer
		/// or a tag name are also left out.
		/// </summary>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(this.derivedClasses == null);
			// The keys are matched using the current culture, consistent with the tag comparison
			// in TryCreateInstance.
			this.derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo modelRootClass = domainDataDirectory.GetDomainClass(Model.DomainClassId);
			Debug.Assert(modelRootClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> derivedClasses = modelRootClass.AllDescendants;
			if (derivedClasses != null)
			{
				foreach (DomainClassInfo descendant in derivedClasses)
				{
					Type implementationDomainClass = descendant.ImplementationClass;
					if (!implementationDomainClass.IsAbstract)
					{
						DomainClassXmlSerializer domainClassSerializer = serializationContext.Directory.GetSerializer(descendant.Id);
						if (domainClassSerializer != null)
						{
							string xmlTagName = domainClassSerializer.XmlTagName;
							if (!String.IsNullOrEmpty(xmlTagName))
							{
								Debug.Assert(!this.derivedClasses.ContainsKey(xmlTagName));
								// Dictionary.Add throws if two descendants share a tag name. The
								// assertion above catches this only in debug builds.
								this.derivedClasses.Add(xmlTagName, descendant);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// TryCreateMonikerInstance method might either create an instance of this ModelElement moniker class
		/// or choose the real serializer which will create an instance of proper moniker class.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to use to deserialize the moniker (to handle short-form or long-form).</param>
		/// <param name="sourceRolePlayer">An instance of a ModelElement, to which the moniker
		/// to be deserialized will refer. May be null.</param>
		/// <param name="relDomainClassId">The ID of the domain relationship class between the moniker's element and
		/// the domain class ModelElement.
		/// and Model. Used to differentiate between monikers
		/// created for multiple relationships.</param>
		/// <param name="partition">A model element partition.</param>
		/// <returns>New instance of the Model moniker class or null, if a serializer for
		/// a proper ModelElement moniker class has not been found.</returns>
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
			
			Moniker newModelRootMoniker = null;
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string localName = reader.LocalName;
				if (String.Compare(localName, this.MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					newModelRootMoniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// Use lookup table for the previously-built list of concrete Model classes
					if (this.derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(this.derivedClassMonikers != null);
					DomainClassInfo monikerDomainClass = null;
					if (this.derivedClassMonikers.TryGetValue(localName, out monikerDomainClass) && monikerDomainClass != null)
					{
						ModelSerializer deserializer = serializationContext.Directory.GetSerializer(monikerDomainClass.Id) as ModelSerializer;
						Debug.Assert(deserializer != null, "Cannot find serializer for " + monikerDomainClass.Name + "!");
						newModelRootMoniker = deserializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			return newModelRootMoniker;
		}
		
		
		/// <summary>
		/// Creates an instance of Model class.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to use to deserialize the moniker (to handle short-form or long-form).</param>
		/// <param name="sourceRolePlayer">An instance of a ModelElement, to which the moniker to be deserialized will refer.</param>
		/// <param name="relDomainClassId">An ID of the domain relationship class between the moniker's element and
		/// the domain class ModelElement.
		/// and Model. Used to differentiate between monikers
		/// created for multiple relationships.</param>
		/// <param name="partition">Model element partition.</param>
		/// <returns>New instance of the Model moniker class.</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// A missing or empty moniker attribute is reported and gives null. No moniker is
			// created for it.
			string monikerString = SerializationUtilities.UnescapeXmlString(reader.GetAttribute(this.MonikerAttributeName));
			if (String.IsNullOrEmpty(monikerString))
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, this.MonikerAttributeName);
				return null;
			}
			try
			{
				// We want to ensure the format of moniker string is "D", regardless of regional settings
				Guid modelRootIdGuid = new Guid(monikerString);
				// Guid accepts several textual forms. Normalising to "D" means that, for example,
				// a braced Id and a dash-less Id for the same element give the same moniker key
				// and resolve to the same element.
				monikerString = modelRootIdGuid.ToString("D", CultureInfo.CurrentCulture);
				// The key combines the normalised Id, the relationship and the Model domain class.
				// The same Id used under two relationships therefore gives two distinct monikers.
				Moniker newModelRootMoniker = new Moniker(new MonikerKey(monikerString, relDomainClassId, Model.DomainClassId, partition.Store), partition.Store);
				newModelRootMoniker.Location = serializationContext.Location;
				// The line and column are recorded only when the reader exposes them, so that
				// resolution errors can point at the source position.
				IXmlLineInfo lineInfo = reader as IXmlLineInfo;
				if (lineInfo != null)
				{
					newModelRootMoniker.Line = lineInfo.LineNumber;
					newModelRootMoniker.Column = lineInfo.LinePosition;
				}
				return newModelRootMoniker;
			}
			catch (FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, this.MonikerAttributeName, typeof(Guid), monikerString);
				return null;
			}
			catch (OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, this.MonikerAttributeName, typeof(Guid), monikerString);
				return null;
			}
		}
		
		/// <summary>
		/// Unlike the element table, this one also includes abstract descendants, because a moniker
		/// only refers to an element and does not create one.
		/// </summary>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(this.derivedClassMonikers == null);
			this.derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo modelRootClass = domainDataDirectory.GetDomainClass(Model.DomainClassId);
			Debug.Assert(modelRootClass != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> derivedClasses = modelRootClass.AllDescendants;
			if (derivedClasses != null)
			{
				foreach (DomainClassInfo descendant in derivedClasses)
				{
					DomainClassXmlSerializer domainClassSerializer = serializationContext.Directory.GetSerializer(descendant.Id);
					if (domainClassSerializer != null)
					{
						string monikerTagName = domainClassSerializer.MonikerTagName;
						if (!String.IsNullOrEmpty(monikerTagName))
						{
							Debug.Assert(!this.derivedClassMonikers.ContainsKey(monikerTagName));
							// Dictionary.Add throws on a duplicate moniker tag name in release
							// builds as well.
							this.derivedClassMonikers.Add(monikerTagName, descendant);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Serializes the specified moniker.
		/// Throws ArgumentNullException is any parameter is null.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Moniker instance to serialize.</param>
		/// <param name="writer">XmlWriter to write XML to.</param>
		/// <param name="sourceRolePlayer">An instance of a ModelElement to write the moniker for. May be null.</param>
		/// <param name="relSerializer">An instance of a DomainRelationshipXmlSerializer
		/// the role of which will should be written into the moniker.</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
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
			Debug.Assert(writer != null);
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null)
			{
				throw new ArgumentNullException("sourceRolePlayer");
			}
			Debug.Assert(relSerializer != null);
			if (relSerializer == null)
			{
				throw new ArgumentNullException("relSerializer");
			}
			
			// Moniker element
			//     Moniker id
			string monikerDataString = this.CalculateQualifiedName(serializationContext.Directory, element);
			// For Model, the qualified name is its Id in "D" form, which is the form
			// CreateMonikerInstance normalises to. This keeps written and read monikers matching.
			Debug.Assert(!String.IsNullOrEmpty(monikerDataString));
			writer.WriteStartElement(this.MonikerTagName);
			writer.WriteAttributeString(this.MonikerAttributeName, monikerDataString);
			writer.WriteEndElement();
		}
		#endregion
		#region Public Methods
		/// <summary>
		/// Serializes the specified ModelElement.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ModelElement to serialize.</param>
		/// <param name="writer">XmlWriter to write XML to.</param>
		/// <param name="rootElementSettings">Settings for the root element; may be null.</param>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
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
			Debug.Assert(writer != null);
			if (writer == null)
			{
				throw new ArgumentNullException("writer");
			}
			
			//  Model instance element
			if (rootElementSettings != null && !String.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(this.XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(this.XmlTagName);
			//     Xml Schema version
			if (rootElementSettings != null && rootElementSettings.Version != null)
				writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			//     Model instance id attribute.
			writer.WriteAttributeString("Id", element.Id.ToString("D", CultureInfo.CurrentCulture));
			//     Class properties
			WritePropertiesAsAttributes(serializationContext, element, writer);
			// Child elements are skipped after a failure, but the end element is still written so
			// the XML remains balanced.
			if (!serializationContext.Result.Failed)
			{
				// Child elements
				WriteElements(serializationContext, element, writer);
			}
			//  Model instance end element
			writer.WriteEndElement();
		}
		#endregion
		#region Attribute Write Methods
		/// <summary>
		/// Writes static properties of the the specified model element as XmlAttributes.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Model element to write static properties of.</param>
		/// <param name="writer">XmlWriter to write XML to.</param>
		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Each property is omitted when it equals the default string shown, unless
			// WriteOptionalPropertiesWithDefaultValue is set. For example, UseNullables set to
			// "Native" writes nothing. Reading an omitted attribute leaves the property unchanged,
			// so the saved file depends on those defaults.
			Model modelRoot = element as Model;
			Debug.Assert(modelRoot != null, "Expecting an instance of Model");
			// Property 'UseNullables'
			if (!serializationContext.Result.Failed)
			{
				NullableUsage propertyValue = modelRoot.UseNullables;
				string propertyValueString = SerializationUtilities.GetString<NullableUsage>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					// The comparisons are ordinal against the converted string. They depend on
					// GetString producing exactly these spellings, such as lowercase "true" and
					// "false".
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "Native") != 0)
					{
						writer.WriteAttributeString("useNullables", propertyValueString);
					}
				}
			}
			// Property 'CaseOfPrivateFields'
			if (!serializationContext.Result.Failed)
			{
				FieldCase propertyValue = modelRoot.CaseOfPrivateFields;
				string propertyValueString = SerializationUtilities.GetString<FieldCase>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "CamelcaseUnderscore") != 0)
					{
						writer.WriteAttributeString("caseOfPrivateFields", propertyValueString);
					}
				}
			}
			// Property 'UseBaseClass'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.UseBaseClass;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "true") != 0)
					{
						writer.WriteAttributeString("useBaseClass", propertyValueString);
					}
				}
			}
			// Property 'BaseClassName'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.BaseClassName;
				if (!serializationContext.Result.Failed)
				{
					// A null string property is never written, whatever the options. Only a
					// non-null value that differs from the default, or any non-null value when
					// optional defaults are requested, is written.
					if (propertyValue != null && (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValue, "Retina.Entity") != 0))
					{
						writer.WriteAttributeString("baseClassName", propertyValue);
					}
				}
			}
			// Property 'GeneratesDoubleDerived'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.GeneratesDoubleDerived;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "true") != 0)
					{
						writer.WriteAttributeString("generatesDoubleDerived", propertyValueString);
					}
				}
			}
			// Property 'DoubleDerivedNameSuffix'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.DoubleDerivedNameSuffix;
				if (!serializationContext.Result.Failed)
				{
					if (propertyValue != null && (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValue, "Base") != 0))
					{
						writer.WriteAttributeString("doubleDerivedNameSuffix", propertyValue);
					}
				}
			}
			// Property 'UseGeneratedCodeAttribute'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.UseGeneratedCodeAttribute;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "true") != 0)
					{
						writer.WriteAttributeString("useGeneratedCodeAttribute", propertyValueString);
					}
				}
			}
			// Property 'AssemblyPath'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.AssemblyPath;
				if (!serializationContext.Result.Failed)
				{
					// This string has no default value. Null and empty values are both left out,
					// so an empty value reads back as whatever the property held before.
					if (!String.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("assemblyPath", propertyValue);
				}
			}
			// Property 'RetinaAssemblyName'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.RetinaAssemblyName;
				if (!serializationContext.Result.Failed)
				{
					if (propertyValue != null && (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValue, "Retina.Core") != 0))
					{
						writer.WriteAttributeString("retinaAssemblyName", propertyValue);
					}
				}
			}
			// Property 'UseVirtualProperties'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.UseVirtualProperties;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "true") != 0)
					{
						writer.WriteAttributeString("useVirtualProperties", propertyValueString);
					}
				}
			}
			// Property 'Namespace'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.Namespace;
				if (!serializationContext.Result.Failed)
				{
					if (!String.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("namespace", propertyValue);
				}
			}
			// Property 'ImplementINotifyPropertyChanged'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.ImplementINotifyPropertyChanged;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					// The default here is "false", unlike the flags above whose default is "true".
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "false") != 0)
					{
						writer.WriteAttributeString("implementINotifyPropertyChanged", propertyValueString);
					}
				}
			}
			// Property 'UseGenericRelations'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.UseGenericRelations;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "true") != 0)
					{
						writer.WriteAttributeString("useGenericRelations", propertyValueString);
					}
				}
			}
			// Property 'PropertyNameFilterExpression'
			if (!serializationContext.Result.Failed)
			{
				string propertyValue = modelRoot.PropertyNameFilterExpression;
				if (!serializationContext.Result.Failed)
				{
					if (!String.IsNullOrEmpty(propertyValue))
						writer.WriteAttributeString("propertyNameFilterExpression", propertyValue);
				}
			}
			// Property 'InitializeIListFields'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.InitializeIListFields;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "false") != 0)
					{
						writer.WriteAttributeString("initializeIListFields", propertyValueString);
					}
				}
			}
			// Property 'ImplementINotifyPropertyChanging'
			if (!serializationContext.Result.Failed)
			{
				bool propertyValue = modelRoot.ImplementINotifyPropertyChanging;
				string propertyValueString = SerializationUtilities.GetString<bool>(serializationContext, propertyValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || String.CompareOrdinal(propertyValueString, "false") != 0)
					{
						writer.WriteAttributeString("implementINotifyPropertyChanging", propertyValueString);
					}
				}
			}
		}
		#endregion
		#region Element Write Methods
		/// <summary>
		/// Writes all child elements of the specified element.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Element whose child elements to write.</param>
		/// <param name="writer">XmlWriter to write XML to.</param>
		protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			Model modelRoot = element as Model;
			Debug.Assert(modelRoot != null, "Expecting an instance of Model!");
			if (!serializationContext.Result.Failed)
				WriteChildElements(serializationContext, modelRoot, writer);
		}
		
		/// <summary>
		/// Writes child elements of Model element.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">The element to write child to.</param>
		/// <param name="writer">The writer to use to write XML to.</param>
		private static void WriteChildElements(SerializationContext serializationContext, Model element, XmlWriter writer)
		{
			// The "classes" wrapper is written only when there is at least one link. On reading,
			// its absence simply means the model has no classes.
			ReadOnlyCollection<ModelHasClass> classes = ModelHasClass.GetLinksToClasses(element);
			if (!serializationContext.Result.Failed && classes.Count > 0)
			{
				writer.WriteStartElement("classes");
				Type relationClassType = typeof(ModelHasClass);
				foreach (ModelHasClass link in classes)
				{
					// The loop stops at the first failure. The wrapper end element below is still
					// written.
					if (serializationContext.Result.Failed)
					{
						break;
					} 
					else if (link.GetType() != relationClassType)
					{
						DomainClassXmlSerializer linkInstanceSerializer = serializationContext.Directory.GetSerializer(link.GetDomainClass().Id);
						Debug.Assert(linkInstanceSerializer != null, "Cannot find serializer for " + link.GetDomainClass().Name + "!");
						linkInstanceSerializer.Write(serializationContext, link, writer);
					}
					else
					{
						ModelElement child = link.Class;
						DomainClassXmlSerializer childSerializer = serializationContext.Directory.GetSerializer(child.GetDomainClass().Id);
						Debug.Assert(childSerializer != null, "Cannot find serializer for " + child.GetDomainClass().Name + "!");
						childSerializer.Write(serializationContext, child, writer);
					}
				}
				writer.WriteEndElement();
			}
		}
		#endregion
		#region Custom Methods
		/// <summary>
		/// Calculates the qualified name - a semicolon-separated chain of unescaped Id's - of the specified ModelElement.
		/// </summary>
		/// <param name="directory">Serializer directory to get serializers from. Cannot be null.</param>
		/// <param name="element">Element to calculate qualified name for. Cannot be null.</param>
		/// <returns>A qualified name of the ModelElement.</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			
			Model modelRoot = element as Model;
			Debug.Assert(modelRoot != null, "Expecting an instance of Model!");
			
			// The qualified name is a single Id with no parent chain. The Model is the root, so
			// nothing qualifies it.
			return modelRoot.Id.ToString("D", CultureInfo.CurrentCulture);
		}
		
		/// <summary>
		/// Gets an XML attribute value to serialized for a specified instance of Model.
		/// </summary>
		/// <param name="directory">Serializer directory to get serializers from. Cannot be null.</param>
		/// <param name="element">Instance of Model to calculate XML attribute value for. Cannot be null.</param>
		/// <returns>String that serves as an attribute's moniker.</returns>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			
			// An empty qualifier means Model monikers carry no extra qualification beyond the Id.
			return String.Empty;
		}
		#endregion
		#region Schema Validation
		/// <summary>
		/// Reports schema validation errors to the serialization context.
		/// </summary>
		private sealed class RetinaDesignerSerializationBehaviorSchemaValidationCallback
		{
			private SerializationContext serializationContext;
			private XmlReader reader;
			
			internal RetinaDesignerSerializationBehaviorSchemaValidationCallback(SerializationContext serializationContext)
			{
				Debug.Assert(serializationContext != null);
				this.serializationContext = serializationContext;
			}
			
			/// <summary>
			/// The reader being validated.
			/// </summary>
			internal XmlReader Reader
			{
				[DebuggerStepThrough]
				set { this.reader = value; }
			}
			
			/// <summary>
			/// Handles a validation event by logging the error.
			/// </summary>
			internal void Handler(object sender, ValidationEventArgs e)
			{
				Debug.Assert(this.serializationContext != null);
				if (this.serializationContext != null)
				{
					// The reader field may still be null if an event is raised before
					// ReadRootElement assigns it.
					RetinaDesignerSerializationBehaviorSerializationMessages.SchemaValidationError(this.serializationContext, this.reader, e.Message);
				}
			}
		}
		#endregion
	}
}
