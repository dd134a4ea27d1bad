/*
 * Moves a date between an entity member and the single selected date of a web Calendar.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Web.UI.WebControls;

	internal sealed class DateTimePickerAdapter : IControlAdapter
	{
		#region IControlAdapter Members

		public Type ControlType
		{
			get { return typeof(Calendar); }
		}

		/// <summary>
		/// A null dataValue clears the selected date of the calendar.
		/// </summary>
		public void SetValue(object control, EntityMember member, object dataValue)
		{
			Calendar calendarControl = (Calendar) control;

			if (dataValue == null)
				calendarControl.SelectedDates.Clear();
			else
				calendarControl.SelectedDate = (DateTime) dataValue;
		}

		public object GetValue(object control, EntityMember member)
		{
			Calendar calendarControl = (Calendar) control;
			// SelectedDate goes through the member's data type conversion, so the returned value
			// takes whatever form ConvertValue gives it.
			return member.GetDataType().ConvertValue(calendarControl.SelectedDate);
		}

		#endregion
	}
}
