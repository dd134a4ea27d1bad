/*
 * Binds entities to Windows Forms controls and carries values in both directions. One adapter per
 * control kind (text box, check box, date picker, combo box, data grid) converts between the
 * control's display and the value an entity member holds. ControlManager keeps three tables:
 * entity id to EntityEditor, entity id to a table of field name to control, and control name to
 * its ToolTip. Call AddEntity for every id the control tags use, then AddEntityControls on the
 * form, then PopulateControls. SetEntityValue pushes one control's value into its editor,
 * redisplays the stored value and reruns HighlightErrors for that entity.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace Retina.Windows.Forms
{
	/// <summary>
	/// Converts through the member's data type in both directions: text is parsed with ConvertValue
	/// and entity values are shown with GetFormattedValue.
	/// </summary>
	internal sealed class TextBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get
			{
				return typeof(TextBox);
			}
		}

		#region IControlAdapter Members

		public void SetValue(Object control, EntityMember member, Object controlValue)
		{
			TextBox textbox = (TextBox)control;
			// A value the data type rejects leaves the text box's current text untouched, so no
			// exception is raised on display.
			if (member.GetDataType().IsValidValue(controlValue))
			{
				// The value is converted before formatting, so a string or other loose form is
				// normalized; for example a valid "3" becomes the typed value and is shown as the
				// type formats it.
				textbox.Text = member.GetDataType().GetFormattedValue(member.GetDataType().ConvertValue(controlValue));
			}
		}

		public Object GetValue(Object control, EntityMember member)
		{
			TextBox textbox = (TextBox)control;
			string textValue = textbox.Text;
			// Valid text comes back typed; invalid text comes back as the raw string, so the
			// caller receives a string instead of a converted value.
			if (member.GetDataType().IsValidValue(textValue))
			{
				return member.GetDataType().ConvertValue(textValue);
			}
			else
			{
				return textValue;
			}
		}

		#endregion
	}

	internal sealed class CheckBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get
			{
				return typeof(CheckBox);
			}
		}

		#region IControlAdapter Members

		public void SetValue(Object control, EntityMember member, Object controlValue)
		{
			// A NullableBoolean may be null or hold a value; any other value must be a plain bool,
			// or the cast below throws InvalidCastException.
			if (controlValue is NullableTypes.NullableBoolean)
			{
				NullableTypes.NullableBoolean nullableBoolValue = (NullableTypes.NullableBoolean)controlValue;
				if (nullableBoolValue.IsNull)
				{
					CheckBox checkbox = (CheckBox)control;
					checkbox.CheckState = CheckState.Indeterminate;
				}
				else
				{
					CheckBox checkbox = (CheckBox)control;
					checkbox.Checked = nullableBoolValue.Value;
				}
			}
			else
			{
				CheckBox checkbox = (CheckBox)control;
				checkbox.Checked = (bool)controlValue;
			}
		}

		public Object GetValue(Object control, EntityMember member)
		{
			CheckBox checkbox = (CheckBox)control;
			// CheckState is tested first because CheckBox.Checked also reports true when the state
			// is Indeterminate; this keeps a null shown by SetValue null on the way back.
			if (checkbox.CheckState == CheckState.Indeterminate)
			{
				return NullableTypes.NullableBoolean.Null;
			}
			else
			{
				return checkbox.Checked;
			}
		}

		#endregion
	}

	internal sealed class DateTimePickerAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get
			{
				return typeof(DateTimePicker);
			}
		}

		#region IControlAdapter Members

		public void SetValue(Object control, EntityMember member, Object controlValue)
		{
			DateTimePicker picker = (DateTimePicker)control;
			// For a nullable member the picker's check box appears only while the value is null,
			// unchecked; a present value hides it and marks the picker checked. For a non-nullable
			// member both settings are left as they are.
			if (member.GetDataType().IsNullable)
			{
				NullableTypes.INullable nullable = controlValue as NullableTypes.INullable;
				if (nullable != null && nullable.IsNull)
				{
					picker.ShowCheckBox = true;
					picker.Checked = false;
				}
				else
				{
					picker.ShowCheckBox = false;
					picker.Checked = true;
				}
			}
			// A nullable date is unwrapped to its DateTime; a null one leaves the picker's date as it is.
			if (controlValue is NullableTypes.NullableDateTime)
			{
				NullableTypes.NullableDateTime nullableDateValue = (NullableTypes.NullableDateTime)controlValue;
				if (!nullableDateValue.IsNull)
				{
					picker.Value = nullableDateValue.Value;
				}
			}
			else
			{
				// Any value that is not a NullableDateTime must be a DateTime, or the cast throws.
				picker.Value = (DateTime)controlValue;
			}
		}

		public Object GetValue(Object control, EntityMember member)
		{
			DateTimePicker picker = (DateTimePicker)control;
			// An unchecked picker means the user chose no date; a null date is then returned
			// instead of the raw DateTime.
			if (!picker.Checked)
			{
				return NullableTypes.NullableDateTime.Null;
			}

			// A checked picker returns its plain DateTime, not a NullableDateTime.
			return picker.Value;
		}

		#endregion
	}

	internal sealed class ComboBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get
			{
				return typeof(ComboBox);
			}
		}

		#region IControlAdapter Members

		public void SetValue(Object control, EntityMember member, Object controlValue)
		{
			ComboBox combobox = (ComboBox)control;
			// An editable DropDown combo is bound through its text. DropDownList and Simple styles
			// instead select the item whose ValueMember value equals the entity value.
			if (combobox.DropDownStyle == ComboBoxStyle.DropDown)
			{
				combobox.Text = controlValue == null ? string.Empty : controlValue.ToString();
			}
			else
			{
				// Selection is cleared first, so a null value or a value with no matching item
				// leaves nothing selected.
				combobox.SelectedItem = null;
				if (controlValue == null)
				{
					return;
				}
				// These flags apply only to the field fallback; the property lookup below uses
				// GetProperty's default public-instance search.
				const System.Reflection.BindingFlags propertyFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
				foreach(object item in combobox.Items)
				{
					object itemvalue = combobox.ValueMember;
					Type itemType = item.GetType();
					System.Reflection.PropertyInfo valueMemberProperty = itemType.GetProperty(combobox.ValueMember);
					if (valueMemberProperty != null)
					{
						itemvalue = valueMemberProperty.GetValue(item, null);
					}
					else
					{
						System.Reflection.FieldInfo valueMemberField = itemType.GetField(combobox.ValueMember, propertyFlags);
						if (valueMemberField != null)
						{
							itemvalue = valueMemberField.GetValue(item);
						}
					}
					// Object.Equals is type-sensitive, so a boxed int 3 matches an item value of
					// int 3 but not 3L. The first matching item wins.
					if (itemvalue != null && itemvalue.Equals(controlValue))
					{
						combobox.SelectedItem = item;
						break;
					}
				}
			}
		}

		public Object GetValue(Object control, EntityMember member)
		{
			ComboBox combobox = (ComboBox)control;
			// Mirrors SetValue. The property lookup here is public-only and has no field fallback;
			// if there is no such property, the selected item itself is returned.
			if (combobox.DropDownStyle == ComboBoxStyle.DropDown)
			{
				return combobox.Text;
			}
			else
			{
				object item = combobox.SelectedItem;
				if (item == null)
				{
					// Nothing selected gives null, the same value SetValue uses to clear the
					// selection.
					return null;
				}
				Type itemType = item.GetType();
				System.Reflection.PropertyInfo valueMemberProperty = itemType.GetProperty(combobox.ValueMember);
				if (valueMemberProperty != null)
				{
					return valueMemberProperty.GetValue(item, null);
				}
				else
				{
					return item;
				}
			}
		}
		#endregion
	}


	internal sealed class DataGridAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get
			{
				return typeof(DataGrid);
			}
		}

		#region IControlAdapter Members

		public void SetValue(Object control, EntityMember member, Object controlValue)
		{
			DataGrid grid = (DataGrid)control;
			// The bound value must be an IList, or null, or the cast throws; the list object
			// itself becomes the grid's data source.
			grid.DataSource = (IList) controlValue;
		}

		public Object GetValue(Object control, EntityMember member)
		{
			DataGrid grid = (DataGrid)control;
			// A data source that is not an IList, such as a DataTable, makes this cast throw
			// InvalidCastException.
			return (IList)grid.DataSource;
		}
		#endregion
	}

	/// <summary>
	/// Provides controls management for the form. 
	/// </summary>
	public sealed class ControlManager
	{
		#region Attributes

		/// <summary>
		/// Entity id to an inner Hashtable mapping field name to the bound Control.
		/// </summary>
		private Hashtable _entityControlsTable;
		/// <summary>
		/// Entity id to the EntityEditor wrapping that entity; every read and write of entity
		/// values goes through it.
		/// </summary>
		private Hashtable _entityEditorTable;
		/// <summary>
		/// Control name to the ToolTip that HighlightErrors fills with validation messages.
		/// </summary>
		private Hashtable _toolTipTable;

		#endregion

		#region Constructors

		public ControlManager()
		{
			_entityControlsTable = new Hashtable();
			_entityEditorTable = new Hashtable();
			_toolTipTable = new Hashtable();
		}

		#endregion

		#region Public Methods

		public void AddEntity(string entityId, Entity entity)
		{
			// A duplicate entity id throws from Hashtable.Add, so each id can be registered once.
			_entityEditorTable.Add(entityId, new EntityEditor(entity));
		}

		/// <summary>
		/// Walks the control tree depth first and registers every control whose Tag is a
		/// ControlEntityTag, containers included. Each bound control is stored
		/// under its entity id and field name and gets its own tooltip keyed by control name, so a
		/// duplicate field name within one entity or a duplicate control name throws from
		/// Hashtable.Add.
		/// </summary>
		public void AddEntityControls(Control control)
		{
			if (control.HasChildren)
			{
				foreach (Control child in control.Controls)
				{
					AddEntityControls(child);
				}
			}
			{
				if (IsEntityControl(control))
				{
					ControlEntityTag entityTag = (ControlEntityTag)control.Tag;
					Hashtable entityTable;
					// The first control seen for an entity id creates that entity's inner table;
					// later controls reuse it.
					if (_entityControlsTable.Contains(entityTag.EntityId))
					{
						entityTable = (Hashtable)_entityControlsTable[entityTag.EntityId];
					}
					else
					{
						entityTable = new Hashtable();
						_entityControlsTable.Add(entityTag.EntityId, entityTable);
					}
					entityTable.Add(entityTag.FieldName, control);
					_toolTipTable.Add(control.Name, new ToolTip());
				}
			}
		}

		/// <summary>
		/// Sets the controls on the form to display the values in the entity.
		/// </summary>
		public void PopulateControls()
		{
			// Hashtable enumeration order is unspecified, so controls are filled in no particular
			// order. Each field name is matched against the key/field, child-entity and
			// child-collection definitions in that order; a name found in none is read from the
			// editor but not displayed.
			foreach (DictionaryEntry entityEntry in _entityControlsTable)
			{
				string entityId = (string)entityEntry.Key;
				Hashtable controlTable = (Hashtable)entityEntry.Value;
                // The editor is looked up by the tag's entity id, so AddEntity must already have
                // registered that id.
                EntityEditor entityEditor = (EntityEditor)_entityEditorTable[entityId];
				EntityStorageDefn entityDefn = EntityDefnCache.Get(entityEditor.Entity.GetType());
				foreach (DictionaryEntry controlEntry in controlTable)
				{
					Control control = (Control)controlEntry.Value;
					IControlAdapter adapter = ControlAdapterCache.Get(control);
					string memberName = (string)controlEntry.Key;
					object memberValue = entityEditor.GetMemberValue(memberName);
                    if (entityDefn.KeyDefns.ContainsKey(memberName) || entityDefn.FieldDefns.ContainsKey(memberName))
                    {
                        FieldDefn fieldDefn = entityEditor.Entity.GetField(memberName);
                        // Plain and key fields pass the FieldDefn's member, so the adapter can use
                        // its data type; child entities and collections pass their ParentMember
                        // instead.
                        adapter.SetValue(control, fieldDefn.Member, memberValue);
                    }
                    else if (entityDefn.ChildEntityDefns.ContainsKey(memberName))
                    {
                        ChildEntityDefn childEntityDefn = entityDefn.ChildEntityDefns[memberName];
                        adapter.SetValue(control, childEntityDefn.ParentMember, memberValue);
                    }
                    else if (entityDefn.ChildCollectionDefns.ContainsKey(memberName))
                    {
                        ChildCollectionDefn childCollectionDefn = entityDefn.ChildCollectionDefns[memberName];
                        adapter.SetValue(control, childCollectionDefn.ParentMember, memberValue);
                    }
                }
			}
		}

		/// <summary>
		/// Update the entity based on the values in a control.
		/// </summary>
		/// <param name="control">Control for which the value is to be set as the entity property.</param>
		public void SetEntityValue(object appContext, Control control)
		{
			// Controls without a ControlEntityTag are ignored without error.
			if (!IsEntityControl(control))
			{
				return;
			}
			ControlEntityTag entityTag = (ControlEntityTag)control.Tag;
			EntityEditor entityEditor = (EntityEditor)_entityEditorTable[entityTag.EntityId];
			if (entityEditor == null )
			{
				throw new ArgumentException("Unrecognised Entity ID (" + entityTag.EntityId + ")");
			}
			IControlAdapter adapter = ControlAdapterCache.Get(control);
            EntityStorageDefn entityDefn = EntityDefnCache.Get(entityEditor.Entity.GetType());
            if (entityDefn.KeyDefns.ContainsKey(entityTag.FieldName) || entityDefn.FieldDefns.ContainsKey(entityTag.FieldName))
            {
                FieldDefn fieldDefn = entityEditor.Entity.GetField(entityTag.FieldName);
                // Read, store, then read back: the control is redrawn with the value the editor
                // actually holds. For example, text "3" converted to a number is stored and then
                // shown in the type's own format.
                object controlValue = adapter.GetValue(control, fieldDefn.Member);
                entityEditor.SetMemberValue(entityTag.FieldName, controlValue);
                object newFieldValue = entityEditor.GetMemberValue(entityTag.FieldName);
                adapter.SetValue(control, fieldDefn.Member, newFieldValue);
            }
            else if (entityDefn.ChildEntityDefns.ContainsKey(entityTag.FieldName))
            {
                ChildEntityDefn childEntityDefn = entityDefn.ChildEntityDefns[entityTag.FieldName];
                object controlValue = adapter.GetValue(control, childEntityDefn.ParentMember);
                entityEditor.SetMemberValue(entityTag.FieldName, controlValue);
                object newMemberValue = entityEditor.GetMemberValue(entityTag.FieldName);
                adapter.SetValue(control, childEntityDefn.ParentMember, newMemberValue);
            }
            else if (entityDefn.ChildCollectionDefns.ContainsKey(entityTag.FieldName))
            {
                ChildCollectionDefn childCollectionDefn = entityDefn.ChildCollectionDefns[entityTag.FieldName];
                object controlValue = adapter.GetValue(control, childCollectionDefn.ParentMember);
                entityEditor.SetMemberValue(entityTag.FieldName, controlValue);
                object newMemberValue = entityEditor.GetMemberValue(entityTag.FieldName);
                adapter.SetValue(control, childCollectionDefn.ParentMember, newMemberValue);
            }
			// Errors are recomputed for the whole entity, not just this field, and this runs even
			// when the field name matched no definition.
			HighlightErrors(appContext, entityTag.EntityId);
		}

		/// <summary>
		/// Update the controls to show errors (if any) on the controls.
		/// </summary>
		/// <param name="entityId">Identifier of the entity that has any errors.</param>
		public void HighlightErrors(object appContext, string entityId)
		{
			// Every control of the entity is first reset to window colors with its tooltip
			// cleared, so errors that are gone disappear. Only fields that have a bound control
			// are then marked.
			EntityEditor entityEditor = (EntityEditor)_entityEditorTable[entityId];
			if (entityEditor == null)
			{
				throw new System.ArgumentException("Unrecognised Entity ID (" + entityId + ")");
			}
			ValidationError[] errors = entityEditor.GetErrors(appContext);
			Hashtable controlTable = (Hashtable)_entityControlsTable[entityId];
			// An entity with an editor but no bound controls is treated as a critical error, not
			// an empty result.
			if (controlTable==null || controlTable.Count == 0)
			{
				throw new RetinaCriticalException("Form does not have any bindable controls.");
			}
			foreach (Control control in controlTable.Values)
			{
				control.ForeColor = System.Drawing.SystemColors.WindowText;
				control.BackColor = System.Drawing.SystemColors.Window;
				ToolTip toolTip = (ToolTip)_toolTipTable[control.Name];
				toolTip.RemoveAll();
			}
			foreach (ValidationError error in errors)
			{
				foreach (string fieldName in error.FieldsInError)
				{
					if (controlTable.Contains(fieldName))
					{
						Control control = (Control)controlTable[fieldName];
						control.ForeColor = System.Drawing.SystemColors.InfoText;
						control.BackColor = System.Drawing.SystemColors.Info;
						ToolTip toolTip = (ToolTip)_toolTipTable[control.Name];
						string message;
						// Several errors on one field are joined with newlines; errors "A" then
						// "B" give the tooltip "A\nB".
						if (toolTip.GetToolTip(control) != string.Empty)
						{
							message = toolTip.GetToolTip(control) + "\n" + error.Message;
						}
						else
						{
							message = error.Message;
						}
						toolTip.SetToolTip(control, message);
					}
				}
			}
		}

		/// <summary>
		/// Start edit mode for all enitities on form.
		/// </summary>
		public void BeginEdit()
		{
			// Applies to every registered editor, including entities with no bound controls.
			foreach (EntityEditor entityEditor in _entityEditorTable.Values)
			{
				entityEditor.BeginEdit();
			}
		}

		/// <summary>
		/// Cancel edit mode for all enitities on form.
		/// </summary>
		public void CancelEdit()
		{
			foreach (EntityEditor entityEditor in _entityEditorTable.Values)
			{
				entityEditor.CancelEdit();
			}
		}

		/// <summary>
		/// Are there any entities on the form that are dirty?
		/// </summary>
		/// <returns>Whether any entities are dirty.</returns>
		public bool IsDirty()
		{
			// Stops at the first dirty editor found.
			foreach (EntityEditor entityEditor in _entityEditorTable.Values)
			{
				if (entityEditor.IsDirty)
				{
					return true;
				}
			}
			return false;
		}

        /// <summary>
        /// Check if any of the entities on the form have errors.
        /// </summary>
        /// <returns>Returns true if any entity has errors, false otherwise.</returns>
        public bool HasErrors(object appContext)
        {
            foreach (EntityEditor entityEditor in _entityEditorTable.Values)
            {
                // GetErrors runs per entity until the first one reports any error.
                if (entityEditor.GetErrors(appContext).Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Gets the entity(ies) handled by this edit manager.
		/// </summary>
		public Entity[] GetEntities() 
		{
			// Entities come in Hashtable enumeration order, not in the order AddEntity registered
			// them.
			Entity[] result = new Entity[_entityEditorTable.Count];
			int i = 0;
			foreach (EntityEditor entityEditor in _entityEditorTable.Values)
			{
				result[i] = entityEditor.Entity;
				i++;
			}
			return result;
		}

		public Entity GetEntity(string entityId)
		{
			// An unknown id yields a null editor, so reading Entity throws NullReferenceException
			// here instead of the ArgumentException the other lookups raise.
			EntityEditor entityEditor = (EntityEditor)_entityEditorTable[entityId];
			return entityEditor.Entity;
		}
		#endregion

		#region Private Methods

		private bool IsEntityControl(Control control)
		{
			// A type test, so a null Tag or a Tag of any other type gives false.
			return (control.Tag is ControlEntityTag);
		}

		#endregion
	}
}
