using System;
using System.CodeDom.Compiler;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.ComponentModel;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using EnvDTE;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml;
using Microsoft.VisualStudio.TextTemplating;

namespace Retina.Designer
{
	#region Serializer

	/// <summary>
	/// Serializer for ManyToOneRelation.
	/// </summary>
	public class ManyToOneRelationSerializer : DomainRelationshipXmlSerializer
	{
		#region Member variables

		/// <summary>
		/// Lookup table to speed up derived domain class info.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClasses = null;

		/// <summary>
		/// Lookup table to speed up derived domain class moniker info.
		/// </summary>
		private Dictionary<string, DomainClassInfo> derivedClassMonikers = null;

		#endregion Member variables

		#region Constructor(s)

		/// <summary>
		/// Constructs the ManyToOneRelationSerializer.
		/// </summary>
		public ManyToOneRelationSerializer()
		{
		}

		#endregion Constructor(s)

		#region XmlSerializer specific

		/// <summary>
		/// Gets the xml tag name used to serialize.
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get
			{
				return "manyToOneRelation";
			}
		}

		/// <summary>
		/// Gets the moniker tag name used to serialize.
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get
			{
				return "manyToOneRelationMoniker";
			}
		}

		/// <summary>
		/// Gets the attribute name used to serialize monikers.
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get
			{
				return "Id";
			}
		}

		#endregion XmlSerializer specific

		#region Read

		/// <summary>
		/// Reads an instance of ManyToOneRelation from the given 'reader'.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ModelElement instance to be populated from the 'reader'.</param>
		/// <param name="reader">XmlReader.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null)
				throw new ArgumentNullException("reader");

			// read element attributes if any from the reader and populate the 'element'
			this.ReadPropertiesFromAttributes(serializationContext, element, reader);
			// Attribute errors stop further reading, but the final Skip below still runs so the
			// reader always ends past this element.
			if (!serializationContext.Result.Failed)
			{
				// read element contents if any from the reader and populate the 'element'
				if (!reader.IsEmptyElement)
				{
					// navigate to the first child element if any
					SerializationUtilities.SkipToFirstChild(reader);

					// deserialize target role player ...
					this.ReadTargetRolePlayer(serializationContext, element, reader);

					// deserialize other child elements if any ...
					while ((!serializationContext.Result.Failed) &&
							(!reader.EOF) && (reader.NodeType == XmlNodeType.Element))
					{
						this.ReadElements(serializationContext, element, reader);
						// ReadElements reads nothing here, so any element still present at this
						// point is unexpected and is skipped to keep the loop moving.
						if ((!serializationContext.Result.Failed) &&
							(!reader.EOF) && (reader.NodeType == XmlNodeType.Element))
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
						}
					} // end of while (child elements)
				}
				else
				{
					// An empty element cannot contain the target moniker, so the link would have
					// no target.
					RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ManyToOneRelation");
				}
			}

			// navigate to the end element if reader is not already at EOF
			SerializationUtilities.Skip(reader);
		}

		/// <summary>
		/// Read target role player from the given 'reader' and validates that it is a
		/// valid moniker, populates this moniker into the given 'newLink'.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ModelElement instance to be populated from the 'reader'.</param>
		/// <param name="reader">XmlReader.</param>
		protected virtual void ReadTargetRolePlayer(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null)
				throw new ArgumentNullException("reader");

			Moniker rolePlayerMoniker = null;
			DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(ModelClass.DomainClassId);
			Debug.Assert(serializer != null, "Cannot find serializer for ModelClass!");
			while ((!serializationContext.Result.Failed) &&
					(!reader.EOF) && (reader.NodeType == XmlNodeType.Element))
			{
				// Elements before the first moniker that this serializer recognises are reported
				// and skipped; the first match ends the loop. Any later elements are left for
				// ReadElements in Read.
				rolePlayerMoniker = serializer.TryCreateMonikerInstance(serializationContext, reader,
											((ManyToOneRelation)element).Source, ManyToOneRelation.DomainClassId, element.Partition);
				if (rolePlayerMoniker != null)
				{
					// Populate the target role player moniker here ...
					DomainRoleInfo.SetRolePlayerMoniker(element as ElementLink, ManyToOneRelation.TargetDomainRoleId, rolePlayerMoniker);
					// Skips past the moniker element so the reader is positioned on the next
					// sibling for the child loop in Read.
					SerializationUtilities.Skip(reader);
					break; // done, break out of the loop
				}
				RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
				SerializationUtilities.Skip(reader);
			} // end of while (child elements)
			// No recognised moniker was found among the children, so the link has no target and is
			// reported as dangling.
			if (rolePlayerMoniker == null)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ManyToOneRelation");
			}
		}

		/// <summary>
		/// Reads the XmlAttributes and populates the ModelElement.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ModelElement instance to be populated from the 'reader'.</param>
		/// <param name="reader">XmlReader.</param>
		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext,
						ModelElement element, XmlReader reader)
		{
			ManyToOneRelation relationship = element as ManyToOneRelation;
			Debug.Assert(relationship != null, "Expecting an instance of ManyToOneRelation");

			//
			// AllowNull
			//
			if (!serializationContext.Result.Failed)
			{
				string value = reader.GetAttribute("allowNull");
				if (value != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
					{
						relationship.AllowNull = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "allowNull", typeof(bool), value);
					}
				}

			}

			//
			// IsReference
			//
			if (!serializationContext.Result.Failed)
			{
				string value = reader.GetAttribute("isReference");
				if (value != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
					{
						relationship.IsReference = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isReference", typeof(bool), value);
					}
				}

			}

			//
			// LazyLoad
			//
			if (!serializationContext.Result.Failed)
			{
				string value = reader.GetAttribute("lazyLoad");
				if (value != null)
				{
					LazyLoadMode propertyValue;
					if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
					{
						relationship.LazyLoad = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoad", typeof(LazyLoadMode), value);
					}
				}

			}

			//
			// ProxyType
			//
			if (!serializationContext.Result.Failed)
			{
				string value = reader.GetAttribute("proxyType");
				if (value != null)
				{
					string propertyValue;
					if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
					{
						relationship.ProxyType = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "proxyType", typeof(string), value);
					}
				}

			}

			//
			// LazyLoadUsingProxy
			//
			if (!serializationContext.Result.Failed)
			{
				string value = reader.GetAttribute("lazyLoadUsingProxy");
				if (value != null)
				{
					bool propertyValue;
					if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
					{
						relationship.LazyLoadUsingProxy = propertyValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoadUsingProxy", typeof(bool), value);
					}
				}

			}

            //
            // ChildPosition
            //
            if (!serializationContext.Result.Failed)
            {
                string value = reader.GetAttribute("childPosition");
                if (value != null)
                {
                    string propertyValue;
                    if (SerializationUtilities.TryGetValue(SerializationUtilities.UnescapeXmlString(value), out propertyValue))
                    {
                        relationship.ChildPosition = propertyValue;
                    }
                    else
                    {
                        RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "childPosition", typeof(string), value);
                    }
                }
            }
		}

        /// <summary>
        /// Reads child elements if any from the given 'reader' and populates the XmlAttributes.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="element">ModelElement instance to be populated from the 'reader'.</param>
        /// <param name="reader">XmlReader.</param>
        protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
        {
        }

        /// <summary>
        /// Create an instance of ModelElement, (if the 'reader' points to Xml naming a class or a diagram that matches
        /// the domain class or the diagram being deserialized).
        /// Note: This is called for top-level elements only.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="reader">XmlReader to look for XML tag.</param>
        /// <param name="partition">Partition where the new element to be created.</param>
        /// <returns>An instance of the relationship being serialized if the 'reader' points to matching xml.</returns>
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

            return this.InternalTryCreateInstance(serializationContext, reader, partition, false);
        }

        /// <summary>
        /// Create an instance of ElementLink for its derived type, if the 'reader' points to some Xml tag representing its derived type.
        /// This is called for roles here to support the declaration of a base type and allow participation by derived types.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="reader">XmlReader to look for XML tag.</param>
        /// <param name="partition">Partition where the new element to be created.</param>
        /// <returns>An instance of the relationship being serialized if the reader points to matching xml.</returns>
        public override ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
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

            return this.InternalTryCreateInstance(serializationContext, reader, partition, true) as ElementLink;
        }

		/// <summary>
		/// Internal method to create an instance of ModelElement (if the 'reader' points to Xml naming a class or
		/// a diagram that matches the domain class or the diagram being serialized or naming a derived class
		/// of a domain class or a diagram).
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to look for XML tag.</param>
		/// <param name="partition">Partition where the new element to be created.</param>
		/// <param name="derivedTypesOnly">true, if only derived type needs to be matched; false if both base and derived types need to be considered for match.</param>
		/// <returns>An instance of the relationship being serialized if the 'reader' points to matching xml.</returns>
		private ModelElement InternalTryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition, bool derivedTypesOnly)
		{
			// fail if reader cannot provide more content or is not positioned on an element
			ModelElement newElement = null;
			if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == XmlNodeType.Element))
			{
				string elementName = reader.LocalName;
				// Only the exact base tag creates an instance directly; derived-only lookups skip
				// this branch so a base instance is never created where a subtype is required.
				if (!derivedTypesOnly && (string.Compare(elementName, this.XmlTagName, StringComparison.CurrentCulture) == 0))
				{
					newElement = this.CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// Make sure the lookup table is constructed ...
					if (derivedClasses == null)
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClasses != null);
					DomainClassInfo domainClassInfo = null;
					// Look it up from the cache first ...
					if (derivedClasses.TryGetValue(elementName, out domainClassInfo) && (domainClassInfo != null))
					{
						// The derived class's own serializer creates the instance, so subtype
						// construction logic is applied.
						ManyToOneRelationSerializer serializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToOneRelationSerializer;
						Debug.Assert(serializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						newElement = serializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}
			return newElement;
		}

		/// <summary>
		/// Create an instance of ModelElement, (if the 'reader' points to the XML type that indicates creating an instance of this type).
		///  
        /// This method also looks for the Optional ID attribute on the Element. The Guid from the  attribute is used when creating
        /// the element. If the attribute is not there, a new guid is created.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to look for XML tag.</param>
		/// <param name="partition">Partition where the new element to be created.</param>
		/// <returns>An instance of the element being serialized if the 'reader' points to matching xml.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// try to read the attribute value of 'id', if available
			string idValue = reader.GetAttribute("Id");

			// The guid is the element's identity; a missing Id gets a fresh guid with a warning,
			// while a malformed one is reported and yields null.
			Guid guid;
			try
			{
				// read the optional attribute 'id' if available, otherwise create a new one

				if (string.IsNullOrEmpty(idValue))
				{
					guid = Guid.NewGuid();
					RetinaDesignerSerializationBehaviorSerializationMessages.MissingId(serializationContext, reader, guid);
				}
				else
				{
					guid = new Guid(idValue);
				}

				// Both role players start as placeholders; the target is filled from its moniker
				// later in ReadTargetRolePlayer.
				return new ManyToOneRelation(partition,
					new RoleAssignment[] { RoleAssignment.CreatePlaceholderRoleAssignment(ManyToOneRelation.SourceDomainRoleId), RoleAssignment.CreatePlaceholderRoleAssignment(ManyToOneRelation.TargetDomainRoleId) },
					new PropertyAssignment[] { new PropertyAssignment(ElementFactory.IdPropertyAssignment, guid) });
					
			}
			catch (ArgumentNullException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
			}
			catch (FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
			}
			catch (OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
			}
			// Reached only after an invalid Id has been reported.
			return null;
		}

		/// <summary>
		/// Construct the lookup table for derived domain class info.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain data directory.</param>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);
			derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToOneRelation.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> domainClasses = domainClassInfo.AllDescendants;
			if (domainClasses != null)
			{
				foreach (DomainClassInfo classInfo in domainClasses)
				{
					Type type = classInfo.ImplementationClass;
					// Abstract classes cannot be instantiated, so their tags are not added to the
					// table.
					if (!type.IsAbstract)
					{
						DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(classInfo.Id);
						if (serializer != null)
						{
							string tagName = serializer.XmlTagName;
							if (!string.IsNullOrEmpty(tagName))
							{
								// Each concrete descendant must have a distinct tag; a duplicate
								// would make Add throw.
								Debug.Assert(!derivedClasses.ContainsKey(tagName));
								derivedClasses.Add(tagName, classInfo);
							}
						}
					}
					else
					{
						//ignore for abstract classes ...
					}
				}
			}
		}

		#endregion Read

		#region Write

		#region Support for Moniker

		/// <summary>
		/// Create an instance of a Moniker to serialize a role player.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="reader">XmlReader to look for XML tag.</param>
		/// <param name="sourceRolePlayer">Source role player of the relationship instance to be created.</param>
		/// <param name="relDomainClassId">DomainClassId of this relationship type.</param>
		/// <param name="partition">Partition to be used to resolve the moniker.</param>
		/// <returns>A valid moniker if the XML is valid to represent a moniker; null otherwise.</returns>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext,
			XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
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

			Moniker moniker = null;
			// fail if reader cannot provide more content or is not positioned on an element
			if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == XmlNodeType.Element))
			{
				string elementName = reader.LocalName;
				if (string.Compare(elementName, this.MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					moniker = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// Make sure the lookup table is constructed ...
					if (derivedClassMonikers == null)
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					Debug.Assert(derivedClassMonikers != null);
					DomainClassInfo domainClassInfo = null;
					// Look it up from the cache first ...
					if (derivedClassMonikers.TryGetValue(elementName, out domainClassInfo) && (domainClassInfo != null))
					{
						ManyToOneRelationSerializer serializer = serializationContext.Directory.GetSerializer(domainClassInfo.Id) as ManyToOneRelationSerializer;
						Debug.Assert(serializer != null, "Cannot find serializer for " + domainClassInfo.Name + "!");
						moniker = serializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}
			return moniker;
		}

        /// <summary>
        /// Create an instance of a moniker to serialize a role player.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="reader">XmlReader to look for XML tag.</param>
        /// <param name="sourceRolePlayer">Source role player of the relationship instance to be created.</param>
        /// <param name="relDomainClassId">DomainClassId of this relationship type.</param>
        /// <param name="partition">Partition to be used to resolve the moniker.</param>
        /// <returns>A valid moniker if the XML is valid to represent a moniker; null otherwise.</returns>
        protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
        {
			// first try to read the attribute value of 'Id', if available
			string monikerStr = SerializationUtilities.UnescapeXmlString(reader.GetAttribute(this.MonikerAttributeName));
			// A missing or empty Id attribute cannot form a moniker, so it is reported and null is
			// returned.
			if (string.IsNullOrEmpty(monikerStr))
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, this.MonikerAttributeName);
				return null;
			}
			try
			{
				Guid guid = new Guid(monikerStr);
				// Normalising to the "D" format (hyphenated, no braces) makes differently written
				// ids in the file produce the same moniker key as the one written by
				// CalculateQualifiedName.
				monikerStr = guid.ToString("D", CultureInfo.CurrentCulture); // fully-qualified moniker
				Moniker moniker = new Moniker(new MonikerKey(monikerStr, relDomainClassId, ManyToOneRelation.DomainClassId, partition.Store), partition.Store);
				// set the location information
				moniker.Location = serializationContext.Location;
				// The cast will succeed only on .Net 2.0 onwards ...
				IXmlLineInfo xmlLineInfo = reader as IXmlLineInfo;
				// Line and column are recorded, when the reader supplies them, so resolution
				// errors can point to the place in the file.
				if (xmlLineInfo != null)
				{
					moniker.Line = xmlLineInfo.LineNumber;
					moniker.Column = xmlLineInfo.LinePosition;
				}
				return moniker;
			}
			catch (FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, this.MonikerAttributeName, typeof(Guid), monikerStr);
				return null;
			}
			catch (OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, this.MonikerAttributeName, typeof(Guid), monikerStr);
				return null;
			}
        }

		/// <summary>
		/// Construct the lookup table for derived domain class moniker info.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="domainDataDirectory">Domain data directory.</param>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);
			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToOneRelation.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			ReadOnlyCollection<DomainClassInfo> domainClasses = domainClassInfo.AllDescendants;
			if (domainClasses != null)
			{
				foreach (DomainClassInfo classInfo in domainClasses)
				{
					DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(classInfo.Id);
					if (serializer != null)
					{
						string tagName = serializer.MonikerTagName;
						if (!string.IsNullOrEmpty(tagName))
						{
							// Moniker tags are gathered for all descendants, abstract ones
							// included, unlike the instance table.
							Debug.Assert(!derivedClassMonikers.ContainsKey(tagName));
							derivedClassMonikers.Add(tagName, classInfo);
						}
					}
				}
			}
		}

		/// <summary>
		/// Serializes a moniker to role player given a moniker.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">Relationship instance being serialized.</param>
		/// <param name="writer">XmlReader writer to write the XML representation.</param>
		/// <param name="sourceRolePlayer">Target role player being serialized.</param>
		/// <param name="relSerializer">Relationship serializer to do this work.</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer,
			ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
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
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null)
				throw new ArgumentNullException("sourceRolePlayer");
			Debug.Assert(relSerializer != null);
			if (relSerializer == null)
				throw new ArgumentNullException("relSerializer");

			// A link is always referred to by its own guid string.
			string monikerStr = this.CalculateQualifiedName(serializationContext.Directory, element);
			Debug.Assert(!string.IsNullOrEmpty(monikerStr));

			writer.WriteStartElement(this.MonikerTagName);
			writer.WriteAttributeString(this.MonikerAttributeName, monikerStr);
			writer.WriteEndElement();
		}

		#endregion Support for Moniker

        #region Support for RootElement
        /// <summary>
        /// Writes an instance of a Relationship.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="element">ModelElement instance to be serialized.</param>
        /// <param name="writer">XmlWriter.</param>
        /// <param name="rootElementSettings">Settings to be used while writing the root element.</param>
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

            // write xml tag for element
            if ((rootElementSettings != null) && (!string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace)))
                writer.WriteStartElement(this.XmlTagName, rootElementSettings.SchemaTargetNamespace);
            else
                writer.WriteStartElement(this.XmlTagName);

            // The four-part version is written only when settings supply it.
            if ((rootElementSettings != null) && (rootElementSettings.Version != null))
                writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));

            // write class id of the ModelElement
            writer.WriteAttributeString("Id", element.Id.ToString("D", CultureInfo.CurrentCulture));

            // write properties (if any) declared as xml attributes
            this.WritePropertiesAsAttributes(serializationContext, element, writer);

            // write elements (if any) that needs to serialized
            ManyToOneRelation link = element as ManyToOneRelation;
            Debug.Assert(link != null, "Expecting an instance of ManyToOneRelation!");
            // Serialize the Target role player
            ModelElement rolePlayer = link.Target;
            // The target is written as a moniker by its own serializer, not nested in full, and
            // before the child elements, matching the read order.
            DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(rolePlayer.GetDomainClass().Id);
            Debug.Assert(serializer != null, "Cannot find serializer for " + rolePlayer.GetDomainClass().Name + "!");
            serializer.WriteMoniker(serializationContext, rolePlayer, writer, link.Source, this);
            if (!serializationContext.Result.Failed)
            {
                // Serialize any child elements ...
                this.WriteElements(serializationContext, element, writer);
            }
            // The end tag is written even when writing failed, so the XML stays well formed.
            writer.WriteEndElement();
        }

        #endregion Support for RootElement

        /// <summary>
        /// Writes properties as XmlAttributes of an instance of Relationship.
        /// </summary>
        /// <param name="serializationContext">Serialization context.</param>
        /// <param name="element">ModelElement instance being serialized.</param>
        /// <param name="writer">XmlWriter.</param>
		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext,
						ModelElement element, XmlWriter writer)
		{
			ManyToOneRelation relationship = element as ManyToOneRelation;
			Debug.Assert(relationship != null, "Expecting an instance of ManyToOneRelation");

			//
			// AllowNull
			//
			if (!serializationContext.Result.Failed)
			{
				bool defaultValue = relationship.AllowNull;
				string value = SerializationUtilities.GetString(serializationContext, defaultValue);
				if (!serializationContext.Result.Failed)
				{
					// False is the default, so it is written only if it differs or if defaults are
					// requested. This must match the reader, which leaves the property unchanged
					// when the attribute is absent.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(value, "false") != 0)
					{
						writer.WriteAttributeString("allowNull", value);
					}
				}

			}

			//
			// IsReference
			//
			if (!serializationContext.Result.Failed)
			{
				bool defaultValue = relationship.IsReference;
				string value = SerializationUtilities.GetString(serializationContext, defaultValue);
				if (!serializationContext.Result.Failed)
				{
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(value, "false") != 0)
					{
						writer.WriteAttributeString("isReference", value);
					}
				}

			}

			//
			// LazyLoad
			//
			if (!serializationContext.Result.Failed)
			{
				LazyLoadMode defaultValue = relationship.LazyLoad;
				string value = SerializationUtilities.GetString(serializationContext, defaultValue);
				if (!serializationContext.Result.Failed)
				{
					// "On" is treated as the default here, so the attribute is omitted when the
					// value equals it.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(value, "On") != 0)
					{
						writer.WriteAttributeString("lazyLoad", value);
					}
				}

			}

			//
			// ProxyType
			//
			if (!serializationContext.Result.Failed)
			{
				string defaultValue = relationship.ProxyType;
				if (!serializationContext.Result.Failed)
				{
					// A null proxy type is never written; an empty one is written only when
					// defaults are requested.
					if (defaultValue != null && (serializationContext.WriteOptionalPropertiesWithDefaultValue || string.CompareOrdinal(defaultValue, string.Empty) != 0))
					{
						writer.WriteAttributeString("proxyType", defaultValue);
					}
				}
			}

			//
			// LazyLoadUsingProxy
			//
			if (!serializationContext.Result.Failed)
			{
				bool defaultValue = relationship.LazyLoadUsingProxy;
				string value = SerializationUtilities.GetString(serializationContext, defaultValue);
				if (!serializationContext.Result.Failed)
				{
					// This value is always written, even when it is false.
					writer.WriteAttributeString("lazyLoadUsingProxy", value);
				}
			}

            //
            // ChildPosition
            //
            if (!serializationContext.Result.Failed)
            {
                string defaultValue = relationship.ChildPosition;
                if (!serializationContext.Result.Failed)
                {
                    // Null and empty positions are both omitted, whatever
                    // WriteOptionalPropertiesWithDefaultValue says.
                    if (!string.IsNullOrEmpty(defaultValue))
                        writer.WriteAttributeString("childPosition", defaultValue);
                }
            }
		}

        /// <summary>
        /// Writes child elements if any as XmlElements
        /// </summary>
        /// <param name="serializationContext">serialization context</param>
        /// <param name="element">ModelElement instance being serialized.</param>
        /// <param name="writer">XmlWriter.</param>
        protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
        {
        }

		#endregion Write

		#region Output Tree Structure

		/// <summary>
		/// Computes the qualified path of the element.
		/// </summary>
		/// <param name="directory">The XML serializer directory.</param>
		/// <param name="element">The model element for which the prefix should be calculated.</param>
		/// <returns>The prefix of the model element.</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");

			ManyToOneRelation rel = element as ManyToOneRelation;
			Debug.Assert((rel != null), "Expecting an instance of ManyToOneRelation!");

			// Use guid as the moniker for ManyToOneRelation
			return rel.Id.ToString("D", CultureInfo.CurrentCulture);
		}

		/// <summary>
		/// Computes the qualifier for a model element.
		/// </summary>
		/// <remarks>In the Xml file, a model element can refer to another element in terms of the fully qualified name. This could
		/// however lead to a rather verbose Xml file. To limit the verbosity the qualifier can be used. </remarks>
		/// <remarks>Qualifiers are generated automatically by calling CalculateQualifiedName() upon the parent of the current element.
		/// The qualifier of a class is normally the fully qualified name of the parent, but can be refined by making use of
		/// serialization behavior. </remarks>
		/// <param name="directory">The XML serializer directory.</param>
		/// <param name="element">The model element that needs to be serialized.</param>
		/// <returns>The qualifier of the element.</returns>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			Debug.Assert(directory != null);
			if (directory == null)
				throw new ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (element == null)
				throw new ArgumentNullException("element");

			// relationship instance does not have a qualifier of its own and always
			// assumes the qulifier of an emebedding ModelElement e.g. ModelRoot.
			return string.Empty;
		}

		/// <summary>
		/// Converts a moniker string to a moniker instance.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="sourceElement">Source element in the relationship instance.</param>
		/// <param name="domainClassId">Target domain class of the moniker string to be resolved.</param>
		/// <param name="monikerString">Moniker string in its unqualified form.</param>
		/// <param name="store">Store to be used to resolve the moniker within.</param>
		/// <returns>A moniker instance if conversion is successful; null otherwise.</returns>
		public override Moniker MonikerizeReference(SerializationContext serializationContext, ModelElement sourceElement,
			Guid domainClassId, string monikerString, Store store)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new ArgumentNullException("serializationContext");
			Debug.Assert(sourceElement != null);
			if (sourceElement == null)
				throw new ArgumentNullException("sourceElement");
			Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			Debug.Assert(!string.IsNullOrEmpty(monikerString));
			if (string.IsNullOrEmpty(monikerString))
				throw new ArgumentNullException("monikerString");
			Debug.Assert(store != null);
			if (store == null)
				throw new ArgumentNullException("store");

			MonikerKey monikerKey = null;
			// A fully qualified string is used as is; otherwise the source element's qualifier is
			// prefixed with a slash, so "Order" under qualifier "root" becomes "root/Order". An
			// empty qualifier yields "/Order".
			if (SimpleMonikerResolver.IsFullyQualified(monikerString))
			{
				monikerKey = new MonikerKey(monikerString, ManyToOneRelation.DomainClassId, domainClassId, store);
			}
			else
			{
				DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(sourceElement.GetDomainClass().Id);
				Debug.Assert(serializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				string parentQualifier = serializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				monikerKey = new MonikerKey(string.Format(CultureInfo.CurrentCulture, "{0}/{1}", parentQualifier, monikerString),
					ManyToOneRelation.DomainClassId, domainClassId, store);
			}

			return new Moniker(monikerKey, store);
		}

		/// <summary>
		/// Serializes the reference qua the passed-in parent source element and target element based on the context.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="sourceElement">Source element in the relationship instance.</param>
		/// <param name="targetElement">Target element in the relationship instance.</param>
		/// <returns>The serialized reference.</returns>
		public override string SerializeReference(SerializationContext serializationContext, ModelElement sourceElement, ModelElement targetElement)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null)
				throw new ArgumentNullException("serializationContext");
			// Checks each qualifier; only when source and target share the same non-empty
			// qualifier is the prefix "qualifier/" stripped, giving the local form. For example,
			// with qualifier "root" and qualified name "root/Order", the result is "Order". If the
			// remainder is itself fully qualified, the full name is kept so it still resolves on
			// read.
			Debug.Assert(sourceElement != null);
			if (sourceElement == null)
				throw new ArgumentNullException("sourceElement");
			Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			Debug.Assert(targetElement != null);
			if (targetElement == null)
				throw new ArgumentNullException("targetElement");
			Debug.Assert(targetElement is ModelClass, "Expecting an instance of ModelClass!");

			DomainClassXmlSerializer serializer = serializationContext.Directory.GetSerializer(targetElement.GetDomainClass().Id);
			Debug.Assert(serializer != null, "Cannot find serializer for " + targetElement.GetDomainClass().Name + "!");
			string qualifiedName = serializer.CalculateQualifiedName(serializationContext.Directory, targetElement);
			string qualifier = serializer.GetMonikerQualifier(serializationContext.Directory, targetElement);
			if (!string.IsNullOrEmpty(qualifier))
			{
				DomainClassXmlSerializer sourceRolePlayerSerializer = serializationContext.Directory.GetSerializer(sourceElement.GetDomainClass().Id);
				Debug.Assert(sourceRolePlayerSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				string parentQualifier = sourceRolePlayerSerializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				if (string.Compare(qualifier, parentQualifier, StringComparison.CurrentCulture) == 0)
				{
					Debug.Assert(qualifiedName.StartsWith(qualifier + "/", StringComparison.CurrentCulture));
					string localFormMoniker = qualifiedName.Substring(qualifier.Length + 1);
					// Now check if this is a fully-qualified moniker ...
					if (!SimpleMonikerResolver.IsFullyQualified(localFormMoniker))
						qualifiedName = localFormMoniker;
				}
			}
			return qualifiedName;
		}

		#endregion Output Tree Structure

		#region Other Overides of DomainRelationshipXmlSerializer

		/// <summary>
		/// Returns true if this serializer keeps the instances' ids.
		/// </summary>
		public override bool SerializesId
		{
			get
			{
				// Ids are kept, so Read expects an Id attribute and reports when it is absent.
				return true;
			}
		}

		/// <summary>
		/// True if all cross-file references should be represented using their fully qualified
		/// moniker, false to force consumer to use local form at each level in the containment
		/// hierarchy.
		/// </summary>
		public override bool UsesFullForm
		{
			get
			{
				// References are written in their fully qualified form.
				return true;
			}
		}

		#endregion Other Overides of DomainRelationshipXmlSerializer
	}
	#endregion Serializer
}
