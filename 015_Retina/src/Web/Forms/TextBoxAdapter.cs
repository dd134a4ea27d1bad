/*
 * Converts between member values and TextBox text, using the member's data type to validate,
 * convert and format.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Web.UI.WebControls;

	internal sealed class TextBoxAdapter : IControlAdapter
	{
		#region IControlAdapter Members

		public Type ControlType
		{
			get { return typeof(TextBox); }
		}

		public void SetValue(object control, EntityMember member, object dataValue)
		{
			TextBox textBox = (TextBox) control;

			// A value that fails validation leaves the existing text unchanged.
			if (member.GetDataType().IsValidValue(dataValue))
			{
				// Convert the value to text
				textBox.Text = member.GetDataType().GetFormattedValue(
					member.GetDataType().ConvertValue(dataValue));
			}
		}

		public object GetValue(object control, EntityMember member)
		{
			TextBox textBox = (TextBox) control;

			string textValue = textBox.Text;
			// Text that fails validation is returned as the raw string, so EntityEditor can store
			// it and record a data type error.
			if (member.GetDataType().IsValidValue(textValue))
				return member.GetDataType().ConvertValue(textValue);
			else
				return textValue;
		}

		#endregion
	}
}
