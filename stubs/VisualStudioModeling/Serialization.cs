// Stand-in for the Visual Studio Modeling SDK (see Store.cs): the XML serialization framework the
// designer's serializers derive from. A serializer directory maps domain classes to serializers;
// references between elements are monikers, resolved once a file has been read by a resolver that
// knows each element by the qualified name its serializer gives it.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Microsoft.VisualStudio.Modeling
{
	/// <summary>
	/// Load and save problems collect as messages in a SerializationResult, whose Failed scans for
	/// any Error, and the Read and Write methods of DomainClassXmlSerializer check it to stop
	/// early. Read takes the element's attributes, then hands each child element to ReadElements
	/// and skips any child left unread, so one unknown child does not stop the loop. A reference
	/// read from a file becomes a Moniker whose Attach puts it on the store's pending list. After
	/// every element exists, SimpleMonikerResolver.ResolveMonikers indexes the store's elements by
	/// qualified name, hands each pending moniker its element and returns those still unresolved.
	/// </summary>
	public enum SerializationMessageKind { Info, Warning, Error }

	public sealed class SerializationMessage
	{
		public SerializationMessage(SerializationMessageKind kind, string message, string location, int line, int column)
		{
			Kind = kind;
			Message = message;
			Location = location;
			Line = line;
			Column = column;
		}

		public SerializationMessageKind Kind { get; private set; }
		public string Message { get; private set; }
		public string Location { get; private set; }
		public int Line { get; private set; }
		public int Column { get; private set; }

		public override string ToString()
		{
			return string.Format(CultureInfo.CurrentCulture, "{0}({1},{2}): {3}: {4}", Location, Line, Column, Kind, Message);
		}
	}

	/// <summary>The messages of a load or save; it has failed once an error is among them.</summary>
	public sealed class SerializationResult : IEnumerable<SerializationMessage>
	{
		private readonly List<SerializationMessage> messages = new List<SerializationMessage>();

		public bool Failed { get { return messages.Any(m => m.Kind == SerializationMessageKind.Error); } }

		public void AddMessage(SerializationMessage message) { messages.Add(message); }
		public IEnumerator<SerializationMessage> GetEnumerator() { return messages.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}

	public sealed class SerializationContext
	{
		public SerializationContext(DomainXmlSerializerDirectory directory, string location, SerializationResult result)
		{
			Directory = directory;
			Location = location;
			Result = result;
		}

		public DomainXmlSerializerDirectory Directory { get; private set; }
		public string Location { get; private set; }
		public SerializationResult Result { get; private set; }
		public bool WriteOptionalPropertiesWithDefaultValue { get; set; }
	}

	public sealed class RootElementSettings
	{
		public string SchemaTargetNamespace { get; set; }
		public Version Version { get; set; }
	}

	public interface ISchemaResolver
	{
		IList<string> ResolveSchema(string targetNamespace);
	}

	public static class SerializationUtilities
	{
		/// <summary>From a start tag that has content to its first child element, or to its end tag.</summary>
		public static void SkipToFirstChild(this XmlReader reader)
		{
			reader.Read();
			SkipToContent(reader);
		}

		/// <summary>Past the element the reader is on (or past the end tag it is on), to the next element or end tag.</summary>
		public static void Skip(XmlReader reader)
		{
			if (reader.NodeType == XmlNodeType.Element) reader.Skip();
			else if (!reader.EOF) reader.Read();
			SkipToContent(reader);
		}

		private static void SkipToContent(XmlReader reader)
		{
			while (!reader.EOF && reader.NodeType != XmlNodeType.Element && reader.NodeType != XmlNodeType.EndElement)
			{
				reader.Read();
			}
		}

		public static string UnescapeXmlString(string value)
		{
			if (value == null) return null;
			return value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
		}

		public static bool TryGetValue<T>(string value, out T result)
		{
			try
			{
				result = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
				return true;
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException || e is NotSupportedException)
			{
				result = default(T);
				return false;
			}
		}

		/// <summary>The text a value is written as; booleans as "true" and "false".</summary>
		public static string GetString<T>(SerializationContext serializationContext, T value)
		{
			if (value is bool) return (bool)(object)value ? "true" : "false";
			try
			{
				return TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);
			}
			catch (NotSupportedException e)
			{
				AddMessage(serializationContext, SerializationMessageKind.Error, e.Message, null);
				return null;
			}
		}

		/// <summary>The element's Name when it has one, else its Id.</summary>
		public static string GetElementName(ModelElement element)
		{
			DomainPropertyInfo name = element.GetDomainClass().AllDomainProperties.FirstOrDefault(p => p.Name == "Name");
			string text = name == null ? null : name.GetValue(element) as string;
			return string.IsNullOrEmpty(text) ? element.Id.ToString("D", CultureInfo.CurrentCulture) : text;
		}

		public static void AddMessage(SerializationContext serializationContext, SerializationMessageKind kind, string message, XmlReader reader)
		{
			IXmlLineInfo lineInfo = reader as IXmlLineInfo;
			serializationContext.Result.AddMessage(new SerializationMessage(kind, message, serializationContext.Location,
				lineInfo != null ? lineInfo.LineNumber : 0, lineInfo != null ? lineInfo.LinePosition : 0));
		}
	}

	public sealed class MonikerKey
	{
		/// <summary>
		/// The domainRelationshipId argument is dropped here and this stub's MonikerKey has no
		/// DomainRelationshipId property, unlike the SDK's MonikerKey, which keeps the relationship
		/// id it is given.
		/// </summary>
		public MonikerKey(string monikerString, Guid domainRelationshipId, Guid domainClassId, Store store)
		{
			MonikerString = monikerString;
			DomainClassId = domainClassId;
			Store = store;
		}

		public string MonikerString { get; private set; }
		/// <summary>The class of the element referred to (Guid.Empty: any class).</summary>
		public Guid DomainClassId { get; private set; }
		public Store Store { get; private set; }
	}

	/// <summary>A reference, read from a file, to an element that may not have been read yet.</summary>
	public sealed class Moniker
	{
		private Action<ModelElement> assign;

		public Moniker(MonikerKey key, Store store)
		{
			Key = key;
			Store = store;
		}

		public MonikerKey Key { get; private set; }
		public Store Store { get; private set; }
		public string Location { get; set; }
		public int Line { get; set; }
		public int Column { get; set; }

		/// <summary>Waits for resolution, which hands the element found to the assignment.</summary>
		internal void Attach(Action<ModelElement> assignment)
		{
			assign = assignment;
			Store.AddPendingMoniker(this);
		}

		internal void Resolve(ModelElement element)
		{
			assign(element);
			Store.RemovePendingMoniker(this);
		}

		public override string ToString()
		{
			return Key.MonikerString;
		}
	}

	public interface IMonikerResolver
	{
		ModelElement ResolveMoniker(Moniker moniker);
	}

	public class AmbiguousMonikerException : Exception
	{
		public AmbiguousMonikerException(string moniker, ModelElement element)
			: base("Moniker '" + moniker + "' is already taken by another element.")
		{
			Moniker = moniker;
			Element = element;
		}

		public string Moniker { get; private set; }
		/// <summary>The element that already holds the moniker.</summary>
		public ModelElement Element { get; private set; }
	}

	/// <summary>
	/// Knows elements by the qualified names their serializers give them (for classes whose serializer
	/// has a moniker tag) and resolves monikers to them.
	/// </summary>
	public class SimpleMonikerResolver : IMonikerResolver, IDisposable
	{
		private readonly Store store;
		private readonly DomainXmlSerializerDirectory directory;
		private readonly Dictionary<string, List<ModelElement>> elements = new Dictionary<string, List<ModelElement>>();

		public SimpleMonikerResolver(Store store, DomainXmlSerializerDirectory directory)
		{
			this.store = store;
			this.directory = directory;
		}

		public static bool IsFullyQualified(string moniker)
		{
			return moniker != null && moniker.StartsWith("/", StringComparison.Ordinal);
		}

		/// <summary>Adds an element; a second element of its class with the same name is ambiguous.</summary>
		public void ProcessAddedElement(ModelElement element)
		{
			DomainClassXmlSerializer serializer = directory.GetSerializer(element.GetDomainClass().Id);
			if (serializer == null || string.IsNullOrEmpty(serializer.MonikerTagName)) return;
			string name = serializer.CalculateQualifiedName(directory, element);
			List<ModelElement> named;
			if (!elements.TryGetValue(name, out named)) elements.Add(name, named = new List<ModelElement>());
			ModelElement holder = named.FirstOrDefault(e => e.GetDomainClass() == element.GetDomainClass());
			if (holder != null) throw new AmbiguousMonikerException(name, holder);
			named.Add(element);
		}

		public ModelElement ResolveMoniker(Moniker moniker)
		{
			List<ModelElement> named;
			if (!elements.TryGetValue(moniker.Key.MonikerString, out named)) return null;
			return named.FirstOrDefault(e => moniker.Key.DomainClassId == Guid.Empty || e.GetDomainClass().IsDerivedFrom(moniker.Key.DomainClassId));
		}

		/// <summary>
		/// Knows every element of the store (the first of an ambiguous name wins), resolves the store's
		/// monikers and returns those it could not.
		/// </summary>
		public ReadOnlyCollection<Moniker> ResolveMonikers()
		{
			foreach (ModelElement element in store.ElementDirectory.AllElements)
			{
				try
				{
					ProcessAddedElement(element);
				}
				catch (AmbiguousMonikerException)
				{
				}
			}
			foreach (Moniker moniker in store.PendingMonikers)
			{
				ModelElement element = ResolveMoniker(moniker);
				if (element != null) moniker.Resolve(element);
			}
			return store.PendingMonikers;
		}

		public void Dispose()
		{
			elements.Clear();
		}
	}

	public sealed class DomainXmlSerializerDirectoryEntry
	{
		public DomainXmlSerializerDirectoryEntry(Guid domainClassId, Type serializerType)
		{
			DomainClassId = domainClassId;
			SerializerType = serializerType;
		}

		public Guid DomainClassId { get; private set; }
		public Type SerializerType { get; private set; }
	}

	/// <summary>The serializers of one domain model's classes.</summary>
	public abstract class DomainXmlSerializationBehavior
	{
		protected abstract DomainXmlSerializerDirectoryEntry[] GetClassSerializers();

		internal DomainXmlSerializerDirectoryEntry[] Entries { get { return GetClassSerializers(); } }
	}

	public class DomainXmlSerializerDirectory
	{
		private readonly Dictionary<Guid, DomainClassXmlSerializer> serializers = new Dictionary<Guid, DomainClassXmlSerializer>();

		public void AddBehavior(DomainXmlSerializationBehavior behavior)
		{
			foreach (DomainXmlSerializerDirectoryEntry entry in behavior.Entries)
			{
				serializers[entry.DomainClassId] = (DomainClassXmlSerializer)Activator.CreateInstance(entry.SerializerType);
			}
		}

		public DomainClassXmlSerializer GetSerializer(Guid domainClassId)
		{
			DomainClassXmlSerializer serializer;
			return serializers.TryGetValue(domainClassId, out serializer) ? serializer : null;
		}

		internal IEnumerable<DomainClassXmlSerializer> Serializers { get { return serializers.Values; } }
	}

	/// <summary>
	/// Reads and writes the elements of one domain class. Read and Write give the element's tag, its
	/// attributes (ReadPropertiesFromAttributes, WritePropertiesAsAttributes) and its child elements
	/// (ReadElements, WriteElements, which stop at the first child they don't know).
	/// </summary>
	public abstract class DomainClassXmlSerializer
	{
		public abstract string XmlTagName { get; }
		public abstract string MonikerTagName { get; }
		public abstract string MonikerAttributeName { get; }

		public virtual void ReadRootElement(SerializationContext serializationContext, ModelElement element, XmlReader reader, ISchemaResolver schemaResolver)
		{
			Read(serializationContext, element, reader);
		}

		public virtual void Read(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
			ReadPropertiesFromAttributes(serializationContext, element, reader);
			if (!serializationContext.Result.Failed && !reader.IsEmptyElement)
			{
				reader.SkipToFirstChild();
				while (!serializationContext.Result.Failed && !reader.EOF && reader.NodeType == XmlNodeType.Element)
				{
					ReadElements(serializationContext, element, reader);
					if (!reader.EOF && reader.NodeType == XmlNodeType.Element) SerializationUtilities.Skip(reader);
				}
			}
			SerializationUtilities.Skip(reader);
		}

		protected virtual void ReadPropertiesFromAttributes(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}

		protected virtual void ReadElements(SerializationContext serializationContext, ModelElement element, XmlReader reader)
		{
		}

		public virtual ModelElement TryCreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			if (serializationContext.Result.Failed || reader.EOF || reader.NodeType != XmlNodeType.Element || reader.LocalName != XmlTagName) return null;
			return CreateInstance(serializationContext, reader, partition);
		}

		protected virtual ModelElement CreateInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			throw new NotSupportedException();
		}

		public virtual Moniker TryCreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			if (serializationContext.Result.Failed || reader.EOF || reader.NodeType != XmlNodeType.Element || reader.LocalName != MonikerTagName) return null;
			return CreateMonikerInstance(serializationContext, reader, sourceRolePlayer, relDomainClassId, partition);
		}

		protected virtual Moniker CreateMonikerInstance(SerializationContext serializationContext, XmlReader reader, ModelElement sourceRolePlayer, Guid relDomainClassId, Partition partition)
		{
			throw new NotSupportedException();
		}

		public virtual void WriteRootElement(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			Write(serializationContext, element, writer, null);
		}

		public void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
			Write(serializationContext, element, writer, null);
		}

		public virtual void Write(SerializationContext serializationContext, ModelElement element, XmlWriter writer, RootElementSettings rootElementSettings)
		{
			if (rootElementSettings != null && !string.IsNullOrEmpty(rootElementSettings.SchemaTargetNamespace)) writer.WriteStartElement(XmlTagName, rootElementSettings.SchemaTargetNamespace);
			else writer.WriteStartElement(XmlTagName);
			if (rootElementSettings != null && rootElementSettings.Version != null) writer.WriteAttributeString("dslVersion", rootElementSettings.Version.ToString(4));
			WritePropertiesAsAttributes(serializationContext, element, writer);
			if (!serializationContext.Result.Failed) WriteElements(serializationContext, element, writer);
			writer.WriteEndElement();
		}

		protected virtual void WritePropertiesAsAttributes(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}

		protected virtual void WriteElements(SerializationContext serializationContext, ModelElement element, XmlWriter writer)
		{
		}

		public virtual void WriteMoniker(SerializationContext serializationContext, ModelElement element, XmlWriter writer, ModelElement sourceRolePlayer, DomainRelationshipXmlSerializer relSerializer)
		{
			writer.WriteStartElement(MonikerTagName);
			writer.WriteAttributeString(MonikerAttributeName, CalculateQualifiedName(serializationContext.Directory, element));
			writer.WriteEndElement();
		}

		public virtual string CalculateQualifiedName(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			return element.Id.ToString("D", CultureInfo.CurrentCulture);
		}

		public virtual string GetMonikerQualifier(DomainXmlSerializerDirectory directory, ModelElement element)
		{
			return string.Empty;
		}
	}

	public abstract class DomainRelationshipXmlSerializer : DomainClassXmlSerializer
	{
		public virtual ElementLink TryCreateDerivedInstance(SerializationContext serializationContext, XmlReader reader, Partition partition)
		{
			return null;
		}

		/// <summary>The moniker for a reference read from a file: a relative one is qualified by the source's qualifier.</summary>
		public virtual Moniker MonikerizeReference(SerializationContext serializationContext, ModelElement sourceElement, Guid domainClassId, string monikerString, Store store)
		{
			if (!SimpleMonikerResolver.IsFullyQualified(monikerString))
			{
				string qualifier = serializationContext.Directory.GetSerializer(sourceElement.GetDomainClass().Id).GetMonikerQualifier(serializationContext.Directory, sourceElement);
				monikerString = qualifier + "/" + monikerString;
			}
			return new Moniker(new MonikerKey(monikerString, Guid.Empty, domainClassId, store), store);
		}

		/// <summary>The text a reference to the target is written as: its qualified name.</summary>
		public virtual string SerializeReference(SerializationContext serializationContext, ModelElement sourceElement, ModelElement targetElement)
		{
			return serializationContext.Directory.GetSerializer(targetElement.GetDomainClass().Id).CalculateQualifiedName(serializationContext.Directory, targetElement);
		}

		public virtual bool SerializesId { get { return false; } }
		public virtual bool UsesFullForm { get { return false; } }
	}
}
