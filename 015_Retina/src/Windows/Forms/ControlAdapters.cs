/*
 * Adapters that copy entity member values into WinForms controls and back, converting through the
 * member's data type.
 */
using System;
using System.Windows.Forms;
using Retina.Utility;

namespace Retina.Windows.Forms
{
    internal sealed class TextBoxAdapter : IControlAdapter
    {
        public Type ControlType
        {
            get { return typeof(TextBox); }
        }

        public void SetValue(object control, EntityMember member, object dataValue)
        {
            TextBox textBox = (TextBox)control;
            // An invalid value leaves the box's current text as it is; a valid one is converted
            // first and then formatted for display.
            if (member.GetDataType().IsValidValue(dataValue) == true)
            {
                textBox.Text = member.GetDataType().GetFormattedValue(member.GetDataType().ConvertValue(dataValue));
            }
        }

        public object GetValue(object control, EntityMember member)
        {
            TextBox textBox = (TextBox)control;

            string formattedValue = textBox.Text;

            // Text that fails validation is returned as the raw string rather than converted, so
            // the caller receives a string for that member.
            if (member.GetDataType().IsValidValue(formattedValue) == true)
            {
                return member.GetDataType().ConvertValue(formattedValue);
            }

            return formattedValue;
        }
    }

    internal sealed class CheckBoxAdapter : IControlAdapter
    {
        public Type ControlType
        {
            get { return typeof(CheckBox); }
        }

        public void SetValue(object control, EntityMember member, object dataValue)
        {
            // For a nullable member a null converted value shows as the indeterminate third state.
            // A non-nullable member's converted value is unboxed straight to bool.
            if (member.GetDataType().IsNullable == true)
            {
                bool? convertedValue = (bool?)member.GetDataType().ConvertValue(dataValue);
                if (convertedValue == null)
                {
                    CheckBox checkBox = (CheckBox)control;
                    checkBox.CheckState = CheckState.Indeterminate;
                }
                else
                {
                    CheckBox checkBox = (CheckBox)control;
                    checkBox.Checked = convertedValue.Value;
                }
            }
            else
            {
                CheckBox checkBox = (CheckBox)control;
                checkBox.Checked = (bool)member.GetDataType().ConvertValue(dataValue);
            }
        }

        public object GetValue(object control, EntityMember member)
        {
            CheckBox checkBox = (CheckBox)control;
            // Indeterminate maps back to null, mirroring SetValue; otherwise the boxed Checked
            // flag is returned.
            if (checkBox.CheckState == CheckState.Indeterminate)
            {
                return null;
            }
            else
            {
                return checkBox.Checked;
            }
        }
    }


}
