/*
 * Holds the designer's domain model: NamedElement and ModelElementWithAccess give ModelClass and
 * ModelProperty a name and an access, and OneToOneRelation links two classes. Each domain property
 * is a private storage field with its default, a public Guid id, and a static
 * DomainPropertyHandler built from lambdas that read and write that field. Getters read the field
 * directly, while setters go through the handler, which compares old and new values and raises
 * ValueChanging and ValueChanged around the write only when they differ. A class's model and
 * properties, and a property's class, are not stored here but reached through ModelHasClass and
 * ClassHasProperty.
 */
namespace Retina.Designer
{
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using Microsoft.VisualStudio.Modeling;

	/// <summary>
	/// Value handler of one domain property: reads and writes the element's storage field through the
	/// accessors it is given, and raises ValueChanging and ValueChanged only when the value changes.
	/// </summary>
	internal sealed class DomainPropertyHandler<TElement, TValue> : DomainPropertyValueHandler<TElement, TValue> where TElement : ModelElement
	{
		/// <summary>
		/// Reported as DomainPropertyId; each handler in this file is given the public id Guid of
		/// the property whose field it reads and writes.
		/// </summary>
		private readonly Guid domainPropertyId;
		/// <summary>
		/// Reads the element's backing field with no checks or notifications; GetValue puts the
		/// null check in front of it.
		/// </summary>
		private readonly Func<TElement, TValue> getter;
		/// <summary>
		/// Writes the backing field directly; SetValue calls it between the two notifications, and
		/// only when the value changes.
		/// </summary>
		private readonly Action<TElement, TValue> setter;

		/// <summary>
		/// Each property builds one handler in a static field, so a single instance serves every
		/// element of that class; the handler keeps no per-element state.
		/// </summary>
		public DomainPropertyHandler(Guid domainPropertyId, Func<TElement, TValue> getter, Action<TElement, TValue> setter)
		{
			this.domainPropertyId = domainPropertyId;
			this.getter = getter;
			this.setter = setter;
		}

		public override Guid DomainPropertyId
		{
			get { return domainPropertyId; }
		}

		public override TValue GetValue(TElement element)
		{
			// A null element throws ArgumentNullException before the getter lambda dereferences
			// it.
			if (element == null) throw new ArgumentNullException("element");
			return getter(element);
		}

		public override void SetValue(TElement element, TValue newValue)
		{
			if (element == null) throw new ArgumentNullException("element");
			// The current value is read through the getter so it can be compared with the new one
			// and passed to both notifications.
			TValue oldValue = GetValue(element);
			// EqualityComparer<TValue>.Default gives ordinal equality for strings and value
			// equality for enums and bools, and null equals null. Setting Name to "Order" when it
			// is already "Order", or Validator to null when it is null, writes nothing and raises
			// no event.
			if (!EqualityComparer<TValue>.Default.Equals(newValue, oldValue))
			{
				// ValueChanging runs while the field still holds the old value and ValueChanged
				// after the setter has stored the new one, each given both values; swapping the
				// steps would notify a change that has already happened as one still to come.
				ValueChanging(element, oldValue, newValue);
				setter(element, newValue);
				ValueChanged(element, oldValue, newValue);
			}
		}
	}

	/// <summary>
	/// Domain class NamedElement: a model element with a name.
	/// </summary>
	[DomainObjectId("c4e8b25e-bd5c-47e4-88f4-032099cb9ccd")]
	public abstract class NamedElement : ModelElement
	{
		/// <summary>
		/// The same Guid as the DomainObjectId attribute above the class; the two identify the
		/// domain class and must stay equal.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid("c4e8b25e-bd5c-47e4-88f4-032099cb9ccd");

		/// <summary>
		/// Protected because the class is abstract: elements come from ModelClass or ModelProperty,
		/// which pass the partition and any property assignments up to ModelElement.
		/// </summary>
		protected NamedElement(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		/// <summary>
		/// The element's name: the class or property name in the generated code.
		/// </summary>
		public static readonly Guid NameDomainPropertyId = new Guid("7a2cd8c6-9962-41aa-b547-6a70856b468b");
		/// <summary>
		/// Static fields initialize in textual order, so the id above must be declared before this
		/// handler; declared after it, the handler would capture Guid.Empty as its id. The same
		/// holds for every handler in this file.
		/// </summary>
		private static readonly DomainPropertyHandler<NamedElement, string> NamePropertyHandler = new DomainPropertyHandler<NamedElement, string>(NameDomainPropertyId, e => e.namePropertyStorage, (e, v) => e.namePropertyStorage = v);
		/// <summary>
		/// Starts as an empty string, not null, so Name reads "" on a new element.
		/// </summary>
		private string namePropertyStorage = string.Empty;
		/// <summary>
		/// Holds the same Guid as NameDomainPropertyId, tying the property to its handler's id.
		/// </summary>
		[DomainObjectId("7a2cd8c6-9962-41aa-b547-6a70856b468b")]
		public string Name
		{
			// Reads the field straight, without the handler.
			get { return namePropertyStorage; }
			// Goes through the handler, so assigning the current name again raises no change
			// notifications.
			set { NamePropertyHandler.SetValue(this, value); }
		}
	}

	/// <summary>
	/// Domain class ModelElementWithAccess: a named element whose generated member has an access.
	/// </summary>
	[DomainObjectId("ef0ca039-67dd-4f73-9c7c-ee2b18948494")]
	public abstract class ModelElementWithAccess : NamedElement
	{
		/// <summary>
		/// Equals the DomainObjectId attribute on the class.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid("ef0ca039-67dd-4f73-9c7c-ee2b18948494");

		/// <summary>
		/// Abstract like NamedElement; ModelClass and ModelProperty call it with their partition.
		/// </summary>
		protected ModelElementWithAccess(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		/// <summary>
		/// How Retina reaches the member's value.
		/// </summary>
		public static readonly Guid AccessDomainPropertyId = new Guid("dbee11e5-2a87-4ecf-a61b-b9e3bbb08c08");
		/// <summary>
		/// Declared after AccessDomainPropertyId for the same initialization-order reason as
		/// NamePropertyHandler.
		/// </summary>
		private static readonly DomainPropertyHandler<ModelElementWithAccess, PropertyAccess> AccessPropertyHandler = new DomainPropertyHandler<ModelElementWithAccess, PropertyAccess>(AccessDomainPropertyId, e => e.accessPropertyStorage, (e, v) => e.accessPropertyStorage = v);
		/// <summary>
		/// A new class or property starts with PropertyAccess.Property.
		/// </summary>
		private PropertyAccess accessPropertyStorage = PropertyAccess.Property;
		[DomainObjectId("dbee11e5-2a87-4ecf-a61b-b9e3bbb08c08")]
		public PropertyAccess Access
		{
			get { return accessPropertyStorage; }
			// Setting the access the element already has leaves it unchanged and raises nothing.
			set { AccessPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// An access of the user's own, used instead of Access when set.
		/// </summary>
		public static readonly Guid CustomAccessDomainPropertyId = new Guid("98ae69bf-8ecb-4de5-ba15-b313d3cfcb85");
		private static readonly DomainPropertyHandler<ModelElementWithAccess, string> CustomAccessPropertyHandler = new DomainPropertyHandler<ModelElementWithAccess, string>(CustomAccessDomainPropertyId, e => e.customAccessPropertyStorage, (e, v) => e.customAccessPropertyStorage = v);
		/// <summary>
		/// Empty until set; the comparer treats "" and null as different values, so changing one to
		/// the other does raise notifications.
		/// </summary>
		private string customAccessPropertyStorage = string.Empty;
		[DomainObjectId("98ae69bf-8ecb-4de5-ba15-b313d3cfcb85")]
		public string CustomAccess
		{
			get { return customAccessPropertyStorage; }
			set { CustomAccessPropertyHandler.SetValue(this, value); }
		}
	}

	/// <summary>
	/// Domain class ModelClass: an entity of the model, with its properties and relations.
	/// </summary>
	[DomainObjectId("2e5f7fdd-fe7b-46b5-883b-f18bb606957e")]
	public class ModelClass : ModelElementWithAccess
	{
		/// <summary>
		/// Equals the DomainObjectId attribute on ModelClass.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid("2e5f7fdd-fe7b-46b5-883b-f18bb606957e");

		/// <summary>
		/// Public, unlike its abstract bases, so classes can be created in a partition directly;
		/// property assignments set domain properties by their id.
		/// </summary>
		public ModelClass(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		/// <summary>
		/// TypeStorage SelectorFieldName: the column telling the types of one table apart.
		/// </summary>
		public static readonly Guid SelectorFieldNameDomainPropertyId = new Guid("53eaac49-40f7-4838-93a2-66be35275e49");
		/// <summary>
		/// Its id argument is SelectorFieldNameDomainPropertyId, the same Guid as the attribute on
		/// SelectorFieldName; a handler given another property's id would report changes under that
		/// id.
		/// </summary>
		private static readonly DomainPropertyHandler<ModelClass, string> SelectorFieldNamePropertyHandler = new DomainPropertyHandler<ModelClass, string>(SelectorFieldNameDomainPropertyId, e => e.selectorFieldNamePropertyStorage, (e, v) => e.selectorFieldNamePropertyStorage = v);
		/// <summary>
		/// Empty until set, like the other string settings of the class.
		/// </summary>
		private string selectorFieldNamePropertyStorage = string.Empty;
		[DomainObjectId("53eaac49-40f7-4838-93a2-66be35275e49")]
		public string SelectorFieldName
		{
			get { return selectorFieldNamePropertyStorage; }
			set { SelectorFieldNamePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage SelectorFieldValue: this type's value in the selector column.
		/// </summary>
		public static readonly Guid SelectorFieldValueDomainPropertyId = new Guid("b74db014-abed-4f93-8fb7-e4fa468deda5");
		private static readonly DomainPropertyHandler<ModelClass, string> SelectorFieldValuePropertyHandler = new DomainPropertyHandler<ModelClass, string>(SelectorFieldValueDomainPropertyId, e => e.selectorFieldValuePropertyStorage, (e, v) => e.selectorFieldValuePropertyStorage = v);
		/// <summary>
		/// Empty until set, so a class starts with no selector value of its own.
		/// </summary>
		private string selectorFieldValuePropertyStorage = string.Empty;
		[DomainObjectId("b74db014-abed-4f93-8fb7-e4fa468deda5")]
		public string SelectorFieldValue
		{
			get { return selectorFieldValuePropertyStorage; }
			set { SelectorFieldValuePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage TableName: the table the entity is stored in.
		/// </summary>
		public static readonly Guid TableNameDomainPropertyId = new Guid("c0128ea2-d3fc-4192-a38a-7aae88a33bb8");
		private static readonly DomainPropertyHandler<ModelClass, string> TableNamePropertyHandler = new DomainPropertyHandler<ModelClass, string>(TableNameDomainPropertyId, e => e.tableNamePropertyStorage, (e, v) => e.tableNamePropertyStorage = v);
		/// <summary>
		/// Empty string while no table name has been given.
		/// </summary>
		private string tableNamePropertyStorage = string.Empty;
		[DomainObjectId("c0128ea2-d3fc-4192-a38a-7aae88a33bb8")]
		public string TableName
		{
			get { return tableNamePropertyStorage; }
			set { TableNamePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage VersionControl: how concurrent updates are detected.
		/// </summary>
		public static readonly Guid VersionControlDomainPropertyId = new Guid("b32cce64-f5e8-4f6d-9be6-25a40a28122b");
		private static readonly DomainPropertyHandler<ModelClass, EntityVersionControl> VersionControlPropertyHandler = new DomainPropertyHandler<ModelClass, EntityVersionControl>(VersionControlDomainPropertyId, e => e.versionControlPropertyStorage, (e, v) => e.versionControlPropertyStorage = v);
		/// <summary>
		/// New classes start with EntityVersionControl.None; VersionControlFields is kept whatever
		/// this is set to.
		/// </summary>
		private EntityVersionControl versionControlPropertyStorage = EntityVersionControl.None;
		[DomainObjectId("b32cce64-f5e8-4f6d-9be6-25a40a28122b")]
		public EntityVersionControl VersionControl
		{
			get { return versionControlPropertyStorage; }
			set { VersionControlPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the entity's namespace imports are added for it.
		/// </summary>
		public static readonly Guid UseAutoImportDomainPropertyId = new Guid("d6f79f34-1c72-4de2-8cf9-3ddda74ac73b");
		private static readonly DomainPropertyHandler<ModelClass, bool> UseAutoImportPropertyHandler = new DomainPropertyHandler<ModelClass, bool>(UseAutoImportDomainPropertyId, e => e.useAutoImportPropertyStorage, (e, v) => e.useAutoImportPropertyStorage = v);
		/// <summary>
		/// Defaults to true, the one boolean of ModelClass that starts on.
		/// </summary>
		private bool useAutoImportPropertyStorage = true;
		[DomainObjectId("d6f79f34-1c72-4de2-8cf9-3ddda74ac73b")]
		public bool UseAutoImport
		{
			get { return useAutoImportPropertyStorage; }
			set { UseAutoImportPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The entity's base class, when it is not the model's.
		/// </summary>
		public static readonly Guid BaseClassNameDomainPropertyId = new Guid("44f48855-de86-4a7d-bf41-d78a024ca20b");
		private static readonly DomainPropertyHandler<ModelClass, string> BaseClassNamePropertyHandler = new DomainPropertyHandler<ModelClass, string>(BaseClassNameDomainPropertyId, e => e.baseClassNamePropertyStorage, (e, v) => e.baseClassNamePropertyStorage = v);
		/// <summary>
		/// Empty while the entity takes the model's base class.
		/// </summary>
		private string baseClassNamePropertyStorage = string.Empty;
		[DomainObjectId("44f48855-de86-4a7d-bf41-d78a024ca20b")]
		public string BaseClassName
		{
			get { return baseClassNamePropertyStorage; }
			set { BaseClassNamePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the entity implements INotifyPropertyChanged; Inherit takes the model's setting.
		/// </summary>
		public static readonly Guid ImplementINotifyPropertyChangedDomainPropertyId = new Guid("d4578446-145e-4d8e-ae7a-86a6e84630b8");
		private static readonly DomainPropertyHandler<ModelClass, InheritableBoolean> ImplementINotifyPropertyChangedPropertyHandler = new DomainPropertyHandler<ModelClass, InheritableBoolean>(ImplementINotifyPropertyChangedDomainPropertyId, e => e.implementINotifyPropertyChangedPropertyStorage, (e, v) => e.implementINotifyPropertyChangedPropertyStorage = v);
		/// <summary>
		/// Starts at Inherit, so DoesImplementINotifyPropertyChanged follows the model until the
		/// class chooses True or False.
		/// </summary>
		private InheritableBoolean implementINotifyPropertyChangedPropertyStorage = InheritableBoolean.Inherit;
		[DomainObjectId("d4578446-145e-4d8e-ae7a-86a6e84630b8")]
		public InheritableBoolean ImplementINotifyPropertyChanged
		{
			get { return implementINotifyPropertyChangedPropertyStorage; }
			set { ImplementINotifyPropertyChangedPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether relations are generic collections; Inherit takes the model's setting.
		/// </summary>
		public static readonly Guid UseGenericRelationsDomainPropertyId = new Guid("294f9746-29b1-4579-a0be-e9c64272b4fa");
		private static readonly DomainPropertyHandler<ModelClass, InheritableBoolean> UseGenericRelationsPropertyHandler = new DomainPropertyHandler<ModelClass, InheritableBoolean>(UseGenericRelationsDomainPropertyId, e => e.useGenericRelationsPropertyStorage, (e, v) => e.useGenericRelationsPropertyStorage = v);
		/// <summary>
		/// Starts at Inherit, leaving the choice to the model until it is set on the class.
		/// </summary>
		private InheritableBoolean useGenericRelationsPropertyStorage = InheritableBoolean.Inherit;
		[DomainObjectId("294f9746-29b1-4579-a0be-e9c64272b4fa")]
		public InheritableBoolean UseGenericRelations
		{
			get { return useGenericRelationsPropertyStorage; }
			set { UseGenericRelationsPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the entity implements INotifyPropertyChanging; Inherit takes the model's setting.
		/// </summary>
		public static readonly Guid ImplementINotifyPropertyChangingDomainPropertyId = new Guid("0dce6eca-86ad-40c1-a651-c25f13963344");
		private static readonly DomainPropertyHandler<ModelClass, InheritableBoolean> ImplementINotifyPropertyChangingPropertyHandler = new DomainPropertyHandler<ModelClass, InheritableBoolean>(ImplementINotifyPropertyChangingDomainPropertyId, e => e.implementINotifyPropertyChangingPropertyStorage, (e, v) => e.implementINotifyPropertyChangingPropertyStorage = v);
		/// <summary>
		/// Starts at Inherit; read through DoesImplementINotifyPropertyChanging.
		/// </summary>
		private InheritableBoolean implementINotifyPropertyChangingPropertyStorage = InheritableBoolean.Inherit;
		[DomainObjectId("0dce6eca-86ad-40c1-a651-c25f13963344")]
		public InheritableBoolean ImplementINotifyPropertyChanging
		{
			get { return implementINotifyPropertyChangingPropertyStorage; }
			set { ImplementINotifyPropertyChangingPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage Inheritance: how an entity hierarchy is mapped to tables.
		/// </summary>
		public static readonly Guid InheritanceDomainPropertyId = new Guid("c2e2ddf7-d9a8-49f2-b4b4-b273cb747e18");
		private static readonly DomainPropertyHandler<ModelClass, EntityInheritance> InheritancePropertyHandler = new DomainPropertyHandler<ModelClass, EntityInheritance>(InheritanceDomainPropertyId, e => e.inheritancePropertyStorage, (e, v) => e.inheritancePropertyStorage = v);
		/// <summary>
		/// Starts at EntityInheritance.None.
		/// </summary>
		private EntityInheritance inheritancePropertyStorage = EntityInheritance.None;
		[DomainObjectId("c2e2ddf7-d9a8-49f2-b4b4-b273cb747e18")]
		public EntityInheritance Inheritance
		{
			get { return inheritancePropertyStorage; }
			set { InheritancePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage VersionControlFields: the fields compared when VersionControl is SomeFields.
		/// </summary>
		public static readonly Guid VersionControlFieldsDomainPropertyId = new Guid("a89052df-ac41-488a-98b8-fa2efd8b2092");
		private static readonly DomainPropertyHandler<ModelClass, string> VersionControlFieldsPropertyHandler = new DomainPropertyHandler<ModelClass, string>(VersionControlFieldsDomainPropertyId, e => e.versionControlFieldsPropertyStorage, (e, v) => e.versionControlFieldsPropertyStorage = v);
		/// <summary>
		/// Held as one string, empty by default.
		/// </summary>
		private string versionControlFieldsPropertyStorage = string.Empty;
		[DomainObjectId("a89052df-ac41-488a-98b8-fa2efd8b2092")]
		public string VersionControlFields
		{
			get { return versionControlFieldsPropertyStorage; }
			set { VersionControlFieldsPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage EntityFactory: the type that makes the entity's instances.
		/// </summary>
		public static readonly Guid EntityFactoryDomainPropertyId = new Guid("bb70dacc-7e3a-4947-b29c-6a2ff0cc73f8");
		private static readonly DomainPropertyHandler<ModelClass, string> EntityFactoryPropertyHandler = new DomainPropertyHandler<ModelClass, string>(EntityFactoryDomainPropertyId, e => e.entityFactoryPropertyStorage, (e, v) => e.entityFactoryPropertyStorage = v);
		/// <summary>
		/// Empty until a factory type name is given.
		/// </summary>
		private string entityFactoryPropertyStorage = string.Empty;
		[DomainObjectId("bb70dacc-7e3a-4947-b29c-6a2ff0cc73f8")]
		public string EntityFactory
		{
			get { return entityFactoryPropertyStorage; }
			set { EntityFactoryPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// TypeStorage DefaultPersistencePolicy: which members are stored.
		/// </summary>
		public static readonly Guid PersistencePolicyDomainPropertyId = new Guid("23b43dfe-cf30-4c81-bb79-5286022a4e1a");
		private static readonly DomainPropertyHandler<ModelClass, PersistencePolicy> PersistencePolicyPropertyHandler = new DomainPropertyHandler<ModelClass, PersistencePolicy>(PersistencePolicyDomainPropertyId, e => e.persistencePolicyPropertyStorage, (e, v) => e.persistencePolicyPropertyStorage = v);
		/// <summary>
		/// Starts at PersistencePolicy.None.
		/// </summary>
		private PersistencePolicy persistencePolicyPropertyStorage = PersistencePolicy.None;
		[DomainObjectId("23b43dfe-cf30-4c81-bb79-5286022a4e1a")]
		public PersistencePolicy PersistencePolicy
		{
			get { return persistencePolicyPropertyStorage; }
			set { PersistencePolicyPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the entity class is abstract.
		/// </summary>
		public static readonly Guid IsAbstractDomainPropertyId = new Guid("52f3487d-f28b-4505-a769-12ed5c5da9e8");
		private static readonly DomainPropertyHandler<ModelClass, bool> IsAbstractPropertyHandler = new DomainPropertyHandler<ModelClass, bool>(IsAbstractDomainPropertyId, e => e.isAbstractPropertyStorage, (e, v) => e.isAbstractPropertyStorage = v);
		/// <summary>
		/// New classes are not abstract.
		/// </summary>
		private bool isAbstractPropertyStorage = false;
		[DomainObjectId("52f3487d-f28b-4505-a769-12ed5c5da9e8")]
		public bool IsAbstract
		{
			get { return isAbstractPropertyStorage; }
			set { IsAbstractPropertyHandler.SetValue(this, value); }
		}
		/// <summary>
		/// The model that embeds the class (ModelHasClass); null until it is added to one.
		/// </summary>
		public Model Model
		{
			// No field backs the model: reading and writing both go through ModelHasClass.
			get { return ModelHasClass.GetModel(this); }
			set { ModelHasClass.SetModel(this, value); }
		}

		/// <summary>
		/// The properties the class embeds (ClassHasProperty), in their order.
		/// </summary>
		public LinkedElementCollection<ModelProperty> Properties
		{
			// Asked of ClassHasProperty on each read rather than cached on the class.
			get { return ClassHasProperty.GetProperties(this); }
		}

		/// <summary>
		/// Whether a property of the class has a validator.
		/// </summary>
		public bool HasPropertyWithValidators()
		{
			// Find returns the first property whose Validator is neither null nor empty, or null
			// when there is none. With validators null, "" and "Required", the third matches and
			// the result is true; a class with no properties gives false.
			return Properties.Find(p => !string.IsNullOrEmpty(p.Validator)) != null;
		}

		/// <summary>
		/// Whether the entity implements INotifyPropertyChanged: its own setting, or the model's when it inherits.
		/// </summary>
		public bool DoesImplementINotifyPropertyChanged()
		{
			// The model's flag is used only when the class says Inherit, and with no model the
			// inherited value is false. Inherit under a model with the flag set gives true,
			// Inherit with no model gives false, and True gives true whatever the model says.
			return Resolve(ImplementINotifyPropertyChanged, Model != null && Model.ImplementINotifyPropertyChanged);
		}

		/// <summary>
		/// Whether the entity implements INotifyPropertyChanging: its own setting, or the model's when it inherits.
		/// </summary>
		public bool DoesImplementINotifyPropertyChanging()
		{
			// Same rule as DoesImplementINotifyPropertyChanged, with the model's
			// INotifyPropertyChanging flag.
			return Resolve(ImplementINotifyPropertyChanging, Model != null && Model.ImplementINotifyPropertyChanging);
		}

		/// <summary>
		/// Inherit takes the inherited value; otherwise only True gives true, so False or any other
		/// value of the enum gives false.
		/// </summary>
		private static bool Resolve(InheritableBoolean value, bool inherited)
		{
			return value == InheritableBoolean.Inherit ? inherited : value == InheritableBoolean.True;
		}
	}

	/// <summary>
	/// Domain class ModelProperty: a property of an entity, stored in a column.
	/// </summary>
	[DomainObjectId("a22d2627-83ec-468e-a940-37cb0f5cc1bb")]
	public class ModelProperty : ModelElementWithAccess
	{
		/// <summary>
		/// Equals the DomainObjectId attribute on ModelProperty.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid("a22d2627-83ec-468e-a940-37cb0f5cc1bb");

		/// <summary>
		/// Public like ModelClass's constructor; passes the partition and property assignments up
		/// through ModelElementWithAccess and NamedElement.
		/// </summary>
		public ModelProperty(Partition partition, params PropertyAssignment[] propertyAssignments)
			: base(partition, propertyAssignments)
		{
		}

		/// <summary>
		/// FieldStorage column name, when it is not the property's name.
		/// </summary>
		public static readonly Guid ColumnNameDomainPropertyId = new Guid("6364a516-7679-4f32-a9a3-ff9c22c0bea9");
		private static readonly DomainPropertyHandler<ModelProperty, string> ColumnNamePropertyHandler = new DomainPropertyHandler<ModelProperty, string>(ColumnNameDomainPropertyId, e => e.columnNamePropertyStorage, (e, v) => e.columnNamePropertyStorage = v);
		/// <summary>
		/// Empty when the column takes the property's name.
		/// </summary>
		private string columnNamePropertyStorage = string.Empty;
		[DomainObjectId("6364a516-7679-4f32-a9a3-ff9c22c0bea9")]
		public string ColumnName
		{
			get { return columnNamePropertyStorage; }
			set { ColumnNamePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The Retina data type the column is stored as.
		/// </summary>
		public static readonly Guid ColumnTypeDomainPropertyId = new Guid("cbb22f71-cef7-411f-97c3-1f7dccdd0d02");
		private static readonly DomainPropertyHandler<ModelProperty, RetinaType> ColumnTypePropertyHandler = new DomainPropertyHandler<ModelProperty, RetinaType>(ColumnTypeDomainPropertyId, e => e.columnTypePropertyStorage, (e, v) => e.columnTypePropertyStorage = v);
		/// <summary>
		/// New properties are stored as RetinaType.String until another type is chosen.
		/// </summary>
		private RetinaType columnTypePropertyStorage = RetinaType.String;
		[DomainObjectId("cbb22f71-cef7-411f-97c3-1f7dccdd0d02")]
		public RetinaType ColumnType
		{
			get { return columnTypePropertyStorage; }
			set { ColumnTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// A data type attribute of the user's own, when ColumnType is Custom.
		/// </summary>
		public static readonly Guid CustomColumnTypeDomainPropertyId = new Guid("dcb506ff-2946-4676-b655-78d38e11db14");
		private static readonly DomainPropertyHandler<ModelProperty, string> CustomColumnTypePropertyHandler = new DomainPropertyHandler<ModelProperty, string>(CustomColumnTypeDomainPropertyId, e => e.customColumnTypePropertyStorage, (e, v) => e.customColumnTypePropertyStorage = v);
		/// <summary>
		/// Set independently of ColumnType; changing ColumnType does not clear it.
		/// </summary>
		private string customColumnTypePropertyStorage = string.Empty;
		[DomainObjectId("dcb506ff-2946-4676-b655-78d38e11db14")]
		public string CustomColumnType
		{
			get { return customColumnTypePropertyStorage; }
			set { CustomColumnTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// A member type of the user's own, instead of the one ColumnType gives.
		/// </summary>
		public static readonly Guid CustomMemberTypeDomainPropertyId = new Guid("22678be2-e3f7-4435-a36e-37a5169d51c2");
		private static readonly DomainPropertyHandler<ModelProperty, string> CustomMemberTypePropertyHandler = new DomainPropertyHandler<ModelProperty, string>(CustomMemberTypeDomainPropertyId, e => e.customMemberTypePropertyStorage, (e, v) => e.customMemberTypePropertyStorage = v);
		private string customMemberTypePropertyStorage = string.Empty;
		[DomainObjectId("22678be2-e3f7-4435-a36e-37a5169d51c2")]
		public string CustomMemberType
		{
			get { return customMemberTypePropertyStorage; }
			set { CustomMemberTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the value is calculated rather than held in a field.
		/// </summary>
		public static readonly Guid CalculatedDomainPropertyId = new Guid("1cfec989-3233-44ea-92db-b417c8492f5c");
		private static readonly DomainPropertyHandler<ModelProperty, bool> CalculatedPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(CalculatedDomainPropertyId, e => e.calculatedPropertyStorage, (e, v) => e.calculatedPropertyStorage = v);
		/// <summary>
		/// False by default, so the value is held in a field.
		/// </summary>
		private bool calculatedPropertyStorage = false;
		[DomainObjectId("1cfec989-3233-44ea-92db-b417c8492f5c")]
		public bool Calculated
		{
			get { return calculatedPropertyStorage; }
			set { CalculatedPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the property is part of the entity's primary key.
		/// </summary>
		public static readonly Guid KeyTypeDomainPropertyId = new Guid("a8f98ba6-b3a7-4465-ab0a-17c9941efee2");
		private static readonly DomainPropertyHandler<ModelProperty, KeyType> KeyTypePropertyHandler = new DomainPropertyHandler<ModelProperty, KeyType>(KeyTypeDomainPropertyId, e => e.keyTypePropertyStorage, (e, v) => e.keyTypePropertyStorage = v);
		/// <summary>
		/// KeyType.None by default, so a new property is not part of the key.
		/// </summary>
		private KeyType keyTypePropertyStorage = KeyType.None;
		[DomainObjectId("a8f98ba6-b3a7-4465-ab0a-17c9941efee2")]
		public KeyType KeyType
		{
			get { return keyTypePropertyStorage; }
			set { KeyTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The property's accessibility.
		/// </summary>
		public static readonly Guid AccessorDomainPropertyId = new Guid("573567e3-d42c-4537-9678-108671a65a6c");
		private static readonly DomainPropertyHandler<ModelProperty, Accessor> AccessorPropertyHandler = new DomainPropertyHandler<ModelProperty, Accessor>(AccessorDomainPropertyId, e => e.accessorPropertyStorage, (e, v) => e.accessorPropertyStorage = v);
		/// <summary>
		/// Accessor.Public by default.
		/// </summary>
		private Accessor accessorPropertyStorage = Accessor.Public;
		[DomainObjectId("573567e3-d42c-4537-9678-108671a65a6c")]
		public Accessor Accessor
		{
			get { return accessorPropertyStorage; }
			set { AccessorPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the member is generated as a property or as a field.
		/// </summary>
		public static readonly Guid PropertyTypeDomainPropertyId = new Guid("dffb6a8d-e1c6-4e56-9897-84aa0f5611ee");
		private static readonly DomainPropertyHandler<ModelProperty, PropertyType> PropertyTypePropertyHandler = new DomainPropertyHandler<ModelProperty, PropertyType>(PropertyTypeDomainPropertyId, e => e.propertyTypePropertyStorage, (e, v) => e.propertyTypePropertyStorage = v);
		/// <summary>
		/// PropertyType.Property by default, so a member is generated as a property unless set to a
		/// field.
		/// </summary>
		private PropertyType propertyTypePropertyStorage = PropertyType.Property;
		[DomainObjectId("dffb6a8d-e1c6-4e56-9897-84aa0f5611ee")]
		public PropertyType PropertyType
		{
			get { return propertyTypePropertyStorage; }
			set { PropertyTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the property is shown in the entity's DebuggerDisplay.
		/// </summary>
		public static readonly Guid DebuggerDisplayDomainPropertyId = new Guid("23a5454f-c672-4ecb-88ad-9441ffaab486");
		private static readonly DomainPropertyHandler<ModelProperty, bool> DebuggerDisplayPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(DebuggerDisplayDomainPropertyId, e => e.debuggerDisplayPropertyStorage, (e, v) => e.debuggerDisplayPropertyStorage = v);
		/// <summary>
		/// Off by default.
		/// </summary>
		private bool debuggerDisplayPropertyStorage = false;
		[DomainObjectId("23a5454f-c672-4ecb-88ad-9441ffaab486")]
		public bool DebuggerDisplay
		{
			get { return debuggerDisplayPropertyStorage; }
			set { DebuggerDisplayPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// A validator of the property's value; null when it has none.
		/// </summary>
		public static readonly Guid ValidatorDomainPropertyId = new Guid("52f48efe-b413-4172-96fc-3ccdba5e46ca");
		private static readonly DomainPropertyHandler<ModelProperty, string> ValidatorPropertyHandler = new DomainPropertyHandler<ModelProperty, string>(ValidatorDomainPropertyId, e => e.validatorPropertyStorage, (e, v) => e.validatorPropertyStorage = v);
		/// <summary>
		/// Unlike the other string settings this field has no initializer, so Validator is null on
		/// a new property; HasPropertyWithValidators counts null and empty alike as no validator.
		/// </summary>
		private string validatorPropertyStorage;
		[DomainObjectId("52f48efe-b413-4172-96fc-3ccdba5e46ca")]
		public string Validator
		{
			get { return validatorPropertyStorage; }
			set { ValidatorPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the property is the entity's default member.
		/// </summary>
		public static readonly Guid DefaultMemberDomainPropertyId = new Guid("ea120a8d-2a56-4fa1-95b0-a9a9195c5d3f");
		private static readonly DomainPropertyHandler<ModelProperty, bool> DefaultMemberPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(DefaultMemberDomainPropertyId, e => e.defaultMemberPropertyStorage, (e, v) => e.defaultMemberPropertyStorage = v);
		/// <summary>
		/// False by default.
		/// </summary>
		private bool defaultMemberPropertyStorage = false;
		[DomainObjectId("ea120a8d-2a56-4fa1-95b0-a9a9195c5d3f")]
		public bool DefaultMember
		{
			get { return defaultMemberPropertyStorage; }
			set { DefaultMemberPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the property is left out of storage.
		/// </summary>
		public static readonly Guid NonPersistentDomainPropertyId = new Guid("3c023d22-84e9-4635-b9bb-466ed7564e11");
		private static readonly DomainPropertyHandler<ModelProperty, bool> NonPersistentPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(NonPersistentDomainPropertyId, e => e.nonPersistentPropertyStorage, (e, v) => e.nonPersistentPropertyStorage = v);
		/// <summary>
		/// False by default, so a new property is stored.
		/// </summary>
		private bool nonPersistentPropertyStorage = false;
		[DomainObjectId("3c023d22-84e9-4635-b9bb-466ed7564e11")]
		public bool NonPersistent
		{
			get { return nonPersistentPropertyStorage; }
			set { NonPersistentPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the value is read from the store.
		/// </summary>
		public static readonly Guid IsLoadedDomainPropertyId = new Guid("c908cc7f-8847-4b14-8309-afd8d2ab140c");
		private static readonly DomainPropertyHandler<ModelProperty, bool> IsLoadedPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(IsLoadedDomainPropertyId, e => e.isLoadedPropertyStorage, (e, v) => e.isLoadedPropertyStorage = v);
		/// <summary>
		/// True by default, as is IsSaved.
		/// </summary>
		private bool isLoadedPropertyStorage = true;
		[DomainObjectId("c908cc7f-8847-4b14-8309-afd8d2ab140c")]
		public bool IsLoaded
		{
			get { return isLoadedPropertyStorage; }
			set { IsLoadedPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the value is written to the store.
		/// </summary>
		public static readonly Guid IsSavedDomainPropertyId = new Guid("07a7e947-95a9-49bc-8c09-fc7a245ad4ba");
		private static readonly DomainPropertyHandler<ModelProperty, bool> IsSavedPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(IsSavedDomainPropertyId, e => e.isSavedPropertyStorage, (e, v) => e.isSavedPropertyStorage = v);
		/// <summary>
		/// True by default; IsLoaded and IsSaved are set independently of each other.
		/// </summary>
		private bool isSavedPropertyStorage = true;
		[DomainObjectId("07a7e947-95a9-49bc-8c09-fc7a245ad4ba")]
		public bool IsSaved
		{
			get { return isSavedPropertyStorage; }
			set { IsSavedPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether code generation leaves the property out.
		/// </summary>
		public static readonly Guid IgnoreMemberDomainPropertyId = new Guid("18803aea-6904-44f0-9df7-f49ec0752775");
		private static readonly DomainPropertyHandler<ModelProperty, bool> IgnoreMemberPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(IgnoreMemberDomainPropertyId, e => e.ignoreMemberPropertyStorage, (e, v) => e.ignoreMemberPropertyStorage = v);
		/// <summary>
		/// False by default, so a new property is generated.
		/// </summary>
		private bool ignoreMemberPropertyStorage = false;
		[DomainObjectId("18803aea-6904-44f0-9df7-f49ec0752775")]
		public bool IgnoreMember
		{
			get { return ignoreMemberPropertyStorage; }
			set { IgnoreMemberPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the database generates the value.
		/// </summary>
		public static readonly Guid IsIdentityDomainPropertyId = new Guid("a04108ad-d054-4343-979d-082a86679793");
		private static readonly DomainPropertyHandler<ModelProperty, bool> IsIdentityPropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(IsIdentityDomainPropertyId, e => e.isIdentityPropertyStorage, (e, v) => e.isIdentityPropertyStorage = v);
		/// <summary>
		/// False by default; IdGeneratorLocation keeps its own value whatever this is set to.
		/// </summary>
		private bool isIdentityPropertyStorage = false;
		[DomainObjectId("a04108ad-d054-4343-979d-082a86679793")]
		public bool IsIdentity
		{
			get { return isIdentityPropertyStorage; }
			set { IsIdentityPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Where a generated key is made.
		/// </summary>
		public static readonly Guid IdGeneratorLocationDomainPropertyId = new Guid("b4c543bf-ea70-43e5-81ed-4a24c2b2c8a5");
		private static readonly DomainPropertyHandler<ModelProperty, IdentityGenerationLocation> IdGeneratorLocationPropertyHandler = new DomainPropertyHandler<ModelProperty, IdentityGenerationLocation>(IdGeneratorLocationDomainPropertyId, e => e.idGeneratorLocationPropertyStorage, (e, v) => e.idGeneratorLocationPropertyStorage = v);
		/// <summary>
		/// IdentityGenerationLocation.Entity by default.
		/// </summary>
		private IdentityGenerationLocation idGeneratorLocationPropertyStorage = IdentityGenerationLocation.Entity;
		[DomainObjectId("b4c543bf-ea70-43e5-81ed-4a24c2b2c8a5")]
		public IdentityGenerationLocation IdGeneratorLocation
		{
			get { return idGeneratorLocationPropertyStorage; }
			set { IdGeneratorLocationPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The caption the property is shown with.
		/// </summary>
		public static readonly Guid CaptionDomainPropertyId = new Guid("9ec75cb0-df1b-43f7-8b45-c22820f899ce");
		private static readonly DomainPropertyHandler<ModelProperty, string> CaptionPropertyHandler = new DomainPropertyHandler<ModelProperty, string>(CaptionDomainPropertyId, e => e.captionPropertyStorage, (e, v) => e.captionPropertyStorage = v);
		/// <summary>
		/// Empty by default.
		/// </summary>
		private string captionPropertyStorage = string.Empty;
		[DomainObjectId("9ec75cb0-df1b-43f7-8b45-c22820f899ce")]
		public string Caption
		{
			get { return captionPropertyStorage; }
			set { CaptionPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The property's description.
		/// </summary>
		public static readonly Guid PropertyDescriptionDomainPropertyId = new Guid("6352bfbc-13da-4a8b-a7e2-f544357d815a");
		private static readonly DomainPropertyHandler<ModelProperty, string> PropertyDescriptionPropertyHandler = new DomainPropertyHandler<ModelProperty, string>(PropertyDescriptionDomainPropertyId, e => e.propertyDescriptionPropertyStorage, (e, v) => e.propertyDescriptionPropertyStorage = v);
		/// <summary>
		/// Empty by default.
		/// </summary>
		private string propertyDescriptionPropertyStorage = string.Empty;
		[DomainObjectId("6352bfbc-13da-4a8b-a7e2-f544357d815a")]
		public string PropertyDescription
		{
			get { return propertyDescriptionPropertyStorage; }
			set { PropertyDescriptionPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// The type that generates the key, when Retina makes it.
		/// </summary>
		public static readonly Guid IdGeneratorTypeDomainPropertyId = new Guid("d6168259-1607-4c47-bed5-5dea0c1be981");
		private static readonly DomainPropertyHandler<ModelProperty, string> IdGeneratorTypePropertyHandler = new DomainPropertyHandler<ModelProperty, string>(IdGeneratorTypeDomainPropertyId, e => e.idGeneratorTypePropertyStorage, (e, v) => e.idGeneratorTypePropertyStorage = v);
		/// <summary>
		/// Empty until a generator type name is given.
		/// </summary>
		private string idGeneratorTypePropertyStorage = string.Empty;
		[DomainObjectId("d6168259-1607-4c47-bed5-5dea0c1be981")]
		public string IdGeneratorType
		{
			get { return idGeneratorTypePropertyStorage; }
			set { IdGeneratorTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the column accepts null.
		/// </summary>
		public static readonly Guid IsNullableDomainPropertyId = new Guid("2b05ca48-d403-4fc3-ae70-242f628c5982");
		private static readonly DomainPropertyHandler<ModelProperty, bool> IsNullablePropertyHandler = new DomainPropertyHandler<ModelProperty, bool>(IsNullableDomainPropertyId, e => e.isNullablePropertyStorage, (e, v) => e.isNullablePropertyStorage = v);
		/// <summary>
		/// False by default, so a new column does not accept null.
		/// </summary>
		private bool isNullablePropertyStorage = false;
		[DomainObjectId("2b05ca48-d403-4fc3-ae70-242f628c5982")]
		public bool IsNullable
		{
			get { return isNullablePropertyStorage; }
			set { IsNullablePropertyHandler.SetValue(this, value); }
		}
		/// <summary>
		/// The class that embeds the property (ClassHasProperty); null until it is added to one.
		/// </summary>
		public ModelClass ModelClass
		{
			// No field backs the class: reading and writing go through ClassHasProperty, the
			// counterpart of ModelClass.Properties.
			get { return ClassHasProperty.GetModelClass(this); }
			set { ClassHasProperty.SetModelClass(this, value); }
		}
	}

	/// <summary>
	/// Domain relationship OneToOneRelation: a class (Source) and the one class it is related to (Target).
	/// </summary>
	[DomainRelationship(AllowsDuplicates = false)]
	[DomainObjectId("04e2dc1b-d56e-43bd-9a69-480168d6cbdb")]
	public class OneToOneRelation : ElementLink
	{
		/// <summary>
		/// DomainClassId equals the DomainObjectId attribute on the relationship, and each role id
		/// equals the DomainObjectId on its role property below.
		/// </summary>
		public static readonly Guid DomainClassId = new Guid("04e2dc1b-d56e-43bd-9a69-480168d6cbdb");
		public static readonly Guid SourceDomainRoleId = new Guid("604b583b-4c03-4cfc-91d5-ee8e5c17eee5");
		public static readonly Guid TargetDomainRoleId = new Guid("b5492d25-5d41-4fe4-a094-5561feef6cfe");

		/// <summary>
		/// Takes the partition from the source class, or null when source is null, and pairs each
		/// class with its role id, Source in the first assignment and Target in the second.
		/// </summary>
		public OneToOneRelation(ModelClass source, ModelClass target)
			: base((source != null ? source.Partition : null), new RoleAssignment[] { new RoleAssignment(SourceDomainRoleId, source), new RoleAssignment(TargetDomainRoleId, target) }, null)
		{
		}

		/// <summary>
		/// For role assignments already built, with no property assignments.
		/// </summary>
		public OneToOneRelation(Partition partition, params RoleAssignment[] roleAssignments)
			: base(partition, roleAssignments, null)
		{
		}

		/// <summary>
		/// The general form the other two constructors reduce to.
		/// </summary>
		public OneToOneRelation(Partition partition, RoleAssignment[] roleAssignments, PropertyAssignment[] propertyAssignments)
			: base(partition, roleAssignments, propertyAssignments)
		{
		}

		/// <summary>
		/// ZeroOne on both roles lets a class be the source of at most one such link and the target
		/// of at most one; the roles give the source class a property named OneToOneTarget and the
		/// target class one named OneToOneSource.
		/// </summary>
		[DomainRole(DomainRoleOrder.Source, PropertyName = "OneToOneTarget", Multiplicity = Multiplicity.ZeroOne)]
		[DomainObjectId("604b583b-4c03-4cfc-91d5-ee8e5c17eee5")]
		public virtual ModelClass Source
		{
			// Read from the link by role id and cast to ModelClass; no field on the link holds it.
			get { return (ModelClass)DomainRoleInfo.GetRolePlayer(this, SourceDomainRoleId); }
			set { DomainRoleInfo.SetRolePlayer(this, SourceDomainRoleId, value); }
		}

		[DomainRole(DomainRoleOrder.Target, PropertyName = "OneToOneSource", Multiplicity = Multiplicity.ZeroOne)]
		[DomainObjectId("b5492d25-5d41-4fe4-a094-5561feef6cfe")]
		public virtual ModelClass Target
		{
			// Read the same way as Source, by its own role id.
			get { return (ModelClass)DomainRoleInfo.GetRolePlayer(this, TargetDomainRoleId); }
			set { DomainRoleInfo.SetRolePlayer(this, TargetDomainRoleId, value); }
		}

		/// <summary>
		/// Whether the child entity is stored as the relation's child rather than its parent.
		/// </summary>
		public static readonly Guid ChildPositionDomainPropertyId = new Guid("e69ac143-237b-4f57-b9eb-d919570caa88");
		private static readonly DomainPropertyHandler<OneToOneRelation, bool> ChildPositionPropertyHandler = new DomainPropertyHandler<OneToOneRelation, bool>(ChildPositionDomainPropertyId, e => e.childPositionPropertyStorage, (e, v) => e.childPositionPropertyStorage = v);
		/// <summary>
		/// False by default.
		/// </summary>
		private bool childPositionPropertyStorage = false;
		[DomainObjectId("e69ac143-237b-4f57-b9eb-d919570caa88")]
		public bool ChildPosition
		{
			get { return childPositionPropertyStorage; }
			set { ChildPositionPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the relation may be empty.
		/// </summary>
		public static readonly Guid AllowNullDomainPropertyId = new Guid("8ab42a82-1bb4-437d-be81-f9850de2ef2a");
		private static readonly DomainPropertyHandler<OneToOneRelation, bool> AllowNullPropertyHandler = new DomainPropertyHandler<OneToOneRelation, bool>(AllowNullDomainPropertyId, e => e.allowNullPropertyStorage, (e, v) => e.allowNullPropertyStorage = v);
		/// <summary>
		/// False by default.
		/// </summary>
		private bool allowNullPropertyStorage = false;
		[DomainObjectId("8ab42a82-1bb4-437d-be81-f9850de2ef2a")]
		public bool AllowNull
		{
			get { return allowNullPropertyStorage; }
			set { AllowNullPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// ChildStorage IsReference: the child is referred to, not owned.
		/// </summary>
		public static readonly Guid IsReferenceDomainPropertyId = new Guid("6be0a3a5-e664-4338-a4bd-63f9b6b70ab8");
		private static readonly DomainPropertyHandler<OneToOneRelation, bool> IsReferencePropertyHandler = new DomainPropertyHandler<OneToOneRelation, bool>(IsReferenceDomainPropertyId, e => e.isReferencePropertyStorage, (e, v) => e.isReferencePropertyStorage = v);
		/// <summary>
		/// False by default, so the child is owned.
		/// </summary>
		private bool isReferencePropertyStorage = false;
		[DomainObjectId("6be0a3a5-e664-4338-a4bd-63f9b6b70ab8")]
		public bool IsReference
		{
			get { return isReferencePropertyStorage; }
			set { IsReferencePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// ChildStorage LazyLoad: whether the child is read when first used.
		/// </summary>
		public static readonly Guid LazyLoadDomainPropertyId = new Guid("6df0a683-e555-4cdc-a678-02581c6af487");
		private static readonly DomainPropertyHandler<OneToOneRelation, LazyLoadMode> LazyLoadPropertyHandler = new DomainPropertyHandler<OneToOneRelation, LazyLoadMode>(LazyLoadDomainPropertyId, e => e.lazyLoadPropertyStorage, (e, v) => e.lazyLoadPropertyStorage = v);
		/// <summary>
		/// LazyLoadMode.On by default.
		/// </summary>
		private LazyLoadMode lazyLoadPropertyStorage = LazyLoadMode.On;
		[DomainObjectId("6df0a683-e555-4cdc-a678-02581c6af487")]
		public LazyLoadMode LazyLoad
		{
			get { return lazyLoadPropertyStorage; }
			set { LazyLoadPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// ChildStorage ProxyType: the proxy that loads the child lazily.
		/// </summary>
		public static readonly Guid ProxyTypeDomainPropertyId = new Guid("7ce2c9af-f3a3-4a59-8cec-6bf3d53e2117");
		private static readonly DomainPropertyHandler<OneToOneRelation, string> ProxyTypePropertyHandler = new DomainPropertyHandler<OneToOneRelation, string>(ProxyTypeDomainPropertyId, e => e.proxyTypePropertyStorage, (e, v) => e.proxyTypePropertyStorage = v);
		/// <summary>
		/// Empty until a proxy type name is given.
		/// </summary>
		private string proxyTypePropertyStorage = string.Empty;
		[DomainObjectId("7ce2c9af-f3a3-4a59-8cec-6bf3d53e2117")]
		public string ProxyType
		{
			get { return proxyTypePropertyStorage; }
			set { ProxyTypePropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// ChildStorage LazyLoadUsingProxy: whether a proxy loads the child lazily.
		/// </summary>
		public static readonly Guid LazyLoadUsingProxyDomainPropertyId = new Guid("134fac20-2640-4a28-9978-3c0603725d39");
		private static readonly DomainPropertyHandler<OneToOneRelation, bool> LazyLoadUsingProxyPropertyHandler = new DomainPropertyHandler<OneToOneRelation, bool>(LazyLoadUsingProxyDomainPropertyId, e => e.lazyLoadUsingProxyPropertyStorage, (e, v) => e.lazyLoadUsingProxyPropertyStorage = v);
		/// <summary>
		/// False by default, and set independently of LazyLoad.
		/// </summary>
		private bool lazyLoadUsingProxyPropertyStorage = false;
		[DomainObjectId("134fac20-2640-4a28-9978-3c0603725d39")]
		public bool LazyLoadUsingProxy
		{
			get { return lazyLoadUsingProxyPropertyStorage; }
			set { LazyLoadUsingProxyPropertyHandler.SetValue(this, value); }
		}

		/// <summary>
		/// Whether the child gets a property back to its parent.
		/// </summary>
		public static readonly Guid GenerateInverseNavigationDomainPropertyId = new Guid("87b8ceed-8687-4415-8755-f81d4efc732c");
		private static readonly DomainPropertyHandler<OneToOneRelation, bool> GenerateInverseNavigationPropertyHandler = new DomainPropertyHandler<OneToOneRelation, bool>(GenerateInverseNavigationDomainPropertyId, e => e.generateInverseNavigationPropertyStorage, (e, v) => e.generateInverseNavigationPropertyStorage = v);
		/// <summary>
		/// False by default.
		/// </summary>
		private bool generateInverseNavigationPropertyStorage = false;
		[DomainObjectId("87b8ceed-8687-4415-8755-f81d4efc732c")]
		public bool GenerateInverseNavigation
		{
			get { return generateInverseNavigationPropertyStorage; }
			set { GenerateInverseNavigationPropertyHandler.SetValue(this, value); }
		}
		/// <summary>
		/// The one-to-one link from a class (as Source); null when it has none.
		/// </summary>
		public static OneToOneRelation GetLinkToOneToOneTarget(ModelClass sourceInstance)
		{
			// Asks for the links in which the class plays the Source role; with ZeroOne on that
			// role there is at most one.
			ReadOnlyCollection<OneToOneRelation> links = DomainRoleInfo.GetElementLinks<OneToOneRelation>(sourceInstance, SourceDomainRoleId);
			// No link gives null rather than an exception; otherwise the first link is returned.
			return links.Count == 0 ? null : links[0];
		}
	}

	/// <summary>
	/// Takes the modeling framework's arguments for an added element.
	/// </summary>
	public delegate void ModelPropertyAddedHandler(ElementAddedEventArgs e);

	/// <summary>
	/// Takes the modeling framework's arguments for a deleted element.
	/// </summary>
	public delegate void ModelPropertyDeletedHandler(ElementDeletedEventArgs e);

	/// <summary>
	/// Takes the arguments of a changed domain property value, which carry its old and new values.
	/// </summary>
	public delegate void ModelPropertyChangedHandler(ElementPropertyChangedEventArgs e);
}
