/*
 * Moves values both ways between ASP.NET web controls and entity members, one adapter class per
 * control type, each naming its control type through ControlType. SetValue writes an entity value
 * into a control and GetValue reads the control back into a value for the member. The text box
 * relies on the member's data type to check, convert and format values. The check box treats a
 * null NullableBoolean as unchecked. The drop-down list matches objects to items through its
 * DataValueField. The grid binds a list directly.
 */
using System;
using System.Collections;
using System.Reflection;
using NullableTypes;

using WebCtrl = System.Web.UI.WebControls;


namespace Retina.Web.Forms
{
	internal sealed class TextBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get {
				return typeof(WebCtrl.TextBox);
			}
		}


		/// <summary>
		/// Only a value the member's data type accepts is written, converted first and then
		/// formatted; an invalid value leaves the current text unchanged.
		/// </summary>
		public void SetValue(object control, EntityMember member, object controlValue)
		{
			WebCtrl.TextBox target = (WebCtrl.TextBox)control;
			if (member.GetDataType().IsValidValue(controlValue))
			{
				target.Text = member.GetDataType().GetFormattedValue(member.GetDataType().ConvertValue(controlValue));
			}
		}


		public object GetValue(object control, EntityMember member)
		{
			WebCtrl.TextBox ctrl = (WebCtrl.TextBox)control;

			string v = ctrl.Text;
			// Text the data type rejects is returned as the raw string instead of a converted
			// value, so the caller gets exactly what was typed.
			if (member.GetDataType().IsValidValue(v))
			{
				return member.GetDataType().ConvertValue(v);
			}
			else
			{
				return v;
			}
		}
	}
	

	internal sealed class CheckBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get {
				return typeof(WebCtrl.CheckBox);
			}
		}


		public void SetValue(object control, EntityMember member, object controlValue)
		{
			// A null NullableBoolean shows as unchecked; any value that is neither a
			// NullableBoolean nor a bool makes the cast below throw InvalidCastException.
			if (controlValue is NullableBoolean)
			{
				NullableBoolean value = (NullableBoolean)controlValue;
				if (value.IsNull) {
					WebCtrl.CheckBox target = (WebCtrl.CheckBox)control;
					target.Checked = false;
				}
				else {
					WebCtrl.CheckBox target = (WebCtrl.CheckBox)control;
					target.Checked = value.Value;
				}
			}
			else
			{
				WebCtrl.CheckBox target = (WebCtrl.CheckBox)control;
				target.Checked = (bool)controlValue;
			}
		}


		public object GetValue(object control, EntityMember member)
		{
			WebCtrl.CheckBox ctrl = (WebCtrl.CheckBox)control;
			// For a nullable member an unchecked box reads back as NullableBoolean.Null, not
			// false, so a null set earlier survives a round trip; checked always returns a plain
			// bool.
			if (member.GetDataType().IsNullable && !ctrl.Checked)
				return NullableBoolean.Null;

			return ctrl.Checked;
		}
	}
	

	internal sealed class DateTimePickerAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get {
				return typeof(WebCtrl.Calendar);
			}
		}


		public void SetValue(object control, EntityMember member, object controlValue)
		{
			WebCtrl.Calendar target = (WebCtrl.Calendar)control;
			// A null value clears the selected date.
			if (controlValue == null)
				target.SelectedDates.Clear();
			else
				target.SelectedDate = (DateTime)controlValue;
		}


		public object GetValue(object control, EntityMember member)
		{
			WebCtrl.Calendar ctrl = (WebCtrl.Calendar)control;

			// The calendar's selected date is passed through the member's data type conversion
			// before it is returned.
			return member.GetDataType().ConvertValue(ctrl.SelectedDate);
		}
	}
	

	internal sealed class ComboBoxAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get {
				return typeof(WebCtrl.DropDownList);
			}
		}


		public void SetValue(object control, EntityMember member, object controlValue)
		{
			
			WebCtrl.DropDownList target = (WebCtrl.DropDownList)control;
			if (controlValue == null)
			{
				return;
			}

			// Clearing the selection first means at most one item ends up selected, and none if no
			// item value matches.
			target.SelectedIndex = -1;

			string value = controlValue.ToString();
			BindingFlags flags = BindingFlags.Instance |
				BindingFlags.Public	| BindingFlags.NonPublic;
			Type objectType = controlValue.GetType();
			// The compared string comes from the object's DataValueField member, property before
			// field, public or not; with neither, the object's own ToString is used. For example,
			// an object whose Id property is 7, with DataValueField "Id", selects the item whose
			// value is "7".
			PropertyInfo propInfo = objectType.GetProperty(target.DataValueField, flags);
			if (propInfo != null)
			{
				value = propInfo.GetValue(controlValue, null).ToString();
			}
			else
			{
				FieldInfo fieldInfo = objectType.GetField(target.DataValueField, flags);
				if (fieldInfo != null)
				{
					value = fieldInfo.GetValue(controlValue).ToString();
				}
			}

			foreach (WebCtrl.ListItem item in target.Items)
			{
				if (item.Value.Equals(value))
				{
					item.Selected = true;
					break;
				}
			}			
		}


		public object GetValue(object control, EntityMember member)
		{
			WebCtrl.DropDownList ctrl = (WebCtrl.DropDownList)control;

			// Without an IList data source only the selected item's Value string can be returned,
			// not an object.
			IList list = ctrl.DataSource as IList;
			if (list == null)
			{
				return ctrl.SelectedItem.Value;
			}

			BindingFlags flags = BindingFlags.Instance |
				BindingFlags.Public	| BindingFlags.NonPublic;

			string value = null;
			Type objectType = null;
			PropertyInfo propInfo = null;
			FieldInfo fieldInfo = null;
			// Every element must be an Entity, and member lookup uses the first element's type for
			// all of them; the first entity whose value string equals the selected item's Value is
			// returned, else null.
			foreach (Entity o in list)
			{
				if (objectType == null)
				{
					objectType = o.GetType();
					propInfo = objectType.GetProperty(ctrl.DataValueField, flags);
					fieldInfo = objectType.GetField(ctrl.DataValueField, flags);
				}

				if (propInfo != null)
				{
					value = propInfo.GetValue(o, null).ToString();
				}
				else if (fieldInfo != null)
				{
					value = fieldInfo.GetValue(o).ToString();
				}
				else
				{
					value = o.ToString();
				}

				if (value == ctrl.SelectedItem.Value)
				{
					return o;
				}
			}
			return null;
		}
	}
	


	internal sealed class DataGridAdapter : IControlAdapter
	{
		public Type ControlType
		{
			get {
				return typeof(WebCtrl.DataGrid);
			}
		}


		public void SetValue(object control, EntityMember member, object controlValue)
		{
			WebCtrl.DataGrid target = (WebCtrl.DataGrid)control;
			// The value must be an IList or null, and the grid is rebound on every call.
			target.DataSource = (IList)controlValue;
			target.DataBind();
		}


		public object GetValue(object control, EntityMember member)
		{
			WebCtrl.DataGrid ctrl = (WebCtrl.DataGrid)control;
			return (IList)ctrl.DataSource;
		}
	}
}
