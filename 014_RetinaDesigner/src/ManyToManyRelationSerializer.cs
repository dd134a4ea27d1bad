using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.VisualStudio.Modeling;

namespace Retina.Designer
{
	#region ManyToManyRelationSerializer
	public class ManyToManyRelationSerializer : DomainRelationshipXmlSerializer
	{
		#region Constructor
		/// <summary>
		/// Constructor
		/// </summary>
		public ManyToManyRelationSerializer()
		{
		}
		#endregion // Constructor
		#region ManyToManyRelationSerializer Specific
		/// <summary>
		/// Xml tag name used to persist this class
		/// </summary>
		public override string XmlTagName
		{
			[DebuggerStepThrough]
			get
			{
				return "manyToManyRelation";
			}
		}
		/// <summary>
		/// Xml tag name used to persist the moniker to the target role player
		/// </summary>
		public override string MonikerTagName
		{
			[DebuggerStepThrough]
			get
			{
				return "manyToManyRelationMoniker";
			}
		}
		/// <summary>
		/// Xml attribute name used to persist the  of the moniker to the target role player
		/// </summary>
		public override string MonikerAttributeName
		{
			[DebuggerStepThrough]
			get
			{
				return "Id";
			}
		}
		/// <summary>
		/// Read the contents of the XmlReader and populate the element with the values read.
		/// The ModelElement is already created, but not sited and without default values (alternatively,
		/// the store is in the loading state, so no rules are executed).  If your extensions require
		/// a fully configured element (for example, completely initialized relationships), you should
		/// override the DomainRelationshipXmlSerialize.EndDeserialization method.
		/// Read method for XmlSerializationBehavior class ManyToManyRelation.
		/// </summary>
		/// <param name="serializationContext">Serialization Context.</param>
		/// <param name="element">ManyToManyRelation instance to be deserialized.</param>
		/// <param name="reader">XmlReader to read serialized information from.</param>
		public override void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");

			ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed)
			{
				if (false == reader.IsEmptyElement)
				{
					// The first child must be the target moniker; ReadTargetRolePlayer consumes
					// it, so the loop below only sees elements after it.
					SerializationUtilities.SkipToFirstChild(reader);
					ReadTargetRolePlayer(serializationContext, element, reader);
					// Each pass gives ReadElements the chance to consume children; any element it
					// leaves is reported as unexpected and skipped, so the loop always advances
					// and cannot spin on the same node.
					while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == XmlNodeType.Element))
					{
						ReadElements(serializationContext, element, reader);
						if (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == XmlNodeType.Element))
						{
							RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
							SerializationUtilities.Skip(reader);
						}
					}
				}
				else
				{
					// An empty element has no room for a target moniker, so the link is reported
					// as dangling rather than silently created with one role player.
					RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ManyToManyRelation");
				}
			}
			// Runs on every path, including failure and the empty-element case, so the reader is
			// always left past this relationship's element for the caller.
			SerializationUtilities.Skip(reader);
		}
		/// <summary>
		/// Reads the role player of a relationship whose role player has been serialized as a child of the relationship.
		/// Represents the serialized ManyToManyRelation Read operation for the role player
		/// defined by the ManyToManyRelation.Target property in the domain model.
		/// </summary>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ManyToManyRelation instance to hold deserialized information.</param>
		/// <param name="reader">XmlReader to pull serialized data from.</param>
		/// <remarks>
		/// This method can be overridden to extend the standard serialization mechanism.
		/// </remarks>
		protected virtual void ReadTargetRolePlayer(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			Debug.Assert(reader != null);
			if (reader == null) throw new System.ArgumentNullException("reader");

			Moniker tpMoniker = null;
			DomainClassXmlSerializer tpSerializer = serializationContext.Directory.GetSerializer(ModelClass.DomainClassId);
			Debug.Assert(tpSerializer != null, "Cannot find serializer for ModelClass!");
			while (!serializationContext.Result.Failed && !reader.EOF && (reader.NodeType == XmlNodeType.Element))
			{
				// The source role player must already be set on the link, because it is passed to
				// the moniker factory as the context for the target reference.
				tpMoniker = tpSerializer.TryCreateMonikerInstance(serializationContext, reader, ((ManyToManyRelation)element).Source, ManyToManyRelation.DomainClassId, element.Partition);
				if (tpMoniker != null)
				{
					// The target is stored as a moniker, not an element; it is resolved later, so
					// a target defined further down the file can still be referenced.
					DomainRoleInfo.SetRolePlayerMoniker(element as ElementLink, ManyToManyRelation.TargetDomainRoleId, tpMoniker);
					SerializationUtilities.Skip(reader);
					// Only the first recognised moniker is taken; any later children are left for
					// ReadElements in the caller's loop.
					break;
				}
				else
				{
					// Elements before the moniker that are not recognised are reported and
					// skipped, so reading continues looking for a valid moniker.
					RetinaDesignerSerializationBehaviorSerializationMessages.UnexpectedXmlElement(serializationContext, reader);
					SerializationUtilities.Skip(reader);
				}
			}

			// Reached when no child produced a moniker, or when the context failed before one was
			// found; both leave the link without a target.
			if (tpMoniker == null)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.DanglingRelationship(serializationContext, reader, "ManyToManyRelation");
			}
		}
		/// <summary>
		/// Populates properties with the values from the XML attributes
		/// Used by the ManyToManyRelation Read method.
		/// </summary>
		/// <remarks>
		/// This method can be overridden to extend the standard serialization mechanism.
		/// </remarks>
		/// <param name="serializationContext">Serialization context.</param>
		/// <param name="element">ManyToManyRelation instance to hold deserialized information.</param>
		/// <param name="reader">XmlReader to pull serialized data from.</param>
		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			// Check types for consistency.
			ManyToManyRelation instence = element as ManyToManyRelation;
			// Only a debug check; in a release build a non-ManyToManyRelation element would fail
			// with a null reference at the first assignment below.
			Debug.Assert(instence != null, "Expecting an instance of ManyToManyRelation");

			// Do the following for attribute named allowNull
			if (!serializationContext.Result.Failed)
			{
				string allowNullValue = reader.GetAttribute("allowNull");
				// An absent attribute leaves the property at its existing value rather than
				// resetting it.
				if (allowNullValue != null)
				{
					bool allowNullValueValue;
					// An unparsable value is reported and ignored, not fatal; the property keeps
					// its existing value and later attributes are still read.
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(allowNullValue), out allowNullValueValue))
					{
						instence.AllowNull = allowNullValueValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "allowNull", typeof(bool), allowNullValue);
					}
				}
			}
			// Do the following for attribute named isReference
			if (!serializationContext.Result.Failed)
			{
				string isReferenceValue = reader.GetAttribute("isReference");
				if (isReferenceValue != null)
				{
					bool isReferenceValueValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(isReferenceValue), out isReferenceValueValue))
					{
						instence.IsReference = isReferenceValueValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "isReference", typeof(bool), isReferenceValue);
					}
				}
			}
			// Do the following for attribute named lazyLoad
			if (!serializationContext.Result.Failed)
			{
				string lazyLoadValue = reader.GetAttribute("lazyLoad");
				if (lazyLoadValue != null)
				{
					Retina.Designer.LazyLoadMode lazyLoadValueValue;
					// The enum is parsed by name, matching how WritePropertiesAsAttributes writes
					// it, so renaming an enum member breaks files already saved.
					if (SerializationUtilities.TryGetValue<Retina.Designer.LazyLoadMode>(SerializationUtilities.UnescapeXmlString(lazyLoadValue), out lazyLoadValueValue))
					{
						instence.LazyLoad = lazyLoadValueValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoad", typeof(Retina.Designer.LazyLoadMode), lazyLoadValue);
					}
				}
			}
			// Do the following for attribute named proxyType
			if (!serializationContext.Result.Failed)
			{
				string proxyTypeValue = reader.GetAttribute("proxyType");
				if (proxyTypeValue != null)
				{
					System.String proxyTypeValueValue;
					if (SerializationUtilities.TryGetValue<System.String>(SerializationUtilities.UnescapeXmlString(proxyTypeValue), out proxyTypeValueValue))
					{
						instence.ProxyType = proxyTypeValueValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "proxyType", typeof(System.String), proxyTypeValue);
					}
				}
			}
			// Do the following for attribute named lazyLoadUsingProxy
			if (!serializationContext.Result.Failed)
			{
				string lazyLoadUsingProxyValue = reader.GetAttribute("lazyLoadUsingProxy");
				if (lazyLoadUsingProxyValue != null)
				{
					bool lazyLoadUsingProxyValueValue;
					if (SerializationUtilities.TryGetValue<bool>(SerializationUtilities.UnescapeXmlString(lazyLoadUsingProxyValue), out lazyLoadUsingProxyValueValue))
					{
						instence.LazyLoadUsingProxy = lazyLoadUsingProxyValueValue;
					}
					else
					{
						RetinaDesignerSerializationBehaviorSerializationMessages.IgnoredPropertyValue(serializationContext, reader, "lazyLoadUsingProxy", typeof(bool), lazyLoadUsingProxyValue);
					}
				}
			}
		}
		/// <summary>
		/// Event hook method called before the ManyToManyRelationSerializer deserializes child elements.
		/// Elements must be processed fully by the function (e.g. sub-elements must also be read).
		/// This function can be used to read child elements that are not written using the
		/// XmlClassSerializationBehaviors roleXmlBehavior relationships.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="element">ManyToManyRelation instance to manipulate.</param>
		/// <param name="reader">Xml Reader instance, which is positioned on the first sub-element (without the "read" state, i.e. reader.NodeType is XmlNodeType.None).</param>
		protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}
		/// <summary>
		/// Reads a serialized ManyToManyRelation instance and recreates the
		/// corresponding ManyToManyRelation instance in memory.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="reader">XmlReader instance containing data to be deserialized.</param>
		/// <param name="partition">The partition in which the new instance should be created.</param>
		/// <returns>Null if the reader could not be used to instantiate a new ModelElement, otherwise, the newly instanced ModelElement.</returns>
		public override ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (null == serializationContext) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (null == reader) throw new System.ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (null == partition) throw new System.ArgumentNullException("partition");

			return InternalTryCreateInstance(serializationContext, reader, partition, false);
		}
		/// <summary>
		/// Reads a serialized ManyToManyRelation derived instance and recreates the
		/// corresponding ManyToManyRelation instance in memory.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="reader">XmlReader instance containing data to be deserialized.</param>
		/// <param name="partition">The partition in which the new instance should be created.</param>
		/// <returns>Null if the reader could not be used to instantiate a new ElementLink, otherwise, the newly instanced ElementLink.</returns>
		public override ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (null == serializationContext) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (null == reader) throw new System.ArgumentNullException("reader");
			Debug.Assert(partition != null);
			if (null == partition) throw new System.ArgumentNullException("partition");

			return InternalTryCreateInstance(serializationContext, reader, partition, true) as ElementLink;
		}
		private ModelElement InternalTryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition, bool derivedTypesOnly)
		{
			ModelElement instance = null;

			// Check to see if the tagName is my tagName or the tagName for any of
			// my derived types.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string tagName = reader.LocalName;
				// The comparison uses the current culture, so the tag must match exactly under
				// that culture; XmlTagName is the tag written by Write.
				if (!derivedTypesOnly && String.Compare(tagName, XmlTagName, StringComparison.CurrentCulture) == 0)
				{
					instance = CreateInstance(serializationContext, reader, partition);
				}
				else
				{
					// The derived-tag table is built lazily on the first tag that does not match
					// this class, and kept for the serializer's lifetime.
					if (derivedClasses == null)
					{
						ConstructDerivedClassesLookupTable(serializationContext, partition.DomainDataDirectory);
					}
					Debug.Assert(derivedClasses != null);
					DomainClassInfo derivedClassInfo = null;
					// A tag that matches neither this class nor a derived class returns null,
					// letting the caller try other serializers.
					if (derivedClasses.TryGetValue(tagName, out derivedClassInfo) && derivedClassInfo != null)
					{
						// The derived serializer creates the instance, so a derived type gets its
						// own CreateInstance rather than this class's.
						ManyToManyRelationSerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClassInfo.Id) as ManyToManyRelationSerializer;
						Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClassInfo.Name + "!");
						instance = derivedSerializer.CreateInstance(serializationContext, reader, partition);
					}
				}
			}

			return instance;
		}
		/// <summary>
		/// Create a ManyToManyRelation instance from serialization data
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="reader">XmlReader instance, which is positioned on the new element.</param>
		/// <param name="partition">The partition in which the new instance should be created.</param>
		/// <returns>Null if the reader could not be used to instantiate a new ManyToManyRelation, otherwise, the newly instanced ManyToManyRelation.</returns>
		protected override ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			string idValue = reader.GetAttribute("Id");
			ModelElement createdModelElement;
			Guid idValueValue;
			try
			{
				// A missing or empty Id does not stop loading; a new Guid is made and a message
				// records that the Id was invented.
				if (String.IsNullOrEmpty(idValue))
				{
					idValueValue = Guid.NewGuid();
					RetinaDesignerSerializationBehaviorSerializationMessages.MissingId(serializationContext, reader, idValueValue);
				}
				else
				{
					idValueValue = new Guid(idValue);
				}
				// Both role players start as placeholders; the real source and target are set
				// later from the parent element and the moniker.
				createdModelElement = new ManyToManyRelation(partition, new RoleAssignment[] { RoleAssignment.CreatePlaceholderRoleAssignment(ManyToManyRelation.SourceDomainRoleId), RoleAssignment.CreatePlaceholderRoleAssignment(ManyToManyRelation.TargetDomainRoleId) }, new PropertyAssignment[] { new PropertyAssignment(global::Microsoft.VisualStudio.Modeling.ElementFactory.IdPropertyAssignment, idValueValue) });
			}
			catch (ArgumentNullException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
				createdModelElement = null;
			}
			catch (FormatException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
				createdModelElement = null;
			}
			catch (OverflowException)
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, "Id", typeof(Guid), idValue);
				createdModelElement = null;
			}

			return createdModelElement;
		}

		#region Derived Classes
		/// <summary>
		/// A dictionary of derived classes and their tag names (required when serializing instances)
		/// </summary>
		Dictionary<string, DomainClassInfo> derivedClasses;
		/// <summary>
		/// Builds a dictionary of Xml tag names and the corresponding DomainClassInfo
		/// for all non-abstract derived types.
		/// </summary>
		private void ConstructDerivedClassesLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClasses == null);

			// Keys are moniker or element tag names; a duplicate tag among derived classes would
			// make Add throw, which the assert only flags in debug builds.
			derivedClasses = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToManyRelation.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedClassesCollection = domainClassInfo.AllDescendants;

			if (derivedClassesCollection != null)
			{
				foreach (DomainClassInfo derivedClass in derivedClassesCollection)
				{
					// Only interested in serializing non-abstract classes
					Type derivedClassType = derivedClass.ImplementationClass;
					// Abstract classes are skipped because no element of them can be created from
					// a tag.
					if (!derivedClassType.IsAbstract)
					{
						DomainClassXmlSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
						if (derivedClassSerializer != null)
						{
							string xmlTag = derivedClassSerializer.XmlTagName;
							// Derived classes without their own tag are not entered, so their
							// elements cannot be matched by tag here.
							if (!String.IsNullOrEmpty(xmlTag))
							{
								Debug.Assert(!derivedClasses.ContainsKey(xmlTag));
								derivedClasses.Add(xmlTag, derivedClass);
							}
						}
					}
				}
			}
		}

		#endregion
		#endregion
		#region Moniker Methods
		/// <summary>
		/// Creates a moniker for the role player reference.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="reader">Xml Reader instance, which is positioned on the next element.</param>
		/// <param name="sourceRolePlayer">The ManyToManyRelation source role player.</param>
		/// <param name="relDomainClassId">The DomainClassId of the DomainRelationship being deserialized.</param>
		/// <param name="partition">The partition for which the monikers are being deserialized.</param>
		/// <returns>Null if the reader could not be used to consume a moniker tagName, otherwise, the newly created moniker.</returns>
		public override Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			Debug.Assert(serializationContext != null);
			if (null == serializationContext) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(reader != null);
			if (null == reader) throw new System.ArgumentNullException("reader");
			Debug.Assert(null != sourceRolePlayer);
			if (null == sourceRolePlayer) throw new System.ArgumentNullException("sourceRolePlayer");
			Debug.Assert(partition != null);
			if (null == partition) throw new System.ArgumentNullException("partition");

			Moniker monikerInstance = null;

			// Detect if the node is a valid ManyToManyRelation moniker or a node that we want to probe to see if it is a derived one.
			if (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
			{
				string tagName = reader.LocalName;
				// A tag equal to this class's moniker tag is handled here; otherwise derived
				// classes are probed, and null is returned for anything else.
				if (String.Compare(tagName, MonikerTagName, StringComparison.CurrentCulture) == 0)
				{
					monikerInstance = CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
				}
				else
				{
					// Built once, on the first moniker tag that does not match, in the same lazy
					// way as the element-tag table.
					if (derivedClassMonikers == null)
					{
						ConstructDerivedClassMonikersLookupTable(serializationContext, partition.DomainDataDirectory);
					}

					Debug.Assert(derivedClassMonikers != null);

					DomainClassInfo derivedClassInfo = null;
					if (derivedClassMonikers.TryGetValue(tagName, out derivedClassInfo) && derivedClassInfo != null)
					{
						ManyToManyRelationSerializer derivedSerializer = serializationContext.Directory.GetSerializer(derivedClassInfo.Id) as ManyToManyRelationSerializer;
						Debug.Assert(derivedSerializer != null, "Cannot find serializer for " + derivedClassInfo.Name + "!");
						monikerInstance = derivedSerializer.CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
					}
				}
			}

			return monikerInstance;
		}
		/// <summary>
		/// Create a moniker instance to be returned by TryCreateMonikerInstance.  This
		/// should be overridden only if you are using a different moniker tagName or
		/// attribute name.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="reader">Xml Reader instance, which is positioned on the moniker element.</param>
		/// <param name="sourceRolePlayer">The ManyToManyRelation source role player.</param>
		/// <param name="relDomainClassId">The DomainClassId of the DomainRelationship being deserialized.</param>
		/// <param name="partition">The partition for which the monikers are being deserialized.</param>
		/// <returns>The newly created moniker instance</returns>
		protected override Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			// The Id attribute must hold a Guid; reading and writing agree on this because
			// CalculateQualifiedName writes the Id in the same "D" form.
			string monikerId = SerializationUtilities.UnescapeXmlString(reader.GetAttribute(MonikerAttributeName));
			// An absent or empty Id is reported and yields no moniker, so the caller treats the
			// child as unexpected and the link may end up dangling.
			if (String.IsNullOrEmpty(monikerId))
			{
				RetinaDesignerSerializationBehaviorSerializationMessages.MissingMoniker(serializationContext, reader, MonikerAttributeName);
				return null;
			}
			else
			{
				try
				{
					Guid monikerIdValue = new Guid(monikerId);
					// Reformatting normalises the text, so Guids written in another accepted
					// layout or letter case resolve to the same moniker key.
					monikerId = monikerIdValue.ToString("D", CultureInfo.CurrentCulture);

					Moniker instance = new Moniker(new MonikerKey(monikerId, relDomainClassId, ManyToManyRelation.DomainClassId, partition.Store), partition.Store);
					// Location, line and column are recorded so an unresolved moniker can be
					// reported at its place in the file.
					instance.Location = serializationContext.Location;
					IXmlLineInfo lineInfo = reader as IXmlLineInfo;
					// Line information is taken only when the reader supplies it; otherwise the
					// moniker keeps no line or column.
					if (lineInfo != null)
					{
						instance.Line = lineInfo.LineNumber;
						instance.Column = lineInfo.LinePosition;
					}
					return instance;
				}
				catch (FormatException)
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, MonikerAttributeName, typeof(Guid), monikerId);
					return null;
				}
				catch (OverflowException)
				{
					RetinaDesignerSerializationBehaviorSerializationMessages.InvalidPropertyValue(serializationContext, reader, MonikerAttributeName, typeof(Guid), monikerId);
					return null;
				}
			}
		}

		#region Derived Classes
		/// <summary>
		/// A dictionary of derived classes and their moniker tag names (required when deserializing monikers)
		/// </summary>
		Dictionary<string, DomainClassInfo> derivedClassMonikers;
		/// <summary>
		/// Builds a dictionary of Xml moniker tag names and the corresponding DomainClassInfo
		/// for all derived types.
		/// </summary>
		private void ConstructDerivedClassMonikersLookupTable(SerializationContext serializationContext, DomainDataDirectory domainDataDirectory)
		{
			Debug.Assert(derivedClassMonikers == null);

			derivedClassMonikers = new Dictionary<string, DomainClassInfo>(StringComparer.CurrentCulture);
			DomainClassInfo domainClassInfo = domainDataDirectory.GetDomainClass(ManyToManyRelation.DomainClassId);
			Debug.Assert(domainClassInfo != null, "Cannot find DomainClassInfo for ModelRoot!");
			global::System.Collections.ObjectModel.ReadOnlyCollection<DomainClassInfo> derivedClassesCollection = domainClassInfo.AllDescendants;

			if (derivedClassesCollection != null)
			{
				// Unlike the element-tag table, abstract classes are included here, since a
				// moniker only names an existing element and never creates one.
				foreach (DomainClassInfo derivedClass in derivedClassesCollection)
				{
					DomainClassXmlSerializer derivedClassSerializer = serializationContext.Directory.GetSerializer(derivedClass.Id);
					if (derivedClassSerializer != null)
					{
						string monikerTag = derivedClassSerializer.MonikerTagName;
						if (!String.IsNullOrEmpty(monikerTag))
						{
							Debug.Assert(!derivedClassMonikers.ContainsKey(monikerTag));
							derivedClassMonikers.Add(monikerTag, derivedClass);
						}
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Write the role player moniker for the own-side role matching the
		/// ManyToManyRelation.Target property.    /// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="element">ManyToManyRelation instance to serialize.</param>
		/// <param name="writer">XML Writer positioned with WriteState.Attribute.</param>
		/// <param name="sourceRolePlayer">The source end role player.</param>
		/// <param name="relSerializer">The relationship serializer.</param>
		public override void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			Debug.Assert(writer != null);
			if (writer == null) throw new System.ArgumentNullException("writer");
			Debug.Assert(sourceRolePlayer != null);
			if (sourceRolePlayer == null) throw new System.ArgumentNullException("sourceRolePlayer");
			Debug.Assert(relSerializer != null);
			if (relSerializer == null) throw new System.ArgumentNullException("relSerializer");

			// The moniker attribute holds this link's own Id as computed by
			// CalculateQualifiedName, so it must stay readable by CreateMonikerInstance.
			string qualifiedTargetRolePlayer = CalculateQualifiedName(serializationContext.Directory, element);
			Debug.Assert(!String.IsNullOrEmpty(qualifiedTargetRolePlayer));

			writer.WriteStartElement(MonikerTagName);
			writer.WriteAttributeString(MonikerAttributeName, qualifiedTargetRolePlayer);
			writer.WriteEndElement();
		}
		#endregion
		#region ManyToManyRelationSerializer Write
		/// <summary>
		/// Writes an instance of ManyToManyRelation in Xml
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="element">ManyToManyRelation instance to be serialized.</param>
		/// <param name="writer">XmlWriter to write serialized information to.</param>
		/// <param name="rootElementSettings">Context sensitive information which can be used to configure how the root element is serialized.</param>
		public override void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (serializationContext == null) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(element != null);
			if (element == null) throw new System.ArgumentNullException("element");
			Debug.Assert(writer != null);
			if (writer == null) throw new System.ArgumentNullException("writer");

			// The namespace is used only when root settings supply one; otherwise the element is
			// written without a namespace.
			if (rootElementSettings != null && !String.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace))
				writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else
				writer.WriteStartElement(XmlTagName);
			if (rootElementSettings != null && rootElementSettings.Version != null) writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			// Id is always written because SerializesId is true; CreateInstance reads it back to
			// keep the same identity.
			writer.WriteAttributeString("Id", element.Id.ToString("D", CultureInfo.CurrentCulture));

			// Attributes must be written before the moniker child, since an XmlWriter cannot add
			// attributes once a child element has started.
			WritePropertiesAsAttributes(serializationContext, element, writer);
			ManyToManyRelation instance = element as ManyToManyRelation;
			Debug.Assert(instance != null, "Expecting an instance of ManyToManyRelation!");
			// Target must be set; a link with no target would throw when its domain class is read.
			ModelElement tpElement = instance.Target;
			DomainClassXmlSerializer tpSerializer = serializationContext.Directory.GetSerializer(tpElement.GetDomainClass().Id);
			Debug.Assert(tpSerializer != null, "Cannot find serializer for " + tpElement.GetDomainClass().Name + "!");
			// The target's own serializer writes the moniker, so the form of the reference is
			// decided by the target's class.
			tpSerializer.WriteMoniker(serializationContext, tpElement, writer, instance.Source, this);
			// Extra child elements are skipped once the context has failed, but the end element is
			// always written so the XML stays well formed.
			if (!serializationContext.Result.Failed)
			{
				WriteElements(serializationContext, element, writer);
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// Writes all of the attributes of ManyToManyRelation.
		/// </summary>
		/// <remarks>
		/// This method can be overridden to extend the standard serialization mechanism.
		/// </remarks>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="element">ManyToManyRelation instance to be serialized.</param>
		/// <param name="writer">XmlWriter to write serialized information to.</param>
		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			// Check types for consistency.
			ManyToManyRelation instence = element as ManyToManyRelation;
			Debug.Assert(instence != null, "Expecting an instance of ManyToManyRelation");

			// Write attribute named allowNull.
			if (!serializationContext.Result.Failed)
			{
				// allowNull, isReference and lazyLoadUsingProxy are always written, even at their
				// default value.
				bool allowNullValue = instence.AllowNull;
				string allowNullString = SerializationUtilities.GetString<bool>(serializationContext, allowNullValue);
				if (!serializationContext.Result.Failed)
				{
					writer.WriteAttributeString("allowNull", allowNullString);
				}
			}
			// Write attribute named isReference.
			if (!serializationContext.Result.Failed)
			{
				bool isReferenceValue = instence.IsReference;
				string isReferenceString = SerializationUtilities.GetString<bool>(serializationContext, isReferenceValue);
				if (!serializationContext.Result.Failed)
				{
					writer.WriteAttributeString("isReference", isReferenceString);
				}
			}
			// Write attribute named lazyLoad.
			if (!serializationContext.Result.Failed)
			{
				global::Retina.Designer.LazyLoadMode lazyLoadValue = instence.LazyLoad;
				string lazyLoadString = SerializationUtilities.GetString<Retina.Designer.LazyLoadMode>(serializationContext, lazyLoadValue);
				if (!serializationContext.Result.Failed)
				{
					// lazyLoad is omitted when it is "On", unless the context asks for defaults to
					// be written; readers must then leave the property at its default.
					if (serializationContext.WriteOptionalPropertiesWithDefaultValue
						|| (String.CompareOrdinal(lazyLoadString, "On") != 0))
					{
						writer.WriteAttributeString("lazyLoad", lazyLoadString);
					}
				}
			}
			// Write attribute named proxyType.
			if (!serializationContext.Result.Failed)
			{
				System.String proxyTypeValue = instence.ProxyType;
				if (!serializationContext.Result.Failed)
				{
					// A null or empty proxy type writes no attribute, so on load the property
					// keeps its default rather than being set to empty.
					if (!String.IsNullOrEmpty(proxyTypeValue)) writer.WriteAttributeString("proxyType", proxyTypeValue);
				}
			}
			// Write attribute named lazyLoadUsingProxy.
			if (!serializationContext.Result.Failed)
			{
				bool lazyLoadUsingProxyValue = instence.LazyLoadUsingProxy;
				string lazyLoadUsingProxyString = SerializationUtilities.GetString<bool>(serializationContext, lazyLoadUsingProxyValue);
				if (!serializationContext.Result.Failed)
				{
					writer.WriteAttributeString("lazyLoadUsingProxy", lazyLoadUsingProxyString);
				}
			}
		}
		/// <summary>
		/// Passive default implementation of the hook method called after the ManyToManyRelationSerializer Write method is called.
		/// All other relationship monikers have been written at this point.  Derived types can extend this method to write additional child elements.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="element">ManyToManyRelation instance to output in Xml format.</param>
		/// <param name="writer">Xml Writer instance in WriteState.Element.</param>
		protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}
		#endregion
		#region Serializes Id and Uses FullForm Methods

		/// <summary>
		/// Calculated the qualified name for the moniker of this ManyToManyRelation instance based on the current directory.
		/// </summary>
		/// <param name="directory">XmlClassSerializerDirctionary instance which can be used to enumerate over DomainModel Xml serializers.</param>
		/// <param name="element">ManyToManyRelation instance for which the moniker qualified name is to be calculated.</param>
		/// <returns>The qualified name for the moniker of the element in ManyToManyRelation instance.</returns>
		public override string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			// Check parameters for consistency.
			Debug.Assert(directory != null);
			if (null == directory) throw new System.ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (null == element) throw new System.ArgumentNullException("element");

			ManyToManyRelation instence = element as ManyToManyRelation;
			Debug.Assert(instence != null, "Expecting an instance of ManyToManyRelation!");
			// The qualified name is only the link's Id in "D" form, with no qualifier, which
			// matches GetMonikerQualifier returning an empty string.
			return instence.Id.ToString("D", CultureInfo.CurrentCulture);
		}
		/// <summary>
		/// Calculate the default moniker qualifier which should be applied for the
		/// element in the calling relationship serializer.
		/// </summary>
		/// <param name="directory">Serializer directory.</param>
		/// <param name="element">The element to evaluate.</param>
		/// <returns>null if there is no qualifier for the target element type in the role owning the serialized relationship, otherwise, the moniker qualifier.</returns>
		public override string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			// Check parameters for consistency.
			Debug.Assert(directory != null);
			if (null == directory) throw new System.ArgumentNullException("directory");
			Debug.Assert(element != null);
			if (null == element) throw new System.ArgumentNullException("element");

			// No qualifier is used for these links, so references to them are never shortened in
			// SerializeReference.
			return string.Empty;
		}
		/// <summary>
		/// Read a qualified name and convert it into a moniker.  The returned moniker is resolved against
		/// the ManyToManyRelation.  The function must set the Location, Line, and Column properties of the
		/// returned moniker.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="monikerString">Text containing a potentially unqualified moniker to be convert into a complete moniker.</param>
		/// <param name="domainClassId">The DomainClassInfo associated with the element being resolved by the returned moniker.</param>
		/// <param name="store">store instance of ManyToManyRelation.</param>
		/// <param name="sourceElement">ManyToManyRelation instance.</param>
		/// <returns>null if the qualified name doesn't resolve to a moniker, otherwise, the moniker for the qualified name.</returns>
		public override Moniker MonikerizeReference(SerializationContext serializationContext, ModelElement sourceElement, Guid domainClassId, string monikerString, Store store)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (null == serializationContext) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(sourceElement != null);
			if (null == sourceElement) throw new System.ArgumentNullException("sourceElement");
			Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			Debug.Assert(!String.IsNullOrEmpty(monikerString));
			if (String.IsNullOrEmpty(monikerString)) throw new ArgumentNullException("monikerString");
			Debug.Assert(store != null);
			if (null == store) throw new System.ArgumentNullException("store");

			MonikerKey monikerKey = null;
			// A fully qualified string is used as is; otherwise it is prefixed with the source
			// element's qualifier and a slash.
			if (SimpleMonikerResolver.IsFullyQualified(monikerString))
			{
				monikerKey = new MonikerKey(monikerString, ManyToManyRelation.DomainClassId, domainClassId, store);
			}
			else
			{
				DomainClassXmlSerializer sourceClassSerializer = serializationContext.Directory.GetSerializer(sourceElement.GetDomainClass().Id);
				Debug.Assert(sourceClassSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				string sourceQualifier = sourceClassSerializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				// For example, source qualifier "A" and moniker "B" give the key "A/B".
				monikerKey = new MonikerKey(String.Format(CultureInfo.CurrentCulture, "{0}/{1}", sourceQualifier, monikerString), ManyToManyRelation.DomainClassId, domainClassId, store);
			}
			return new Moniker(monikerKey, store);
		}
		/// <summary>
		/// Generates a the correct moniker string for serialization.
		/// </summary>
		/// <param name="serializationContext">SerializationContext Instance.</param>
		/// <param name="sourceElement">ManyToManyRelation instance.</param>
		/// <param name="targetElement">Target instance.</param>
		/// <returns>A concatenated string of the calculated qualifier and the target qualified name.</returns>
		public override string SerializeReference(SerializationContext serializationContext, ModelElement sourceElement, ModelElement targetElement)
		{
			// Check parameters for consistency.
			Debug.Assert(serializationContext != null);
			if (null == serializationContext) throw new System.ArgumentNullException("serializationContext");
			Debug.Assert(sourceElement != null);
			if (null == sourceElement) throw new System.ArgumentNullException("sourceElement");
			Debug.Assert(sourceElement is ModelClass, "Expecting an instance of ModelClass!");
			Debug.Assert(targetElement != null);
			if (null == targetElement) throw new System.ArgumentNullException("targetElement");
			Debug.Assert(targetElement is ModelClass, "Expecting an instance of ModelClass!");

			DomainClassXmlSerializer targetSerializer = serializationContext.Directory.GetSerializer(targetElement.GetDomainClass().Id);
			Debug.Assert(targetSerializer != null, "Cannot find serializer for " + targetElement.GetDomainClass().Name + "!");
			string qualifiedName = targetSerializer.CalculateQualifiedName(serializationContext.Directory, targetElement);
			string monikerQualifier = targetSerializer.GetMonikerQualifier(serializationContext.Directory, targetElement);
			// A reference is shortened only when target and source share the same non-empty
			// qualifier.
			if (!String.IsNullOrEmpty(monikerQualifier))
			{
				DomainClassXmlSerializer sourceSerializer = serializationContext.Directory.GetSerializer(sourceElement.GetDomainClass().Id);
				Debug.Assert(sourceSerializer != null, "Cannot find serializer for " + sourceElement.GetDomainClass().Name + "!");
				string sourceMonikerQualifier = sourceSerializer.GetMonikerQualifier(serializationContext.Directory, sourceElement);
				if (String.Compare(monikerQualifier, sourceMonikerQualifier, StringComparison.CurrentCulture) == 0)
				{
					// The qualified name is expected to start with the qualifier and a slash; for
					// example "A/B" with qualifier "A" becomes "B".
					Debug.Assert(qualifiedName.StartsWith(monikerQualifier + "/", StringComparison.CurrentCulture));
					string unqualifiedName = qualifiedName.Substring(monikerQualifier.Length + 1);
					// The short form is kept only if it would not be read as fully qualified, so
					// MonikerizeReference can add the qualifier back on load.
					if (!SimpleMonikerResolver.IsFullyQualified(unqualifiedName)) qualifiedName = unqualifiedName;
				}
			}
			return qualifiedName;
		}
		/// <summary>
		/// Returns true.
		/// </summary>
		public override bool SerializesId
		{
			get
			{
				return true;
			}
		}
		/// <summary>
		/// Returns true.
		/// </summary>
		public override bool UsesFullForm
		{
			get
			{
				return true;
			}
		}
		#endregion // Serializes Id and Uses FullForm Methods
	}
	#endregion
}
