/*
 * Defines a many-to-many domain relationship for a DSL designer built on the Visual Studio
 * Modeling SDK. Each link joins two ModelClass elements as Source and Target, and the same pair
 * may be linked more than once. The role players are read and written through the modeling store
 * by role GUID. Five domain properties live in private fields, and the public setters pass through
 * nested singleton value handlers that raise change notifications around each write.
 * Code-generation methods read those properties, plus the names and primary-key properties of both
 * ends, to build CodeDom attributes: ChildStorage, associate foreign-key and TypeStorage.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using DslModeling = global::Microsoft.VisualStudio.Modeling;
using DslDesign = global::Microsoft.VisualStudio.Modeling.Design;

namespace Retina.Designer
{
	#region ManyToManyRelation subclass

	/// <summary>
	/// AllowsDuplicates = true lets one Source/Target pair hold several links. For that reason
	/// GetLinks returns a collection and not a single link.
	/// </summary>
	[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[DslModeling::DomainRelationship(AllowsDuplicates = true)]
	[DslModeling::DomainObjectId("3facc5c2-b82b-4dd9-b414-1a787f87ecd8")]
	[global::System.CLSCompliant(true)]
	public class ManyToManyRelation : DslModeling::ElementLink
	{
		/// <summary>
		/// Each GUID here must equal the DomainObjectId string on the matching class, role or
		/// property. The handlers and role lookups use these fields, while the attributes register
		/// the same identities with the store.
		/// </summary>
		public static readonly global::System.Guid DomainClassId = new global::System.Guid(0x3facc5c2, 0xb82b, 0x4dd9, 0xb4, 0x14, 0x1a, 0x78, 0x7f, 0x87, 0xec, 0xd8);
		/// <summary>
		/// The Source role is identified by this GUID. It selects which end of the link a
		/// ModelClass plays in the lookups below.
		/// </summary>
		public static readonly global::System.Guid SourceDomainRoleId = new global::System.Guid(0xa09915cc, 0x6663, 0x4ccb, 0xb9, 0x32, 0x1d, 0xc8, 0x66, 0x0f, 0xc4, 0x7c);
		public static readonly global::System.Guid TargetDomainRoleId = new global::System.Guid(0x2cf13e85, 0x7639, 0x4764, 0x9d, 0x1a, 0xf6, 0x86, 0x80, 0xe9, 0x77, 0xbe);
		/// <summary>
		/// The property ids are returned by each handler's DomainPropertyId, which ties every
		/// handler to the matching public property.
		/// </summary>
		public static readonly global::System.Guid AllowNullDomainPropertyId = new global::System.Guid(0xf6e9af87, 0xdd3a, 0x440d, 0x94, 0xba, 0xa3, 0xcb, 0x28, 0x2d, 0x63, 0x9d);
		public static readonly global::System.Guid IsReferenceDomainPropertyId = new global::System.Guid(0xbc24c1b7, 0x1aca, 0x4e1e, 0xaf, 0x62, 0xea, 0x9c, 0x69, 0xd1, 0xb4, 0x27);
		public static readonly global::System.Guid LazyLoadDomainPropertyId = new global::System.Guid(0x885db503, 0x06d6, 0x4438, 0x86, 0x75, 0x62, 0x93, 0x9e, 0x31, 0xbc, 0x4d);
		public static readonly global::System.Guid ProxyTypeDomainPropertyId = new global::System.Guid(0x3b51aed8, 0x4fba, 0x40a0, 0x96, 0x67, 0xdb, 0xc6, 0x68, 0x3d, 0x26, 0x2a);
		public static readonly global::System.Guid LazyLoadUsingProxyDomainPropertyId = new global::System.Guid(0xd10eea83, 0x68fb, 0x47c0, 0x86, 0x7f, 0xf2, 0x1f, 0x72, 0x02, 0x8d, 0xc4);

		/// <summary>
		/// Bool storage starts as false, so a new link neither allows null nor is a reference until
		/// a property assignment or setter changes it.
		/// </summary>
		private bool allowNullPropertyStorage;
		private bool isReferencePropertyStorage;
		private bool lazyLoadUsingProxyPropertyStorage;
		/// <summary>
		/// The field starts at On, which matches the DefaultValue attribute on LazyLoad. A new link
		/// therefore emits a LazyLoad argument in GetChildStorageAttribute unless the mode is set
		/// to Off.
		/// </summary>
		private LazyLoadMode lazyLoadPropertyStorage = LazyLoadMode.On;
		/// <summary>
		/// Starts as the empty string, not null. GetChildStorageAttribute skips ProxyType when it
		/// is null or empty, so by default no ProxyType argument is emitted.
		/// </summary>
		private string proxyTypePropertyStorage = string.Empty;

		/// <summary>
		/// The partition comes from source alone, and the target's partition is not consulted. If
		/// source is null, a null partition is passed to the base constructor.
		/// </summary>
		public ManyToManyRelation(ModelClass source, ModelClass target)
			: base((source != null ? source.Partition : null), new DslModeling::RoleAssignment[] { new DslModeling::RoleAssignment(ManyToManyRelation.SourceDomainRoleId, source), new DslModeling::RoleAssignment(ManyToManyRelation.TargetDomainRoleId, target) }, null)
		{
		}

		/// <summary>
		/// Uses the store's default partition, or null when store is null. No property assignments
		/// are supplied, so the field initializers give the starting values.
		/// </summary>
		public ManyToManyRelation(DslModeling::Store store, params DslModeling::RoleAssignment[] roleAssignments)
			: base(store != null ? store.DefaultPartition : null, roleAssignments, null)
		{
		}

		/// <summary>
		/// Property assignments let a caller set domain properties such as LazyLoad while the link
		/// is being created.
		/// </summary>
		public ManyToManyRelation(DslModeling::Store store, DslModeling::RoleAssignment[] roleAssignments, DslModeling::PropertyAssignment[] propertyAssignments)
			: base(store != null ? store.DefaultPartition : null, roleAssignments, propertyAssignments)
		{
		}

		public ManyToManyRelation(DslModeling::Partition partition, params DslModeling::RoleAssignment[] roleAssignments)
			: base(partition, roleAssignments, null)
		{
		}

		public ManyToManyRelation(DslModeling::Partition partition, DslModeling::RoleAssignment[] roleAssignments, DslModeling::PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}

		/// <summary>
		/// The role's PropertyName, ManyToManyTargets, names the collection on the source side that
		/// lists targets. ZeroMany allows any number of links per element.
		/// </summary>
		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/Source.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/Source.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainRole(DslModeling::DomainRoleOrder.Source, PropertyName = "ManyToManyTargets", PropertyDisplayNameKey = "Retina.Designer.ManyToManyRelation/Source.PropertyDisplayName", Multiplicity = DslModeling::Multiplicity.ZeroMany)]
		[DslModeling::DomainObjectId("a09915cc-6663-4ccb-b932-1dc8660fc47c")]
		public virtual ModelClass Source
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				// Resolves the element that plays the Source role on this link through the store
				// instead of a backing field.
				return (ModelClass)DslModeling::DomainRoleInfo.GetRolePlayer(this, SourceDomainRoleId);
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Reassigns the Source end of this existing link through the store.
				DslModeling::DomainRoleInfo.SetRolePlayer(this, SourceDomainRoleId, value);
			}
		}

		/// <summary>
		/// The element is passed with TargetDomainRoleId because it plays the Target role here. The
		/// collection then yields the Source elements linked to it. The crossed role id is what
		/// makes the result the opposite end.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static DslModeling::LinkedElementCollection<ModelClass> GetManyToManySources(ModelClass element)
		{
			return new DslModeling::LinkedElementCollection<ModelClass>(element, TargetDomainRoleId);
		}

		/// <summary>
		/// Mirror of the Source role. ManyToManySources names the collection on the target side
		/// that lists the sources linked to it.
		/// </summary>
		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/Target.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/Target.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainRole(DslModeling::DomainRoleOrder.Target, PropertyName = "ManyToManySources", PropertyDisplayNameKey = "Retina.Designer.ManyToManyRelation/Target.PropertyDisplayName", Multiplicity = DslModeling::Multiplicity.ZeroMany)]
		[DslModeling::DomainObjectId("2cf13e85-7639-4764-9d1a-f68680e977be")]
		public virtual ModelClass Target
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return (ModelClass)DslModeling::DomainRoleInfo.GetRolePlayer(this, TargetDomainRoleId);
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				DslModeling::DomainRoleInfo.SetRolePlayer(this, TargetDomainRoleId, value);
			}
		}

		/// <summary>
		/// Here the element plays the Source role, so SourceDomainRoleId is passed and the
		/// collection yields the linked Target elements.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static DslModeling::LinkedElementCollection<ModelClass> GetManyToManyTargets(ModelClass element)
		{
			return new DslModeling::LinkedElementCollection<ModelClass>(element, SourceDomainRoleId);
		}

		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/AllowNull.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/AllowNull.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("f6e9af87-dd3a-440d-94ba-a3cb282d639d")]
		public bool AllowNull
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return allowNullPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				// Setters do not write the field directly. They go through the handler so that the
				// change checks and notifications run.
				AllowNullPropertyHandler.Instance.SetValue(this, value);
			}
		}

		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/IsReference.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/IsReference.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("bc24c1b7-1aca-4e1e-af62-ea9c69d1b427")]
		public bool IsReference
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return isReferencePropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				IsReferencePropertyHandler.Instance.SetValue(this, value);
			}
		}

		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/LazyLoad.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/LazyLoad.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[global::System.ComponentModel.DefaultValue(LazyLoadMode.On)]
		[DslModeling::DomainObjectId("885db503-06d6-4438-8675-62939e31bc4d")]
		public LazyLoadMode LazyLoad
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return lazyLoadPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				LazyLoadPropertyHandler.Instance.SetValue(this, value);
			}
		}

		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/ProxyType.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/ProxyType.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("3b51aed8-4fba-40a0-9667-dbc6683d262a")]
		public string ProxyType
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return proxyTypePropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				ProxyTypePropertyHandler.Instance.SetValue(this, value);
			}
		}

		[DslDesign::DisplayNameResource("Retina.Designer.ManyToManyRelation/LazyLoadUsingProxy.DisplayName", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslDesign::DescriptionResource("Retina.Designer.ManyToManyRelation/LazyLoadUsingProxy.Description", typeof(RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DslModeling::DomainObjectId("d10eea83-68fb-47c0-867f-f21f72028dc4")]
		public bool LazyLoadUsingProxy
		{
			[global::System.Diagnostics.DebuggerStepThrough]
			get
			{
				return lazyLoadUsingProxyPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set
			{
				LazyLoadUsingProxyPropertyHandler.Instance.SetValue(this, value);
			}
		}

		/// <summary>
		/// Returns the link objects themselves, not the opposite elements, so callers can read each
		/// link's properties. The collection is read-only.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<ManyToManyRelation> GetLinksToManyToManyTargets(ModelClass sourceInstance)
		{
			return DslModeling::DomainRoleInfo.GetElementLinks<ManyToManyRelation>(sourceInstance, SourceDomainRoleId);
		}

		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<ManyToManyRelation> GetLinksToManyToManySources(ModelClass targetInstance)
		{
			return DslModeling::DomainRoleInfo.GetElementLinks<ManyToManyRelation>(targetInstance, TargetDomainRoleId);
		}

		/// <summary>
		/// Scans the source's outgoing links and keeps those whose Target equals target. Because
		/// duplicates are allowed, the result may hold several links, and it is empty when none
		/// match. target must not be null, since Equals is called on it.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<ManyToManyRelation> GetLinks(ModelClass source, ModelClass target)
		{
			List<ManyToManyRelation> outLinks = new List<ManyToManyRelation>();
			IList<ManyToManyRelation> links = DslModeling::DomainRoleInfo.GetElementLinks<ManyToManyRelation>(source, SourceDomainRoleId);
			foreach (ManyToManyRelation link in links)
			{
				// target.Equals is called, not link.Target.Equals, so a link whose Target is null
				// simply does not match.
				if (target.Equals(link.Target))
				{
					outLinks.Add(link);
				}
			}
			return outLinks.AsReadOnly();
		}

		/// <summary>
		/// Builds a ChildStorage attribute. Its first positional argument is the name of the type
		/// declaration that CodeGenerationContext holds for Source. Optional named arguments
		/// follow, and AssociateType is always last.
		/// </summary>
		public CodeAttributeDeclaration GetChildStorageAttribute()
		{
			CodeAttributeDeclaration attr = new CodeAttributeDeclaration("ChildStorage");
			attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetPrimitiveTypeAttributeArgument(
					Retina.Designer.CodeGeneration.CodeGenerationContext.GetTypeDeclaration(this.Source).Name));
			// The IsReference argument is emitted only when the value is true. When it is false,
			// the argument is left out.
			if (this.IsReference == true)
				attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("IsReference", this.IsReference));

            // When LazyLoad is Off, the LazyLoad, LazyLoadUsingProxy and ProxyType arguments are
            // all omitted, even if LazyLoadUsingProxy is true or ProxyType is set. Example: with
            // LazyLoad On, LazyLoadUsingProxy false and ProxyType empty, only LazyLoad is added
            // from this block.
            if (this.LazyLoad != LazyLoadMode.Off)
            {
                attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedEnumAttributeArgument("LazyLoad", "LazyLoadMode", this.LazyLoad));

                if (this.LazyLoadUsingProxy)
                {
                    attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("LazyLoadUsingProxy", this.LazyLoadUsingProxy));
                }
                // Null and empty ProxyType are treated the same, and neither produces an argument.
                if (!String.IsNullOrEmpty(this.ProxyType))
                {
                    attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedTypeAttributeArgument("ProxyType", this.ProxyType));
                }
            }

			// The associate type name is the plural of the Source name followed by the plural of
			// the Target name. The order matters: swapping Source and Target gives a different
			// name.
			string associateName = Retina.Designer.CodeGeneration.NamingHelper.GetPlural(this.Source.Name) + Retina.Designer.CodeGeneration.NamingHelper.GetPlural(this.Target.Name);
			attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedTypeAttributeArgument("AssociateType", associateName));
			return attr;
		}

		/// <summary>
		/// Produces one AssociateParentForeignKeyAttribute for each primary-key property of Source,
		/// followed by one AssociateChildForeignKeyAttribute for each primary-key property of
		/// Target. The associated field name joins the class name and the field name. For example,
		/// Source "Order" with key "Id" gives ParentAssociatedFieldName "OrderId".
		/// </summary>
		public CodeAttributeDeclaration[] GetAssociateForeignKeyAttributes()
		{
			List<CodeAttributeDeclaration> attrs = new List<CodeAttributeDeclaration>();
			// If either end has a null Properties collection, no attributes are built and an empty
			// array is returned. The same happens when neither end has a primary key.
			if (this.Source.Properties != null && this.Target.Properties != null)
			{
				// parent class
				List<ModelProperty> parentFields = this.Source.Properties.FindAll(delegate(ModelProperty p) { return p.KeyType == KeyType.PrimaryKey; });
				// Only properties marked KeyType.PrimaryKey take part. Other key types and
				// ordinary properties are ignored.
				List<ModelProperty> childFields = this.Target.Properties.FindAll(delegate(ModelProperty p) { return p.KeyType == KeyType.PrimaryKey; });
				foreach (ModelProperty field in parentFields)
				{
					CodeAttributeDeclaration attr = new CodeAttributeDeclaration("AssociateParentForeignKeyAttribute");
					attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ParentFieldName", field.Name));
					attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ParentAssociatedFieldName", this.Source.Name + field.Name));
					attrs.Add(attr);
				}
				foreach (ModelProperty field in childFields)
				{
					CodeAttributeDeclaration attr = new CodeAttributeDeclaration("AssociateChildForeignKeyAttribute");
					attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ChildFieldName", field.Name));
					attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ChildAssociatedFieldName", this.Target.Name + field.Name));
					attrs.Add(attr);
				}
			}
			return attrs.ToArray();
		}

		/// <summary>
		/// Static, so it needs no link instance. It builds a TypeStorage attribute for the
		/// associate type from the given values.
		/// </summary>
		public static CodeAttributeDeclaration GetAssociateTypeStorageAttribute(string tableName, string description, EntityVersionControl version)
		{
			CodeAttributeDeclaration attr = new CodeAttributeDeclaration("TypeStorage");
			// Null or empty tableName and description are left out. VersionControl is added only
			// when version is not None, so all-default inputs give a TypeStorage attribute with no
			// arguments.
			if (!String.IsNullOrEmpty(tableName)) attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("TableName", tableName));
			if (!String.IsNullOrEmpty(description)) attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("Description", description));
			if (version != EntityVersionControl.None)
				attr.Arguments.Add(Retina.Designer.CodeGeneration.AttributeHelper.GetNamedEnumAttributeArgument("VersionControl", "EntityVersionControl", version));
			return attr;
		}

		/// <summary>
		/// One singleton handler exists per domain property, created once through the private
		/// constructor and reached through Instance. It is the only path the public setter uses to
		/// change allowNullPropertyStorage.
		/// </summary>
		internal sealed class AllowNullPropertyHandler : DslModeling::DomainPropertyValueHandler<ManyToManyRelation, bool>
		{
			public static readonly AllowNullPropertyHandler Instance = new AllowNullPropertyHandler();

			private AllowNullPropertyHandler()
			{
			}

			public sealed override global::System.Guid DomainPropertyId
			{
				[global::System.Diagnostics.DebuggerStepThrough]
				get
				{
					return AllowNullDomainPropertyId;
				}
			}

			public sealed override bool GetValue(ManyToManyRelation element)
			{
				// A null element is rejected with ArgumentNullException. The same check is
				// repeated in SetValue.
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.allowNullPropertyStorage;
			}

			/// <summary>
			/// Reads the current value first and returns without any notification when it is
			/// unchanged. On a real change it calls ValueChanging, writes the field, then calls
			/// ValueChanged, so listeners see the old value before the write and the new value
			/// after it.
			/// </summary>
			public sealed override void SetValue(ManyToManyRelation element, bool newValue)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");

				bool oldValue = GetValue(element);
				if (newValue != oldValue)
				{
					ValueChanging(element, oldValue, newValue);
					element.allowNullPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}

		/// <summary>
		/// Same pattern as the AllowNull handler, guarding isReferencePropertyStorage, which
		/// GetChildStorageAttribute reads to decide whether to emit IsReference.
		/// </summary>
		internal sealed class IsReferencePropertyHandler : DslModeling::DomainPropertyValueHandler<ManyToManyRelation, bool>
		{
			public static readonly IsReferencePropertyHandler Instance = new IsReferencePropertyHandler();

			private IsReferencePropertyHandler()
			{
			}

			public sealed override global::System.Guid DomainPropertyId
			{
				[global::System.Diagnostics.DebuggerStepThrough]
				get
				{
					return IsReferenceDomainPropertyId;
				}
			}

			public sealed override bool GetValue(ManyToManyRelation element)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.isReferencePropertyStorage;
			}

			public sealed override void SetValue(ManyToManyRelation element, bool newValue)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");

				bool oldValue = GetValue(element);
				// Setting IsReference to the value it already holds raises no notifications.
				if (newValue != oldValue)
				{
					ValueChanging(element, oldValue, newValue);
					element.isReferencePropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}

		/// <summary>
		/// Handler for the LazyLoadMode value, whose field starts at On. Values are compared with
		/// enum equality.
		/// </summary>
		internal sealed class LazyLoadPropertyHandler : DslModeling::DomainPropertyValueHandler<ManyToManyRelation, LazyLoadMode>
		{
			public static readonly LazyLoadPropertyHandler Instance = new LazyLoadPropertyHandler();

			private LazyLoadPropertyHandler()
			{
			}

			public sealed override global::System.Guid DomainPropertyId
			{
				[global::System.Diagnostics.DebuggerStepThrough]
				get
				{
					return LazyLoadDomainPropertyId;
				}
			}

			public sealed override LazyLoadMode GetValue(ManyToManyRelation element)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.lazyLoadPropertyStorage;
			}

			public sealed override void SetValue(ManyToManyRelation element, LazyLoadMode newValue)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");

				LazyLoadMode oldValue = GetValue(element);
				// A change between any two modes, including to or from Off, raises the
				// notifications. Off is the value that suppresses the lazy-load arguments in
				// generated code.
				if (newValue != oldValue)
				{
					ValueChanging(element, oldValue, newValue);
					element.lazyLoadPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}

		/// <summary>
		/// Handler for the string ProxyType. The string != operator compares contents, so assigning
		/// an equal string raises no notifications.
		/// </summary>
		internal sealed class ProxyTypePropertyHandler : DslModeling::DomainPropertyValueHandler<ManyToManyRelation, string>
		{
			public static readonly ProxyTypePropertyHandler Instance = new ProxyTypePropertyHandler();

			private ProxyTypePropertyHandler()
			{
			}

			public sealed override global::System.Guid DomainPropertyId
			{
				[global::System.Diagnostics.DebuggerStepThrough]
				get
				{
					return ProxyTypeDomainPropertyId;
				}
			}

			public sealed override string GetValue(ManyToManyRelation element)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.proxyTypePropertyStorage;
			}

			public sealed override void SetValue(ManyToManyRelation element, string newValue)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");

				string oldValue = GetValue(element);
				// Null and the empty string compare as different here. Switching between them
				// fires change events even though GetChildStorageAttribute treats both as empty.
				if (newValue != oldValue)
				{
					ValueChanging(element, oldValue, newValue);
					element.proxyTypePropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}

		/// <summary>
		/// Handler for LazyLoadUsingProxy. The flag affects generated code only while LazyLoad is
		/// not Off.
		/// </summary>
		internal sealed class LazyLoadUsingProxyPropertyHandler : DslModeling::DomainPropertyValueHandler<ManyToManyRelation, bool>
		{
			public static readonly LazyLoadUsingProxyPropertyHandler Instance = new LazyLoadUsingProxyPropertyHandler();

			private LazyLoadUsingProxyPropertyHandler()
			{
			}

			public sealed override global::System.Guid DomainPropertyId
			{
				[global::System.Diagnostics.DebuggerStepThrough]
				get
				{
					return LazyLoadUsingProxyDomainPropertyId;
				}
			}

			public sealed override bool GetValue(ManyToManyRelation element)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.lazyLoadUsingProxyPropertyStorage;
			}

			public sealed override void SetValue(ManyToManyRelation element, bool newValue)
			{
				if (element == null) throw new global::System.ArgumentNullException("element");

				bool oldValue = GetValue(element);
				// Only a real change from false to true, or true to false, writes the field and
				// raises ValueChanging and ValueChanged.
				if (newValue != oldValue)
				{
					ValueChanging(element, oldValue, newValue);
					element.lazyLoadUsingProxyPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
	}

	#endregion
}
