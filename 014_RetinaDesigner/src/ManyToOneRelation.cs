using System;
using Microsoft.VisualStudio.Modeling;
using Microsoft.VisualStudio.Modeling.Design;

namespace Retina.Designer {
	/// <summary>
	/// ManyToOneRelation domain relationship.
	/// </summary>
	[DisplayNameResource("Retina.Designer.ManyToOneRelation.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[CLSCompliant(true)]
	[DescriptionResource("Retina.Designer.ManyToOneRelation.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
	[DomainRelationship(AllowsDuplicates = true)]
	[DomainObjectId("64ba5474-0696-4988-9e76-1bc8e9eb9de8")]
	public class ManyToOneRelation : global::Microsoft.VisualStudio.Modeling.ElementLink {
		
		/// <summary>
		/// Boolean settings start as false, so by default neither IsReference nor
		/// LazyLoadUsingProxy contributes an argument.
		/// </summary>
		private global::System.Boolean allowNullPropertyStorage;
		
		private global::System.Boolean isReferencePropertyStorage;
		
		private global::System.Boolean lazyLoadUsingProxyPropertyStorage;
		
		/// <summary>
		/// Must stay equal to the DefaultValue(On) on the LazyLoad property. The two together
		/// define which value counts as unchanged from the default.
		/// </summary>
		private global::Retina.Designer.LazyLoadMode lazyLoadPropertyStorage = global::Retina.Designer.LazyLoadMode.On;
		
		/// <summary>
		/// Matches the DefaultValue("") on ProxyType, so an untouched relation has no proxy type
		/// and emits no ProxyType argument.
		/// </summary>
		private global::System.String proxyTypePropertyStorage = global::System.String.Empty;
		
		/// <summary>
		/// ManyToOneRelation domain class Id.
		/// </summary>
		public static readonly global::System.Guid DomainClassId = new global::System.Guid("64ba5474-0696-4988-9e76-1bc8e9eb9de8");
		/// <summary>
		/// ManyToOneRelation.AllowNull domain property Id.
		/// </summary>
		public static readonly Guid AllowNullDomainPropertyId = new Guid("396224b5-9996-4ca6-9cbb-fca174540765");
		/// <summary>
		/// ManyToOneRelation.IsReference domain property Id.
		/// </summary>
		public static readonly Guid IsReferenceDomainPropertyId = new Guid("b99bdbe4-4c3b-4040-aa1e-4f0f1f081b93");
		/// <summary>
		/// ManyToOneRelation.LazyLoad domain property Id.
		/// </summary>
		public static readonly Guid LazyLoadDomainPropertyId = new Guid("ec6503a4-f498-4992-bd6f-baa9fcc568b3");
		/// <summary>
		/// ManyToOneRelation.ProxyType domain property Id.
		/// </summary>
		public static readonly Guid ProxyTypeDomainPropertyId = new Guid("4c4ed47e-37dc-4975-b996-7c6521940bf2");
		/// <summary>
		/// ManyToOneRelation.LazyLoadUsingProxy domain property Id.
		/// </summary>
		public static readonly Guid LazyLoadUsingProxyDomainPropertyId = new Guid("4da30e35-2a3d-4e5e-ab57-8f71af79c4c4");
		
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="source">Source DomainModel<see cref="ModelClass"/>.<see cref="Source"/> role player.</param>
		/// <param name="target">Target DomainModel<see cref="ModelClass"/>.<see cref="Target"/> role player.</param>
		public ManyToOneRelation(global::Retina.Designer.ModelClass source, global::Retina.Designer.ModelClass target)
			: 
				base((source != null ? source.Partition : null), new global::Microsoft.VisualStudio.Modeling.RoleAssignment[] { new global::Microsoft.VisualStudio.Modeling.RoleAssignment(ManyToOneRelation.SourceDomainRoleId, source), new global::Microsoft.VisualStudio.Modeling.RoleAssignment(ManyToOneRelation.TargetDomainRoleId, target) }, null) {
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="store">DomainModel Store in which this element is created.</param>
		/// <param name="roleAssignments">Relationship role assignments. A non-null value for a role indicates that the played element should be related, while null indicates avoid such a relationship.</param>
		/// <param name="propertyAssignments">List of domain property id/value pairs to set once the element is created.</param>
		public ManyToOneRelation(global::Microsoft.VisualStudio.Modeling.Store store, global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments, global::Microsoft.VisualStudio.Modeling.PropertyAssignment[] propertyAssignments)
			: 
				base((store != null ? store.DefaultPartition : null), roleAssignments, propertyAssignments) {
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="store">DomainModel Store in which this element is created.</param>
		/// <param name="roleAssignments">Relationship role assignments. A non-null value for a role indicates that the played element should be related, while null indicates avoid such a relationship.</param>
		public ManyToOneRelation(global::Microsoft.VisualStudio.Modeling.Store store, params global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments)
			: 
				base((store != null ? store.DefaultPartition : null), roleAssignments, null) {
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="partition">The Partition in which the new element should be created.</param>
		/// <param name="roleAssignments">Relationship role assignments. A non-null value for a role indicates that the played element should be related, while null indicates avoid such a relationship.</param>
		public ManyToOneRelation(global::Microsoft.VisualStudio.Modeling.Partition partition, params global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments)
			: 
				base(partition, roleAssignments, null) {
		}
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="partition">The Partition in which the new element should be created.</param>
		/// <param name="roleAssignments">Relationship role assignments. A non-null value for a role indicates that the played element should be related, while null indicates avoid such a relationship.</param>
		/// <param name="propertyAssignments">List of domain property id/value pairs to set once the element is created.</param>
		public ManyToOneRelation(global::Microsoft.VisualStudio.Modeling.Partition partition, global::Microsoft.VisualStudio.Modeling.RoleAssignment[] roleAssignments, global::Microsoft.VisualStudio.Modeling.PropertyAssignment[] propertyAssignments)
			: 
				base(partition, roleAssignments, propertyAssignments) {
		}
		#region Domain Role properties
		
		/// <summary>
		/// Domain Role Id for Source
		/// </summary>
		/// <remarks>Use this id to access the element's role from the store's role collection.  E.g. store.ElementDirectory.FindElements&lt;DomainRelationship&gt;(ManyToOneRelation.SourceDomainRoleId);</remarks>
		public static readonly global::System.Guid SourceDomainRoleId = new global::System.Guid("8fc70677-e563-4cda-b821-17505cab2c14");
		
		/// <summary>
		/// return the Source DomainModel<see cref="ModelClass"/>.
		/// </summary>
		[DescriptionResource("Retina.Designer.ManyToOneRelation/Source.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainRole(global::Microsoft.VisualStudio.Modeling.DomainRoleOrder.Source, PropertyName="Targets", PropertyDisplayNameKey="Retina.Designer.ManyToOneRelation/Source.PropertyDisplayName", Multiplicity=global::Microsoft.VisualStudio.Modeling.Multiplicity.ZeroMany)]
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/Source.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("8fc70677-e563-4cda-b821-17505cab2c14")]
		public virtual global::Retina.Designer.ModelClass Source {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return ((global::Retina.Designer.ModelClass)(global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetRolePlayer(this, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId)));
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.SetRolePlayer(this, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId, value);
			}
		}
		
		/// <summary>
		/// returns a linked element collection to the Source DomainModel<see cref="ModelClass"/>.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelClass> GetSources(global::Retina.Designer.ModelClass element) {
			// The role id passed is the role that element plays, not the role of the returned
			// elements. Here element is taken as a Target, so the collection holds the Sources
			// linked to it.
			return new global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelClass>(element, global::Retina.Designer.ManyToOneRelation.TargetDomainRoleId);
		}
		
		/// <summary>
		/// Domain Role Id for Target
		/// </summary>
		/// <remarks>Use this id to access the element's role from the store's role collection.  E.g. store.ElementDirectory.FindElements&lt;DomainRelationship&gt;(ManyToOneRelation.TargetDomainRoleId);</remarks>
		public static readonly global::System.Guid TargetDomainRoleId = new global::System.Guid("25d422d4-6542-4127-9b72-33da88df08be");
		
		/// <summary>
		/// return the Target DomainModel<see cref="ModelClass"/>.
		/// </summary>
		[DomainRole(global::Microsoft.VisualStudio.Modeling.DomainRoleOrder.Target, PropertyName="Sources", PropertyDisplayNameKey="Retina.Designer.ManyToOneRelation/Target.PropertyDisplayName", Multiplicity=global::Microsoft.VisualStudio.Modeling.Multiplicity.ZeroMany)]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/Target.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/Target.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("25d422d4-6542-4127-9b72-33da88df08be")]
		public virtual global::Retina.Designer.ModelClass Target {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return ((global::Retina.Designer.ModelClass)(global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetRolePlayer(this, global::Retina.Designer.ManyToOneRelation.TargetDomainRoleId)));
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.SetRolePlayer(this, global::Retina.Designer.ManyToOneRelation.TargetDomainRoleId, value);
			}
		}
		
		/// <summary>
		/// returns a linked element collection to the Target DomainModel<see cref="ModelClass"/>.
		/// </summary>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelClass> GetTargets(global::Retina.Designer.ModelClass element) {
			// element plays the Source role here, so the collection yields its Targets; this
			// mirrors GetSources with the role ids swapped.
			return new global::Microsoft.VisualStudio.Modeling.LinkedElementCollection<global::Retina.Designer.ModelClass>(element, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId);
		}
		#endregion Domain Role properties
		#region Domain Properties
		
		/// <summary>
		/// Allow Null Property.
		/// </summary>
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/AllowNull.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/AllowNull.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResource("Retina.Designer.ManyToOneRelation/AllowNull.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("396224b5-9996-4ca6-9cbb-fca174540765")]
		public global::System.Boolean AllowNull {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return this.allowNullPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				// The setter goes through the handler rather than the field so that ValueChanging
				// and ValueChanged are raised. Writing allowNullPropertyStorage directly would
				// skip those notifications. Every domain property setter in this class follows the
				// same pattern.
				global::Retina.Designer.ManyToOneRelation.AllowNullPropertyHandler.Instance.SetValue(this, value);
			}
		}
		
		/// <summary>
		/// Value handler for the ManyToOneRelation.AllowNull domain property.
		/// </summary>
		internal sealed class AllowNullPropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::System.Boolean> {
			private AllowNullPropertyHandler() {
			}
			
			/// <summary>
			/// Singleton instance of the handler.
			/// </summary>
			public static readonly AllowNullPropertyHandler Instance = new AllowNullPropertyHandler();
			
			/// <summary>
			/// Id of the property handled.
			/// </summary>
			public sealed override global::System.Guid DomainPropertyId {
				[global::System.Diagnostics.DebuggerStepThrough]
				get {
					return global::Retina.Designer.ManyToOneRelation.AllowNullDomainPropertyId;
				}
			}
			
			/// <summary>
			/// Gets the stored value of the property.
			/// </summary>
			public sealed override global::System.Boolean GetValue(global::Retina.Designer.ManyToOneRelation element) {
				// GetValue reads the field directly and raises no notifications. SetValue uses it
				// to obtain the old value.
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.allowNullPropertyStorage;
			}
			
			/// <summary>
			/// Stores a new value and raises the change notifications when it differs.
			/// </summary>
			public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::System.Boolean newValue) {
				// Null is rejected before the old value is read, so no notification is raised for
				// a missing element.
				if (element == null) throw new global::System.ArgumentNullException("element");
				global::System.Boolean oldValue = GetValue(element);
				// Notifications fire only when the value actually changes; assigning the current
				// value does nothing.
				if (newValue != oldValue) {
					// ValueChanging runs before the field is written and ValueChanged after it.
					// Both receive the old and new values, so observers see the full transition.
					ValueChanging(element, oldValue, newValue);
					element.allowNullPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
		
		/// <summary>
		/// IsReference Property.
		/// </summary>
		[CategoryResource("Retina.Designer.ManyToOneRelation/IsReference.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/IsReference.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/IsReference.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("b99bdbe4-4c3b-4040-aa1e-4f0f1f081b93")]
		public global::System.Boolean IsReference {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return this.isReferencePropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Retina.Designer.ManyToOneRelation.IsReferencePropertyHandler.Instance.SetValue(this, value);
			}
		}
		
		/// <summary>
		/// Value handler for the ManyToOneRelation.IsReference domain property.
		/// </summary>
		internal sealed class IsReferencePropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::System.Boolean> {
			private IsReferencePropertyHandler() {
			}
			
			/// <summary>
			/// Singleton instance of the handler.
			/// </summary>
			public static readonly IsReferencePropertyHandler Instance = new IsReferencePropertyHandler();
			
			/// <summary>
			/// Id of the property handled.
			/// </summary>
			public sealed override global::System.Guid DomainPropertyId {
				[global::System.Diagnostics.DebuggerStepThrough]
				get {
					return global::Retina.Designer.ManyToOneRelation.IsReferenceDomainPropertyId;
				}
			}
			
			/// <summary>
			/// Gets the stored value of the property.
			/// </summary>
			public sealed override global::System.Boolean GetValue(global::Retina.Designer.ManyToOneRelation element) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.isReferencePropertyStorage;
			}
			
			/// <summary>
			/// Stores a new value and raises the change notifications when it differs.
			/// </summary>
			public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::System.Boolean newValue) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				global::System.Boolean oldValue = GetValue(element);
				if (newValue != oldValue) {
					ValueChanging(element, oldValue, newValue);
					element.isReferencePropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
		
		/// <summary>
		/// LazyLoad Property.
		/// </summary>
		[global::System.ComponentModel.DefaultValue(global::Retina.Designer.LazyLoadMode.On)]
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/LazyLoad.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("ec6503a4-f498-4992-bd6f-baa9fcc568b3")]
		[CategoryResource("Retina.Designer.ManyToOneRelation/LazyLoad.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/LazyLoad.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		public global::Retina.Designer.LazyLoadMode LazyLoad {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return this.lazyLoadPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Retina.Designer.ManyToOneRelation.LazyLoadPropertyHandler.Instance.SetValue(this, value);
			}
		}
		
		/// <summary>
		/// Value handler for the ManyToOneRelation.LazyLoad domain property.
		/// </summary>
		internal sealed class LazyLoadPropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::Retina.Designer.LazyLoadMode> {
			private LazyLoadPropertyHandler() {
			}
			
			/// <summary>
			/// Singleton instance of the handler.
			/// </summary>
			public static readonly LazyLoadPropertyHandler Instance = new LazyLoadPropertyHandler();
			
			/// <summary>
			/// Id of the property handled.
			/// </summary>
			public sealed override global::System.Guid DomainPropertyId {
				[global::System.Diagnostics.DebuggerStepThrough]
				get {
					return global::Retina.Designer.ManyToOneRelation.LazyLoadDomainPropertyId;
				}
			}
			
			/// <summary>
			/// Gets the stored value of the property.
			/// </summary>
			public sealed override global::Retina.Designer.LazyLoadMode GetValue(global::Retina.Designer.ManyToOneRelation element) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.lazyLoadPropertyStorage;
			}
			
			/// <summary>
			/// Stores a new value and raises the change notifications when it differs.
			/// </summary>
			public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::Retina.Designer.LazyLoadMode newValue) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				global::Retina.Designer.LazyLoadMode oldValue = GetValue(element);
				if (newValue != oldValue) {
					ValueChanging(element, oldValue, newValue);
					element.lazyLoadPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
		
		/// <summary>
		/// ProxyType Property.
		/// </summary>
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/ProxyType.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/ProxyType.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("4c4ed47e-37dc-4975-b996-7c6521940bf2")]
		[global::System.ComponentModel.DefaultValue("")]
		[CategoryResource("Retina.Designer.ManyToOneRelation/ProxyType.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		public global::System.String ProxyType {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return this.proxyTypePropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Retina.Designer.ManyToOneRelation.ProxyTypePropertyHandler.Instance.SetValue(this, value);
			}
		}
		
		/// <summary>
		/// Value handler for the ManyToOneRelation.ProxyType domain property.
		/// </summary>
		internal sealed class ProxyTypePropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::System.String> {
			private ProxyTypePropertyHandler() {
			}
			
			/// <summary>
			/// Singleton instance of the handler.
			/// </summary>
			public static readonly ProxyTypePropertyHandler Instance = new ProxyTypePropertyHandler();
			
			/// <summary>
			/// Id of the property handled.
			/// </summary>
			public sealed override global::System.Guid DomainPropertyId {
				[global::System.Diagnostics.DebuggerStepThrough]
				get {
					return global::Retina.Designer.ManyToOneRelation.ProxyTypeDomainPropertyId;
				}
			}
			
			/// <summary>
			/// Gets the stored value of the property.
			/// </summary>
			public sealed override global::System.String GetValue(global::Retina.Designer.ManyToOneRelation element) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.proxyTypePropertyStorage;
			}
			
			/// <summary>
			/// Stores a new value and raises the change notifications when it differs.
			/// </summary>
			public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::System.String newValue) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				global::System.String oldValue = GetValue(element);
				// For strings, != compares contents, so assigning an equal string raises no
				// notification. Null and the empty string count as different values here.
				if (newValue != oldValue) {
					ValueChanging(element, oldValue, newValue);
					element.proxyTypePropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
		
		/// <summary>
		/// LazyLoadUsingProxy Property.
		/// </summary>
		[CategoryResource("Retina.Designer.ManyToOneRelation/LazyLoadUsingProxy.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResource("Retina.Designer.ManyToOneRelation/LazyLoadUsingProxy.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResource("Retina.Designer.ManyToOneRelation/LazyLoadUsingProxy.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("4da30e35-2a3d-4e5e-ab57-8f71af79c4c4")]
		public global::System.Boolean LazyLoadUsingProxy {
			[global::System.Diagnostics.DebuggerStepThrough]
			get {
				return this.lazyLoadUsingProxyPropertyStorage;
			}
			[global::System.Diagnostics.DebuggerStepThrough]
			set {
				global::Retina.Designer.ManyToOneRelation.LazyLoadUsingProxyPropertyHandler.Instance.SetValue(this, value);
			}
		}
		
		/// <summary>
		/// Value handler for the ManyToOneRelation.LazyLoadUsingProxy domain property.
		/// </summary>
		internal sealed class LazyLoadUsingProxyPropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::System.Boolean> {
			private LazyLoadUsingProxyPropertyHandler() {
			}
			
			/// <summary>
			/// Singleton instance of the handler.
			/// </summary>
			public static readonly LazyLoadUsingProxyPropertyHandler Instance = new LazyLoadUsingProxyPropertyHandler();
			
			/// <summary>
			/// Id of the property handled.
			/// </summary>
			public sealed override global::System.Guid DomainPropertyId {
				[global::System.Diagnostics.DebuggerStepThrough]
				get {
					return global::Retina.Designer.ManyToOneRelation.LazyLoadUsingProxyDomainPropertyId;
				}
			}
			
			/// <summary>
			/// Gets the stored value of the property.
			/// </summary>
			public sealed override global::System.Boolean GetValue(global::Retina.Designer.ManyToOneRelation element) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				return element.lazyLoadUsingProxyPropertyStorage;
			}
			
			/// <summary>
			/// Stores a new value and raises the change notifications when it differs.
			/// </summary>
			public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::System.Boolean newValue) {
				if (element == null) throw new global::System.ArgumentNullException("element");
				global::System.Boolean oldValue = GetValue(element);
				if (newValue != oldValue) {
					ValueChanging(element, oldValue, newValue);
					element.lazyLoadUsingProxyPropertyStorage = newValue;
					ValueChanged(element, oldValue, newValue);
				}
			}
		}
		#endregion Domain Properties
		#region Helper methods
		
		/// <summary>
		/// Static method to get a read-only list of all links of type 'ManyToOneRelation'.
		/// </summary>
		/// <param name="sourceInstance">Specific instance of DomainModel<see cref="ModelClass"/>.</param>
		/// <returns>List representing collection of links.</returns>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::Retina.Designer.ManyToOneRelation> GetLinksToTargets(global::Retina.Designer.ModelClass sourceInstance) {
			// Returns the links themselves rather than the role players, so per-link settings such
			// as LazyLoad or ChildPosition can be read.
			return global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ManyToOneRelation>(sourceInstance, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId);
		}
		
		/// <summary>
		/// Static method to get a read-only list of all links of type 'ManyToOneRelation'.
		/// </summary>
		/// <param name="targetInstance">Specific instance of DomainModel<see cref="ModelClass"/>.</param>
		/// <returns>List representing collection of links.</returns>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::Retina.Designer.ManyToOneRelation> GetLinksToSources(global::Retina.Designer.ModelClass targetInstance) {
			// Same as GetLinksToTargets, seen from the Target side: the links returned are those
			// where targetInstance plays the Target role.
			return global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ManyToOneRelation>(targetInstance, global::Retina.Designer.ManyToOneRelation.TargetDomainRoleId);
		}
		
		/// <summary>
		/// Static method to get a read-only list of all links of type 'ManyToOneRelation'.
		/// </summary>
		/// <param name="source">Source of search.</param>
		/// <param name="target">Target of search.</param>
		/// <returns>List representing collection of links.</returns>
		[global::System.Diagnostics.DebuggerStepThrough]
		public static global::System.Collections.ObjectModel.ReadOnlyCollection<global::Retina.Designer.ManyToOneRelation> GetLinks(global::Retina.Designer.ModelClass source, global::Retina.Designer.ModelClass target) {
			// Walks the links of source and keeps those whose Target is target. The relationship
			// allows duplicates, so the same pair can be linked more than once and the result can
			// hold several links. target must not be null, because Equals is called on it. A
			// source with no links gives an empty list.
			global::System.Collections.Generic.List<global::Retina.Designer.ManyToOneRelation> results = new global::System.Collections.Generic.List<global::Retina.Designer.ManyToOneRelation>();
			global::System.Collections.Generic.IList<global::Retina.Designer.ManyToOneRelation> links = global::Microsoft.VisualStudio.Modeling.DomainRoleInfo.GetElementLinks<global::Retina.Designer.ManyToOneRelation>(source, global::Retina.Designer.ManyToOneRelation.SourceDomainRoleId);
			foreach (global::Retina.Designer.ManyToOneRelation link in links) {
				if (target.Equals(link.Target)) {
					results.Add(link);
				}
			}
			return results.AsReadOnly();
		}
		
		/// <summary>
		/// Builds the ChildStorage attribute for this link. The first, positional argument is the
		/// name of the type declaration generated for Source. Every other argument is named and is
		/// added only when its setting differs from the neutral value. A relation with IsReference
		/// false, LazyLoad Off and an empty ChildPosition yields just the positional argument.
		/// </summary>
		public global::System.CodeDom.CodeAttributeDeclaration GetChildStorageAttribute()
		{
			global::System.CodeDom.CodeAttributeDeclaration declaration = new global::System.CodeDom.CodeAttributeDeclaration("ChildStorage");
			declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetPrimitiveTypeAttributeArgument(global::Retina.Designer.CodeGeneration.CodeGenerationContext.GetTypeDeclaration(Source).Name));
			// Only a true value adds the IsReference argument; false adds nothing.
			if (IsReference) declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("IsReference", IsReference));
			// LazyLoadUsingProxy and ProxyType are emitted only inside this branch, so with
			// LazyLoad Off they are left out even when set. The field default is On, so a newly
			// created relation emits a LazyLoad argument unless the user changes it.
			if (LazyLoad != LazyLoadMode.Off) {
				declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedEnumAttributeArgument("LazyLoad",
					"LazyLoadMode", LazyLoad));
				// As with IsReference, only a true value adds the argument.
				if (LazyLoadUsingProxy) {
					declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("LazyLoadUsingProxy", LazyLoadUsingProxy));
				}
				// IsNullOrEmpty covers both the empty default and a null assigned through the
				// setter, which the handler stores as given.
				if (!String.IsNullOrEmpty(ProxyType)) {
					declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedTypeAttributeArgument("ProxyType", ProxyType));
				}
			}
			// ChildPosition is checked outside the lazy-load branch, so it is emitted whatever
			// LazyLoad is set to.
			if (!String.IsNullOrEmpty(ChildPosition)) {
				declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ChildPosition", ChildPosition));
			}
			return declaration;
		}

		/// <summary>
		/// Builds one ForeignKey attribute per pair of primary keys from Source and Target. Keys
		/// are paired by position: the first primary key of Source goes with the first of Target,
		/// and so on. If either side's Properties collection is null, no pairing is attempted and
		/// an empty array is returned. Both role players must be set before this is called, because
		/// their Properties are read directly.
		/// </summary>
		public global::System.CodeDom.CodeAttributeDeclaration[] GetForeignKeyAttributes()
		{
			System.Collections.Generic.List<System.CodeDom.CodeAttributeDeclaration> declarations = new System.Collections.Generic.List<System.CodeDom.CodeAttributeDeclaration>();
			if (Source.Properties != null && Target.Properties != null)
			{
				// FindAll keeps the declaration order of the properties, and the pairing loop
				// below relies on that order. Reordering the properties in either class changes
				// which keys are matched.
				System.Collections.Generic.List<ModelProperty> sourceKeys = Source.Properties.FindAll(delegate(ModelProperty p) { return p.KeyType == KeyType.PrimaryKey; });
				System.Collections.Generic.List<ModelProperty> targetKeys = Target.Properties.FindAll(delegate(ModelProperty p) { return p.KeyType == KeyType.PrimaryKey; });

				// Positional pairing only works with equal counts. A mismatch stops generation
				// with an ApplicationException naming both entities, so no partial set of foreign
				// keys is emitted. Two classes with no primary keys both give zero and produce an
				// empty array.
				if (sourceKeys.Count != targetKeys.Count)
				{
					throw new ApplicationException(string.Format(
						"Primary key count different on {0} and {1} entities.", Source.Name, Target.Name));
				}

				// The counts were checked equal above, so indexing targetKeys with i stays in
				// range.
				for (int i = 0; i < sourceKeys.Count; i++)
				{
					ModelProperty sourceKey = sourceKeys[i];
					ModelProperty targetKey = targetKeys[i];

					// A composite key of two columns yields two separate ForeignKey attributes,
					// one per column pair.
					System.CodeDom.CodeAttributeDeclaration declaration = new System.CodeDom.CodeAttributeDeclaration("ForeignKey");
					declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ParentFieldName", sourceKey.Name));
					// The child field name is the target class name followed directly by the
					// target key name, with no separator. A Target named "Customer" with key "Id"
					// gives "CustomerId". The parent field name is the source key name unchanged.
					declaration.Arguments.Add(global::Retina.Designer.CodeGeneration.AttributeHelper.GetNamedAttributeArgument("ChildFieldName", Target.Name + targetKey.Name));
					declarations.Add(declaration);
				}
			}
			return declarations.ToArray();
		}

        #region Domain Properties
        /// <summary>
        /// ChildPosition Property.
        /// </summary>
        [DescriptionResource("Retina.Designer.ManyToOneRelation/ChildPosition.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
        [DisplayNameResource("Retina.Designer.ManyToOneRelation/ChildPosition.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), "Retina.Designer.GeneratedCode.DomainModelResx")]
        [DomainObjectId("4d05e700-2fae-49b6-9c5e-55334b9be9b4")]
        public global::System.String ChildPosition {
            [global::System.Diagnostics.DebuggerStepThrough]
            get {
                return this.childPositionPropertyStorage;
            }
            [global::System.Diagnostics.DebuggerStepThrough]
            set {
                global::Retina.Designer.ManyToOneRelation.ChildPositionPropertyHandler.Instance.SetValue(this, value);
            }
        }
        /// <summary>
        /// Starts empty, so ChildPosition adds no argument to ChildStorage until it is set.
        /// </summary>
        private global::System.String childPositionPropertyStorage = global::System.String.Empty;
        /// <summary>
        /// ManyToOneRelation.ChildPosition domain property Id.
        /// </summary>
        public static readonly Guid ChildPositionDomainPropertyId = new Guid("4d05e700-2fae-49b6-9c5e-55334b9be9b4");

        /// <summary>
        /// Value handler for the ManyToOneRelation.ChildPosition domain property.
        /// </summary>
        internal sealed class ChildPositionPropertyHandler : global::Microsoft.VisualStudio.Modeling.DomainPropertyValueHandler<global::Retina.Designer.ManyToOneRelation, global::System.String> {
            private ChildPositionPropertyHandler() {
            }

            /// <summary>
            /// Singleton instance of the handler.
            /// </summary>
            public static readonly ChildPositionPropertyHandler Instance = new ChildPositionPropertyHandler();

            /// <summary>
            /// Id of the property handled.
            /// </summary>
            public sealed override global::System.Guid DomainPropertyId {
                [global::System.Diagnostics.DebuggerStepThrough]
                get {
                    return global::Retina.Designer.ManyToOneRelation.ChildPositionDomainPropertyId;
                }
            }

            /// <summary>
            /// Gets the stored value of the property.
            /// </summary>
            public sealed override global::System.String GetValue(global::Retina.Designer.ManyToOneRelation element) {
                if (element == null) throw new global::System.ArgumentNullException("element");
                return element.childPositionPropertyStorage;
            }

            /// <summary>
            /// Stores a new value and raises the change notifications when it differs.
            /// </summary>
            public sealed override void SetValue(global::Retina.Designer.ManyToOneRelation element, global::System.String newValue) {
                if (element == null) throw new global::System.ArgumentNullException("element");
                global::System.String oldValue = GetValue(element);
                // Same content comparison as for ProxyType. Clearing ChildPosition to null after
                // it held text raises notifications, and the null is then stored as given.
                if (newValue != oldValue) {
                    ValueChanging(element, oldValue, newValue);
                    element.childPositionPropertyStorage = newValue;
                    ValueChanged(element, oldValue, newValue);
                }
            }
        }
        #endregion

		#endregion Helper methods
	}
}
