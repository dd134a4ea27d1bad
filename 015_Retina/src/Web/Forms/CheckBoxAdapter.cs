/*
 * Moves boolean values between an entity member and a web CheckBox, treating a nullable member's
 * null as unchecked.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Web.UI.WebControls;

	internal sealed class CheckBoxAdapter : IControlAdapter
	{
		#region IControlAdapter Members

		public Type ControlType
		{
			get { return typeof(CheckBox); }
		}

		public void SetValue(object control, EntityMember member, object dataValue)
		{
			if (member.GetDataType().IsNullable)
			{
				bool? value = (bool?) dataValue;

				if (!value.HasValue)
				{
					CheckBox checkBoxNullable = (CheckBox) control;
					checkBoxNullable.Checked = false;
				}
				else
				{
					CheckBox checkBox = (CheckBox) control;
					checkBox.Checked = value.Value;
				}
			}
			else
			{
				CheckBox checkBox = (CheckBox) control;
				checkBox.Checked = (bool) dataValue;
			}
		}

		public object GetValue(object control, EntityMember member)
		{
			CheckBox checkBox = (CheckBox) control;

			// Nullable members read back null when unchecked, so false is never returned for them,
			// and a null set earlier comes back as null.
			if (member.GetDataType().IsNullable && !checkBox.Checked)
				return null;
			else
				return checkBox.Checked;
		}

		#endregion
	}
}
