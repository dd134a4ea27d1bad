/*
 * Maps between an entity member and a DropDownList by matching item values against the property or
 * field named by DataValueField. SetValue selects the item whose Value equals that text. GetValue
 * walks the bound data source and returns the entity whose value text equals the selected item's
 * Value, or the raw selected Value when no IList data source is set.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Collections;
	using System.Reflection;
	using System.Web.UI.WebControls;

	internal sealed class ComboBoxAdapter : IControlAdapter
	{
		#region IControlAdapter Members

		public Type ControlType
		{
			get { return typeof(DropDownList); }
		}

		public void SetValue(object control, EntityMember member, object dataValue)
		{
			DropDownList dropDownList = (DropDownList) control;

			// A null value returns early and leaves the current selection as it is.
			if (dataValue == null)
				return;

			// Default the selected index
			dropDownList.SelectedIndex = -1;

			// Extract the text for the member
			string dataValueText = dataValue.ToString();
			// A property is tried before a field, with non-public members included; if neither
			// matches, the value's own ToString is used. For example, with DataValueField "Id", an
			// entity whose Id is 7 matches the item with Value "7".
			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
			Type dataValueType = dataValue.GetType();

			PropertyInfo dataValueProperty = dataValueType.GetProperty(dropDownList.DataValueField, flags);
			if (dataValueProperty != null)
			{
				dataValueText = dataValueProperty.GetValue(dataValue, null).ToString();
			}
			else
			{
				FieldInfo dataValueField = dataValueType.GetField(dropDownList.DataValueField, flags);
				if (dataValueField != null)
					dataValueText = dataValueField.GetValue(dataValue).ToString();
			}

			// Find the list item that best matches
			foreach (ListItem listItem in dropDownList.Items)
			{
				if (listItem.Value.Equals(dataValueText))
				{
					listItem.Selected = true;
					break;
				}
			}
		}

		public object GetValue(object control, EntityMember member)
		{
			DropDownList dropDownList = (DropDownList) control;
			IList dataSource = dropDownList.DataSource as IList;

			if (dataSource == null)
				return dropDownList.SelectedItem.Value;

			BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;
			string dataValueText = null;
			Type dataValueType = null;
			PropertyInfo dataValueProperty = null;
			FieldInfo dataValueField = null;

			foreach (Entity dataValue in dataSource)
			{
				// The member lookups are done once, from the first item's type, and reused for the
				// rest, so all items are taken to share that type.
				if (dataValueType == null)
				{
					dataValueType = dataValue.GetType();
					dataValueProperty = dataValueType.GetProperty(dropDownList.DataValueField, flags);
					dataValueField = dataValueType.GetField(dropDownList.DataValueField, flags);
				}

				if (dataValueProperty != null)
				{
					dataValueText = dataValueProperty.GetValue(dataValue, null).ToString();
				}
				else if (dataValueField != null)
				{
					dataValueText = dataValueField.GetValue(dataValue).ToString();
				}
				else
				{
					dataValueText = dataValue.ToString();
				}

				if (dataValueText == dropDownList.SelectedItem.Value)
					return dataValue;
			}

			return null;
		}

		#endregion
	}
}
