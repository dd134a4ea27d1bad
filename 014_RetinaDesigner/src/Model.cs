namespace Retina.Designer
{
	using System;
	using System.CodeDom;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using Microsoft.VisualStudio.Modeling;
	using Microsoft.VisualStudio.Modeling.Design;
	using Microsoft.VisualStudio.Modeling.Validation;
	

	/// <summary>
	/// Domain class: Model.
	/// </summary>
	[ValidationStateAttribute(ValidationState.Enabled)]
	[DescriptionResourceAttribute(@"Retina.Designer.Model.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
	[DisplayNameResourceAttribute(@"Retina.Designer.Model.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
	[CLSCompliant(true)]
	[DomainObjectId("bb3805ca-f78e-4406-9372-0fc1285078cd")]
	public class Model : ModelElement
	{
		#region Constructor, domain class Id

		/// <summary>
		/// Domain class Id for Model.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid(0xbb3805ca, 0xf78e, 0x4406, 0x93, 0x72, 0xf, 0xc1, 0x28, 0x50, 0x78, 0xcd);
		
		/// <summary>
		/// Initializes a new instance of <see cref="Model"/>.
		/// </summary>
		/// <param name="store">Store in which element is to be created.</param>
		/// <param name="propertyAssignments">List of domain property id/value pairs to set once the element is created.</param>
		public Model(Store store, params PropertyAssignment[] propertyAssignments)
			: this((store != null ? store.DefaultPartition : null), propertyAssignments)
		{
		}
		/// <summary>
		/// Initializes a new instance of <see cref="Model"/>.
		/// </summary>
		/// <param name="partition">Partition where element is to be created.</param>
		/// <param name="propertyAssignments">List of domain property id/value pairs to set once the element is created.</param>
		public Model(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}
		#endregion
		#region Properties
		/// <summary>
		/// Starts as an empty list, not null, so the getter below returns a usable list on a fresh
		/// model.
		/// </summary>
		private List<Import> additionalImportsPropertyStorage = new List<Import>();
		/// <summary>
		/// Each field default matches the DefaultValue attribute on its property. If one changes,
		/// change the other too, or the property grid will treat the real default as a modified
		/// value.
		/// </summary>
		private NullableUsage useNullablesPropertyStorage = NullableUsage.Native;
		private FieldCase caseOfPrivateFieldsPropertyStorage = FieldCase.CamelcaseUnderscore;
		private bool useBaseClassPropertyStorage = true;
		/// <summary>
		/// Matches the DefaultValue on BaseClassName.
		/// </summary>
		private string baseClassNamePropertyStorage = @"Retina.Entity";
		private bool generatesDoubleDerivedPropertyStorage = true;
		private string doubleDerivedNameSuffixPropertyStorage = @"Base";
		private bool useGeneratedCodeAttributePropertyStorage = true;
		/// <summary>
		/// Starts empty and has no DefaultValue attribute, unlike the other string settings with
		/// defaults.
		/// </summary>
		private string assemblyPathPropertyStorage = string.Empty;
		/// <summary>
		/// Matches the DefaultValue on RetinaAssemblyName. Validation fails only once this becomes
		/// null or empty.
		/// </summary>
		private string retinaAssemblyNamePropertyStorage = @"Retina.Core";
		private bool useVirtualPropertiesPropertyStorage = true;
		/// <summary>
		/// Starts empty and has no DefaultValue attribute.
		/// </summary>
		private string namespacePropertyStorage = string.Empty;
		/// <summary>
		/// bool fields left uninitialised start as false. The properties for this field and the two
		/// below carry no DefaultValue attribute.
		/// </summary>
		private bool implementINotifyPropertyChangedPropertyStorage;
		private bool useGenericRelationsPropertyStorage = true;
		private string propertyNameFilterExpressionPropertyStorage = string.Empty;
		private bool initializeIListFieldsPropertyStorage;
		private bool implementINotifyPropertyChangingPropertyStorage;
		
		/// <summary>
		/// Gets and sets the list of Import properties by accessing the storage directly.
		/// </summary>
		private List<Import> GetAdditionalImportsValue()
		{
			// Returns the stored list itself, not a copy. Adding to the result changes the model's
			// imports directly.
			return this.additionalImportsPropertyStorage;
		}
		/// <summary>
		/// Gets and sets the list of Import properties by accessing the storage directly.
		/// </summary>
		/// <param name="value">The new value for the AdditionalImports property.</param>
		private void SetAdditionalImportsValue(List<Import> value)
		{
			// Replaces the stored reference without going through a property handler, so no
			// ValueChanging or ValueChanged is raised. A null passed in is stored as is.
			this.additionalImportsPropertyStorage = value;
		}
		/// <summary>
		/// Path of the File
		/// </summary>
		public string ModelFileFullName { get; set; }

		/// <summary>
		/// Returns Namespace Imports 
		/// </summary>
		/// <returns>List of Namespace imports</returns>
		public List<CodeNamespaceImport> NamespaceImports
		{
			// Builds a new list on every read. Callers may change the result without affecting the
			// model, and each read re-scans Classes.
			get
			{
				// The four base imports are always present and come first, in this fixed order.
				// The two conditional imports follow in the order of the checks below.
				List<CodeNamespaceImport> imports = new List<CodeNamespaceImport>();
				imports.Add(new CodeNamespaceImport(Common.SystemNamespace));
				imports.Add(new CodeNamespaceImport(Common.GenericCollectionsNamespace));
				imports.Add(new CodeNamespaceImport(Common.CollectionsNamespace));
				imports.Add(new CodeNamespaceImport(Common.RetinaNamespace));

				// The validator namespace is added only when at least one class has a property
				// with validators. A model with no classes gets just the four base imports.
				if (HasClassWithValidators())
					imports.Add(new CodeNamespaceImport(Common.ValidatorNamespace));   // For Validation
				// One import covers both interfaces. It is added once even if several classes, or
				// both interfaces on one class, need it.
				if (HasClassImplementingINotifyPropertyChangedOrChanging())
					imports.Add(new CodeNamespaceImport(Common.ComponentmodelNamespace));
				return imports;
			}
		}

		private bool HasClassWithValidators()
		{
			// Find stops at the first matching class and returns null when none matches, including
			// on an empty collection. This gives false for an empty model.
			ModelClass entClass = Classes.Find(cls => cls.HasPropertyWithValidators());
			bool hasEntWithValidators = (entClass != null);
			return hasEntWithValidators;
		}

		private bool HasClassImplementingINotifyPropertyChangedOrChanging()
		{
			// One class implementing either interface is enough; the other interface need not
			// appear anywhere in the model.
			ModelClass entClass = Classes.Find(c => (c.DoesImplementINotifyPropertyChanged() || c.DoesImplementINotifyPropertyChanging()));
			bool hasEntImplementingINotifyPropertyChanged = (entClass != null);
			return hasEntImplementingINotifyPropertyChanged;
		}

		#endregion

		#region Delegates
		#region ModelPropertyAdded delegate
		/// <summary>
		/// Delegate ModelPropertyAddedHandler.
		/// </summary>
		public event ModelPropertyAddedHandler ModelPropertyAdded
		{
			// Synchronized on an instance accessor locks on this Model. Adding and removing
			// handlers from several threads therefore cannot lose a subscription.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.ModelPropertyAddedDelegateHandler += value;
			}
			// Removal takes the same lock as adding, so the two cannot interleave.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.ModelPropertyAddedDelegateHandler -= value;
			}
		}
		/// <summary>
		/// Holds the combined delegate and stays null until the first subscriber is added.
		/// </summary>
		private ModelPropertyAddedHandler ModelPropertyAddedDelegateHandler;
		/// <summary>
		/// Calls the delegated method for ModelPropertyAdded.
		/// </summary>
		public void OnModelPropertyAdded(ElementAddedEventArgs e)
		{
			// With no subscribers, the call does nothing. Handlers run in subscription order on
			// the caller's thread.
			if (this.ModelPropertyAddedDelegateHandler != null)
				this.ModelPropertyAddedDelegateHandler(e);
		}
		#endregion

		#region ModelPropertyDeleted delegate
		/// <summary>
		/// Delegate ModelPropertyDeletedHandler.
		/// </summary>
		public event ModelPropertyDeletedHandler ModelPropertyDeleted
		{
			// Synchronized locks on this Model, so concurrent subscriptions to
			// ModelPropertyDeleted are serialized.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.ModelPropertyDeletedDelegateHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.ModelPropertyDeletedDelegateHandler -= value;
			}
		}
		private ModelPropertyDeletedHandler ModelPropertyDeletedDelegateHandler;
		/// <summary>
		/// Calls the delegated method for ModelPropertyDeleted.
		/// </summary>
		public void OnModelPropertyDeleted(ElementDeletedEventArgs e)
		{
			// With no subscribers, the call does nothing and the event args are ignored.
			if (this.ModelPropertyDeletedDelegateHandler != null)
				this.ModelPropertyDeletedDelegateHandler(e);
		}
		#endregion

		#region ModelPropertyChanged delegate
		/// <summary>
		/// Delegate ModelPropertyChangedHandler.
		/// </summary>
		public event ModelPropertyChangedHandler ModelPropertyChanged
		{
			// Synchronized locks on this Model, so concurrent subscriptions to
			// ModelPropertyChanged are serialized.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.ModelPropertyChangedDelegateHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.ModelPropertyChangedDelegateHandler -= value;
			}
		}
		private ModelPropertyChangedHandler ModelPropertyChangedDelegateHandler;
		/// <summary>
		/// Calls the delegated method for ModelPropertyChanged.
		/// </summary>
		public void OnModelPropertyChanged(ElementPropertyChangedEventArgs e)
		{
			// With no subscribers, the call does nothing and the event args are ignored.
			if (this.ModelPropertyChangedDelegateHandler != null)
				this.ModelPropertyChangedDelegateHandler(e);
		}
		#endregion
		#endregion

		#region Constraint and rule validation
		/// <summary>
		/// Runs on save, open and menu validation. Only Classes is examined, so an empty model
		/// passes without errors.
		/// </summary>
		[ValidationMethod(ValidationCategories.Save | ValidationCategories.Menu | ValidationCategories.Open)]
		private void ValidateClassNameAndDuplication(ValidationContext context)
		{
			if (Classes.Count > 0)
			{
				// The dictionary uses the default string comparer, which is ordinal and
				// case-sensitive. "Order" and "order" therefore count as distinct names and both
				// pass.
				Dictionary<string, ModelClass> ht = new Dictionary<string, ModelClass>();
				foreach (ModelClass entClass in Classes)
				{
					// An unnamed class is reported and never added to the dictionary. Several
					// unnamed classes give one error each and no duplicate-name errors.
					if (string.IsNullOrEmpty(entClass.Name))
					{
						context.LogError("Class must have a name",
							"AW001ValidateClassNameError", entClass);
					}
					else
					{
						// The first class with a given name is the reference. Each later class
						// with that name logs its own error naming both itself and that first
						// class. Three classes named "A" give two errors, both pointing at the
						// first "A".
						if (ht.ContainsKey(entClass.Name))
						{
							context.LogError("Class must have a unique name",
								"AW001ValidateDuplicateClassNameError", entClass, ht[entClass.Name]);
						}
						else
							ht.Add(entClass.Name, entClass);
					}
				}
			}
		}

		[ValidationMethod(ValidationCategories.Save | ValidationCategories.Menu | ValidationCategories.Open)]
		private void ValidateRetinaAssemblyName(ValidationContext context)
		{
			// Null and empty both fail; a name of only spaces passes. The field starts as
			// "Retina.Core", so this only fires after the value has been cleared.
			if (string.IsNullOrEmpty(RetinaAssemblyName))
			{
				context.LogError("Target is Retina but Retina Assembly Name is not supplied.", "AW001ValidateRetinaAssemblyNameError", this);
			}
		}
		#endregion

		#region Moniker ambiguity validation
		/// <summary>
		/// Checks that no two elements in the store resolve to the same moniker. Every element, not
		/// only this model's classes, is fed to the resolver registered for its domain model. It
		/// runs on load and from the menu, but not on save.
		/// </summary>
		[ValidationMethod(ValidationCategories.Load | ValidationCategories.Menu)]
		private void ValidateMonikerAmbiguity(ValidationContext context)
		{
			IDictionary<Guid, IMonikerResolver> resolvers = RetinaDesignerSerializationHelper.Instance.GetMonikerResolvers(this.Store);
			foreach (ModelElement element in this.Store.ElementDirectory.AllElements)
			{
				Guid domainModelId = element.GetDomainClass().DomainModel.Id;
				IMonikerResolver resolver = null;
				// Elements whose domain model has no resolver, or only a null one, are skipped
				// without any error.
				if (resolvers.TryGetValue(domainModelId, out resolver) && resolver != null)
				{
					// Only SimpleMonikerResolver exposes ProcessAddedElement and Dispose. A
					// resolver of any other type is neither checked here nor disposed below.
					SimpleMonikerResolver smResolver = resolver as SimpleMonikerResolver;
					if (smResolver != null)
					{
						try
						{
							// Registering elements one by one makes the second element with an
							// already-seen moniker throw. The catch turns that into a validation
							// error, so the loop goes on and every clash in the store is reported,
							// not only the first.
							smResolver.ProcessAddedElement(element);
						}
						catch (AmbiguousMonikerException e)
						{
							// The resource format takes three arguments in this order: the
							// moniker, the element being added, and the element that already holds
							// the moniker. The error is attached to both this model and the
							// earlier element.
							context.LogError(string.Format(CultureInfo.CurrentCulture, RetinaDesignerDomainModel.SingletonResourceManager.GetString("AmbiguousMoniker"), e.Moniker, SerializationUtilities.GetElementName(element), SerializationUtilities.GetElementName(e.Element)), "AmbiguousMoniker", this, e.Element);
						}
					}
				}
			}
			// Disposal waits until every element has been processed, so all elements are checked
			// against the same registered set. Disposing inside the first loop would leave later
			// elements to be checked against a disposed resolver.
			foreach (IMonikerResolver resolver in resolvers.Values)
			{
				SimpleMonikerResolver smResolver = resolver as SimpleMonikerResolver;
				if (smResolver != null)
					smResolver.Dispose();
			}
			// Clearing after disposing leaves no disposed resolver reachable through this
			// dictionary.
			resolvers.Clear();
		}
		#endregion
		
		#region Property Handlers
		#region UseNullables
		/// <summary>
		/// There is one handler instance per domain property; the private constructor prevents any
		/// other. It reads and writes the Model field directly and is the path every setter takes.
		/// </summary>
		internal sealed class UseNullablesPropertyHandler : DomainPropertyValueHandler<Model, NullableUsage>
		{
			private UseNullablesPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly UseNullablesPropertyHandler Instance = new UseNullablesPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return UseNullablesDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override NullableUsage GetValue(Model element)
			{
				// Both GetValue and SetValue throw for a null element before touching storage.
				if (element == null) throw new ArgumentNullException("element");
				return element.useNullablesPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, NullableUsage newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				NullableUsage oldValue = this.GetValue(element);
				// Setting the current value is a no-op. ValueChanging and ValueChanged fire only
				// when the value really changes, always with the old value before the new one.
				if (newValue != oldValue)
				{
					// ValueChanging runs before the field is written and ValueChanged after.
					// Reversing this order, or writing the field directly, would give listeners a
					// wrong old or new value.
					this.ValueChanging(element, oldValue, newValue);
					element.useNullablesPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// UseNullables domain property id.
		/// </summary>
		public static readonly Guid UseNullablesDomainPropertyId = new Guid(0x4cfa561f, 0xa9e0, 0x4c59, 0x9a, 0xca, 0x2a, 0x3f, 0x4d, 0x1e, 0xa5, 0xe6);
		/// <summary>
		/// Gets or sets the value of UseNullables domain property.
		/// </summary>
		[DefaultValue(NullableUsage.Native)]
		[DomainObjectId("4cfa561f-a9e0-4c59-9aca-2a3f4d1ea5e6")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/UseNullables.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/UseNullables.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/UseNullables.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public NullableUsage UseNullables
		{
			[DebuggerStepThrough]
			get { return useNullablesPropertyStorage; }
			[DebuggerStepThrough]
			set { UseNullablesPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region CaseOfPrivateFields
		internal sealed class CaseOfPrivateFieldsPropertyHandler : DomainPropertyValueHandler<Model, FieldCase>
		{
			private CaseOfPrivateFieldsPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly CaseOfPrivateFieldsPropertyHandler Instance = new CaseOfPrivateFieldsPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return CaseOfPrivateFieldsDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override FieldCase GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.caseOfPrivateFieldsPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, FieldCase newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				FieldCase oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.caseOfPrivateFieldsPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// CaseOfPrivateFields domain property id.
		/// </summary>
		public static readonly Guid CaseOfPrivateFieldsDomainPropertyId = new Guid(0x3f4124b2, 0xace1, 0x4178, 0x92, 0x41, 0xdd, 0xb0, 0xb3, 0x7d, 0xac, 0x13);
		/// <summary>
		/// Gets or sets the value of CaseOfPrivateFields domain property.
		/// </summary>
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/CaseOfPrivateFields.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/CaseOfPrivateFields.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("3f4124b2-ace1-4178-9241-ddb0b37dac13")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/CaseOfPrivateFields.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(FieldCase.CamelcaseUnderscore)]
		public FieldCase CaseOfPrivateFields
		{
			[DebuggerStepThrough]
			get { return caseOfPrivateFieldsPropertyStorage; }
			[DebuggerStepThrough]
			set { CaseOfPrivateFieldsPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region UseBaseClass
		internal sealed class UseBaseClassPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private UseBaseClassPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly UseBaseClassPropertyHandler Instance = new UseBaseClassPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return UseBaseClassDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.useBaseClassPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.useBaseClassPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// UseBaseClass domain property id.
		/// </summary>
		public static readonly Guid UseBaseClassDomainPropertyId = new Guid(0x24b41882, 0xb2b2, 0x4204, 0x83, 0xc3, 0x23, 0xe1, 0x50, 0x97, 0xd9, 0x60);
		/// <summary>
		/// Gets or sets the value of UseBaseClass domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/UseBaseClass.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("24b41882-b2b2-4204-83c3-23e15097d960")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/UseBaseClass.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(true)]
		[CategoryResourceAttribute(@"Retina.Designer.Model/UseBaseClass.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public bool UseBaseClass
		{
			[DebuggerStepThrough]
			get { return useBaseClassPropertyStorage; }
			[DebuggerStepThrough]
			set { UseBaseClassPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region BaseClassName
		internal sealed class BaseClassNamePropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private BaseClassNamePropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly BaseClassNamePropertyHandler Instance = new BaseClassNamePropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return BaseClassNameDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.baseClassNamePropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				// For strings, != compares contents, not references, so assigning an equal string
				// raises no change. Null and the empty string count as different values.
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.baseClassNamePropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// BaseClassName domain property id.
		/// </summary>
		public static readonly Guid BaseClassNameDomainPropertyId = new Guid(0xbfbf82ef, 0xc70d, 0x4c6f, 0xa0, 0xb1, 0x56, 0xd, 0xd5, 0x1b, 0x4b, 0xc);
		/// <summary>
		/// Gets or sets the value of BaseClassName domain property.
		/// </summary>
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/BaseClassName.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(@"Retina.Entity")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/BaseClassName.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("bfbf82ef-c70d-4c6f-a0b1-560dd51b4b0c")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/BaseClassName.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public string BaseClassName
		{
			[DebuggerStepThrough]
			get { return baseClassNamePropertyStorage; }
			[DebuggerStepThrough]
			set { BaseClassNamePropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region GeneratesDoubleDerived
		internal sealed class GeneratesDoubleDerivedPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private GeneratesDoubleDerivedPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly GeneratesDoubleDerivedPropertyHandler Instance = new GeneratesDoubleDerivedPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return GeneratesDoubleDerivedDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.generatesDoubleDerivedPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.generatesDoubleDerivedPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// GeneratesDoubleDerived domain property id.
		/// </summary>
		public static readonly Guid GeneratesDoubleDerivedDomainPropertyId = new Guid(0x663a06c0, 0xa107, 0x4F07, 0x82, 0x71, 0x0c, 0x6b, 0xA0, 0xF7, 0x86, 0x34);
		/// <summary>
		/// Gets or sets the value of GeneratesDoubleDerived domain property.
		/// </summary>
		[DefaultValue(true)]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/GeneratesDoubleDerived.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/GeneratesDoubleDerived.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[Browsable(false)]
		[DomainObjectId("663a06c0-a107-4f07-8271-0c6ba0f78634")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/GeneratesDoubleDerived.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public bool GeneratesDoubleDerived
		{
			// The default is true, and this property is hidden from the property grid.
			[DebuggerStepThrough]
			get { return generatesDoubleDerivedPropertyStorage; }
			[DebuggerStepThrough]
			set { GeneratesDoubleDerivedPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region DoubleDerivedNameSuffix
		internal sealed class DoubleDerivedNameSuffixPropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private DoubleDerivedNameSuffixPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly DoubleDerivedNameSuffixPropertyHandler Instance = new DoubleDerivedNameSuffixPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return DoubleDerivedNameSuffixDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.doubleDerivedNameSuffixPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.doubleDerivedNameSuffixPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// DoubleDerivedNameSuffix domain property id.
		/// </summary>
		public static readonly Guid DoubleDerivedNameSuffixDomainPropertyId = new Guid(0x88f6b364, 0x1d02, 0x4613, 0xb2, 0x06, 0x20, 0xbd, 0x68, 0x23, 0xb1, 0x15);
		/// <summary>
		/// Gets or sets the value of DoubleDerivedNameSuffix domain property.
		/// </summary>
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/DoubleDerivedNameSuffix.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/DoubleDerivedNameSuffix.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(@"Base")]
		[Browsable(false)]
		[DomainObjectId("88f6b364-1d02-4613-b206-20bd6823b115")]
		public string DoubleDerivedNameSuffix
		{
			// Hidden from the property grid. It keeps the "Base" default unless code sets it.
			[DebuggerStepThrough]
			get { return doubleDerivedNameSuffixPropertyStorage; }
			[DebuggerStepThrough]
			set { DoubleDerivedNameSuffixPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region UseGeneratedCodeAttribute
		internal sealed class UseGeneratedCodeAttributePropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private UseGeneratedCodeAttributePropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly UseGeneratedCodeAttributePropertyHandler Instance = new UseGeneratedCodeAttributePropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return UseGeneratedCodeAttributeDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.useGeneratedCodeAttributePropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.useGeneratedCodeAttributePropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// UseGeneratedCodeAttribute domain property id.
		/// </summary>
		public static readonly Guid UseGeneratedCodeAttributeDomainPropertyId = new Guid(0x2FE83F5A, 0xB88D, 0x4B40, 0x89, 0xB2, 0xDE, 0xD4, 0xBF, 0xF8, 0x8A, 0x7F);
		/// <summary>
		/// Gets or sets the value of UseGeneratedCodeAttribute domain property.
		/// </summary>
		[DomainObjectId("2fe83f5a-b88d-4b40-89b2-ded4bff88a7f")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/UseGeneratedCodeAttribute.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/UseGeneratedCodeAttribute.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(true)]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/UseGeneratedCodeAttribute.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public bool UseGeneratedCodeAttribute
		{
			[DebuggerStepThrough]
			get { return useGeneratedCodeAttributePropertyStorage; }
			[DebuggerStepThrough]
			set { UseGeneratedCodeAttributePropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region AssemblyPath
		internal sealed class AssemblyPathPropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private AssemblyPathPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly AssemblyPathPropertyHandler Instance = new AssemblyPathPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return AssemblyPathDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.assemblyPathPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.assemblyPathPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// AssemblyPath domain property id.
		/// </summary>
		public static readonly Guid AssemblyPathDomainPropertyId = new Guid(0xa2197ab7, 0xcf01, 0x432f, 0xb4, 0x4d, 0xeb, 0xbb, 0x4b, 0xde, 0xa1, 0x4d);
		/// <summary>
		/// Gets or sets the value of AssemblyPath domain property.
		/// </summary>
		[CategoryResourceAttribute(@"Retina.Designer.Model/AssemblyPath.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/AssemblyPath.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/AssemblyPath.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("a2197ab7-cf01-432f-b44d-ebbb4bdea14d")]
		public string AssemblyPath
		{
			[DebuggerStepThrough]
			get { return assemblyPathPropertyStorage; }
			[DebuggerStepThrough]
			set { AssemblyPathPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region RetinaAssemblyName
		internal sealed class RetinaAssemblyNamePropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private RetinaAssemblyNamePropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly RetinaAssemblyNamePropertyHandler Instance = new RetinaAssemblyNamePropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return RetinaAssemblyNameDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.retinaAssemblyNamePropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.retinaAssemblyNamePropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// RetinaAssemblyName domain property id.
		/// </summary>
		public static readonly Guid RetinaAssemblyNameDomainPropertyId = new Guid(0x46c1464a, 0xbb58, 0x41bb, 0xad, 0x6b, 0x46, 0xb9, 0x57, 0xee, 0xc2, 0xa2);
		/// <summary>
		/// Gets or sets the value of RetinaAssemblyName domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/RetinaAssemblyName.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(@"Retina.Core")]
		[DomainObjectId("46c1464a-bb58-41bb-ad6b-46b957eec2a2")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/RetinaAssemblyName.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/RetinaAssemblyName.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public string RetinaAssemblyName
		{
			[DebuggerStepThrough]
			get { return retinaAssemblyNamePropertyStorage; }
			[DebuggerStepThrough]
			set { RetinaAssemblyNamePropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region UseVirtualProperties
		internal sealed class UseVirtualPropertiesPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private UseVirtualPropertiesPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly UseVirtualPropertiesPropertyHandler Instance = new UseVirtualPropertiesPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return UseVirtualPropertiesDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.useVirtualPropertiesPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.useVirtualPropertiesPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// UseVirtualProperties domain property id.
		/// </summary>
		public static readonly Guid UseVirtualPropertiesDomainPropertyId = new Guid(0x752aa8bf, 0x1eb6, 0x47ea, 0x92, 0x8a, 0xc1, 0x4b, 0x6b, 0x95, 0x7, 0x91);
		/// <summary>
		/// Gets or sets the value of UseVirtualProperties domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/UseVirtualProperties.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("752aa8bf-1eb6-47ea-928a-c14b6b950791")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/UseVirtualProperties.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/UseVirtualProperties.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DefaultValue(true)]
		public bool UseVirtualProperties
		{
			[DebuggerStepThrough]
			get { return useVirtualPropertiesPropertyStorage; }
			[DebuggerStepThrough]
			set { UseVirtualPropertiesPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region Namespace
		internal sealed class NamespacePropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private NamespacePropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly NamespacePropertyHandler Instance = new NamespacePropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return NamespaceDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.namespacePropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.namespacePropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// Namespace domain property id.
		/// </summary>
		public static readonly Guid NamespaceDomainPropertyId = new Guid(0x98ffcb9e, 0xcd62, 0x45cf, 0x8b, 0x96, 0xfb, 0xff, 0x7f, 0x1e, 0x1c, 0x5f);
		/// <summary>
		/// Gets or sets the value of Namespace domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/Namespace.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("98ffcb9e-cd62-45cf-8b96-fbff7f1e1c5f")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/Namespace.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/Namespace.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public string Namespace
		{
			// Empty by default, with no DefaultValue attribute.
			[DebuggerStepThrough]
			get { return namespacePropertyStorage; }
			[DebuggerStepThrough]
			set { NamespacePropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region ImplementINotifyPropertyChanged
		internal sealed class ImplementINotifyPropertyChangedPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private ImplementINotifyPropertyChangedPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly ImplementINotifyPropertyChangedPropertyHandler Instance = new ImplementINotifyPropertyChangedPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return ImplementINotifyPropertyChangedDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.implementINotifyPropertyChangedPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.implementINotifyPropertyChangedPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// ImplementINotifyPropertyChanged domain property id.
		/// </summary>
		public static readonly Guid ImplementINotifyPropertyChangedDomainPropertyId = new Guid(0x3b0308e4, 0xc189, 0x4ef5, 0x81, 0x8d, 0x59, 0x03, 0x3d, 0xe5, 0xaa, 0xee);
		/// <summary>
		/// Gets or sets the value of ImplementINotifyPropertyChanged domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanged.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("3b0308e4-c189-4ef5-818d-59033de5aaee")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanged.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanged.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public bool ImplementINotifyPropertyChanged
		{
			// No DefaultValue attribute, and the field starts as false.
			[DebuggerStepThrough]
			get { return implementINotifyPropertyChangedPropertyStorage; }
			[DebuggerStepThrough]
			set { ImplementINotifyPropertyChangedPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region UseGenericRelations
		internal sealed class UseGenericRelationsPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private UseGenericRelationsPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly UseGenericRelationsPropertyHandler Instance = new UseGenericRelationsPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return UseGenericRelationsDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.useGenericRelationsPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.useGenericRelationsPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// UseGenericRelations domain property id.
		/// </summary>
		public static readonly Guid UseGenericRelationsDomainPropertyId = new Guid(0x2223d3af, 0xc8cd, 0x4ae7, 0x80, 0x68, 0x93, 0xd6, 0x99, 0x43, 0xa6, 0xdf);
		/// <summary>
		/// Gets or sets the value of UseGenericRelations domain property.
		/// </summary>
		[DefaultValue(true)]
		[DomainObjectId("2223d3af-c8cd-4ae7-8068-93d69943a6df")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/UseGenericRelations.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/UseGenericRelations.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/UseGenericRelations.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public bool UseGenericRelations
		{
			[DebuggerStepThrough]
			get { return useGenericRelationsPropertyStorage; }
			[DebuggerStepThrough]
			set { UseGenericRelationsPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region PropertyNameFilterExpression
		internal sealed class PropertyNameFilterExpressionPropertyHandler : DomainPropertyValueHandler<Model, string>
		{
			private PropertyNameFilterExpressionPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly PropertyNameFilterExpressionPropertyHandler Instance = new PropertyNameFilterExpressionPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return PropertyNameFilterExpressionDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override string GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.propertyNameFilterExpressionPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, string newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				string oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.propertyNameFilterExpressionPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// PropertyNameFilterExpression domain property id.
		/// </summary>
		public static readonly Guid PropertyNameFilterExpressionDomainPropertyId = new Guid(0x05d53b21, 0x4bae, 0x48c7, 0x89, 0xa7, 0x82, 0xc4, 0xc5, 0xe7, 0x21, 0x5b);
		/// <summary>
		/// Gets or sets the value of PropertyNameFilterExpression domain property.
		/// </summary>
		[DomainObjectId("05d53b21-4bae-48c7-89a7-82c4c5e7215b")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/PropertyNameFilterExpression.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/PropertyNameFilterExpression.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/PropertyNameFilterExpression.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		public string PropertyNameFilterExpression
		{
			// Empty by default. Any value is stored as given, and the handler performs no
			// validation.
			[DebuggerStepThrough]
			get { return propertyNameFilterExpressionPropertyStorage; }
			[DebuggerStepThrough]
			set { PropertyNameFilterExpressionPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region InitializeIListFields
		internal sealed class InitializeIListFieldsPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private InitializeIListFieldsPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly InitializeIListFieldsPropertyHandler Instance = new InitializeIListFieldsPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return InitializeIListFieldsDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.initializeIListFieldsPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.initializeIListFieldsPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// InitializeIListFields domain property id.
		/// </summary>
		public static readonly Guid InitializeIListFieldsDomainPropertyId = new Guid(0x953613a5, 0x1988, 0x44fb, 0xa3, 0xa1, 0xb0, 0xfc, 0xd0, 0x38, 0x8b, 0x9e);
		/// <summary>
		/// Gets or sets the value of InitializeIListFields domain property.
		/// </summary>
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/InitializeIListFields.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DescriptionResourceAttribute(@"Retina.Designer.Model/InitializeIListFields.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("953613a5-1988-44fb-a3a1-b0fcd0388b9e")]
		public bool InitializeIListFields
		{
			// No DefaultValue attribute, and the field starts as false.
			[DebuggerStepThrough]
			get { return initializeIListFieldsPropertyStorage; }
			[DebuggerStepThrough]
			set { InitializeIListFieldsPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#region ImplementINotifyPropertyChanging
		internal sealed class ImplementINotifyPropertyChangingPropertyHandler : DomainPropertyValueHandler<Model, bool>
		{
			private ImplementINotifyPropertyChangingPropertyHandler()
			{
			}
			/// <summary>
			/// Gets the instance of the associated property handler.
			/// </summary>
			public static readonly ImplementINotifyPropertyChangingPropertyHandler Instance = new ImplementINotifyPropertyChangingPropertyHandler();
			/// <summary>
			/// Gets the Id of the associated domain property.
			/// </summary>
			public sealed override Guid DomainPropertyId
			{
				[DebuggerStepThrough]
				get { return ImplementINotifyPropertyChangingDomainPropertyId; }
			}
			/// <summary>
			/// Gets the value of a domain property by accessing its storage field directly.
			/// </summary>
			public sealed override bool GetValue(Model element)
			{
				if (element == null) throw new ArgumentNullException("element");
				return element.implementINotifyPropertyChangingPropertyStorage;
			}
			/// <summary>
			/// Sets the value of a domain property by accessing its storage field directly.
			/// </summary>
			/// <remarks>Does not perform logical validation.</remarks>
			public sealed override void SetValue(Model element, bool newValue)
			{
				if (element == null) throw new ArgumentNullException("element");
				bool oldValue = this.GetValue(element);
				if (newValue != oldValue)
				{
					this.ValueChanging(element, oldValue, newValue);
					element.implementINotifyPropertyChangingPropertyStorage = newValue;
					this.ValueChanged(element, oldValue, newValue);
				}
			}
		}
		/// <summary>
		/// ImplementINotifyPropertyChanging domain property id.
		/// </summary>
		public static readonly Guid ImplementINotifyPropertyChangingDomainPropertyId = new Guid(0x2192D717, 0xBD8A, 0x42A9, 0xA4, 0x54, 0xF5, 0xD9, 0xED, 0x76, 0x7E, 0x00);
		/// <summary>
		/// Gets or sets the value of ImplementINotifyPropertyChanging domain property.
		/// </summary>
		[DescriptionResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanging.Description", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DisplayNameResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanging.DisplayName", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[CategoryResourceAttribute(@"Retina.Designer.Model/ImplementINotifyPropertyChanging.Category", typeof(global::Retina.Designer.RetinaDesignerDomainModel), @"Retina.Designer.GeneratedCode.DomainModelResx")]
		[DomainObjectId("2192d717-bd8a-42a9-a454-f5d9ed767e00")]
		public bool ImplementINotifyPropertyChanging
		{
			// No DefaultValue attribute, and the field starts as false.
			[DebuggerStepThrough]
			get { return implementINotifyPropertyChangingPropertyStorage; }
			[DebuggerStepThrough]
			set { ImplementINotifyPropertyChangingPropertyHandler.Instance.SetValue(this, value); }
		}
		#endregion
		#endregion
		#region Relationship properties

		/// <summary>
		/// Gets a LinkedElementCollection&lt;ModelClass&gt; wrapper around the "Retina.Designer.ModelHasClass" relationship.
		/// </summary>
		public virtual LinkedElementCollection<ModelClass> Classes
		{
			// Each read creates a new wrapper over the ModelHasClass links. Nothing is cached, and
			// every enumeration or Find reflects the links in the store at that moment.
			[DebuggerStepThrough]
			get { return new LinkedElementCollection<ModelClass>(this, ModelHasClass.ModelDomainRoleId); }
		}
		#endregion
		#region Role properties
		#endregion
		#region Merge-related methods
		/// <summary>
		/// Determines whether this element can merge another element.
		/// </summary>
		/// <param name="rootElement">The root element for the merge.</param>
		/// <param name="elementGroupPrototype">An element group prototype for elements being merged.</param>
		/// <returns>true to allow the merging; false to deny the merging.</returns>
		protected override bool CanMerge(ProtoElementBase rootElement, ElementGroupPrototype elementGroupPrototype)
		{
			// A null prototype is rejected even when the root would have been accepted.
			if (elementGroupPrototype == null)
				throw new ArgumentNullException("elementGroupPrototype");
			if (rootElement != null)
			{
				// The root's domain class id is looked up in this partition's data directory, so
				// the root's type must be registered in the domain model.
				DomainClassInfo rootElementClassInfo = this.Partition.DomainDataDirectory.GetDomainClass(rootElement.DomainClassId);
				// A root of ModelClass type is accepted here. Every other root, and a null root,
				// gets the base class's answer.
				if (rootElementClassInfo.IsDerivedFrom(ModelClass.DomainClassId))
				{
					return true;
				}
			}
			return base.CanMerge(rootElement, elementGroupPrototype);
		}
		/// <summary>
		/// Creates relationships between this element and a sourceElement that is being merged into it.
		/// </summary>
		/// <param name="sourceElement">The element being merged with this element.</param>
		/// <param name="elementGroup">A group of elements being merged.</param>
		protected override void MergeRelate(ModelElement sourceElement, ElementGroup elementGroup)
		{
			if (sourceElement == null)
				throw new ArgumentNullException("sourceElement");
			// Any type other than ModelClass is left to the base implementation.
			ModelClass modelClass = sourceElement as ModelClass;
			if (modelClass != null)
			{
				// Adding to Classes creates the ModelHasClass link that embeds the class in this
				// model. The early return keeps base.MergeRelate from relating it a second time.
				this.Classes.Add(modelClass);
				return;
			}
			base.MergeRelate(sourceElement, elementGroup);
		}
		/// <summary>
		/// Disconnects target sourceElement from this element before the two are merged together.
		/// </summary>
		/// <remarks>
		/// The default implementation of this method (in generated code) disconnects unembedding and implicit relationships.
		/// Manual-code may override this method to disconnect any other types of relationships that should not be transferred
		/// as part of the merge.
		/// </remarks>
		/// <param name="sourceElement">The element being merged with this element.</param>
		protected override void MergeDisconnect(ModelElement sourceElement)
		{
			if (sourceElement == null)
				throw new ArgumentNullException("sourceElement");
			// Only ModelClass gets special handling here. Any other element type falls through to
			// the base implementation.
			ModelClass modelClass = sourceElement as ModelClass;
			if (modelClass != null)
			{
				// The links are read from the relationship for this exact pair of model and class.
				// Links to other models or classes are left untouched.
				foreach (ElementLink link in ModelHasClass.GetLinks(this, modelClass))
				{
					// Only the ModelHasClass links between this model and the class are deleted.
					// The two role ids stop the delete from spreading to the model or the class,
					// so both survive the merge.
					link.Delete(new Guid[]{ModelHasClass.ModelDomainRoleId, ModelHasClass.ClassDomainRoleId});
				}
				return;
			}
			base.MergeDisconnect(sourceElement);
		}
		#endregion
	}
}
