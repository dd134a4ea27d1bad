/*
 * Binds a DataGrid to a list-valued member: SetValue assigns the list as DataSource and binds it,
 * and GetValue returns whatever DataSource currently holds as an IList.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Collections;
	using System.Web.UI.WebControls;

	internal sealed class DataGridAdapter : IControlAdapter
	{
		#region IControlAdapter Members

		public Type ControlType
		{
			get { return typeof(DataGrid); }
		}

		public void SetValue(object control, EntityMember member, object dataValue)
		{
			DataGrid dataGridControl = (DataGrid) control;

			dataGridControl.DataSource = (IList) dataValue;
			dataGridControl.DataBind();
		}

		public object GetValue(object control, EntityMember member)
		{
			return (IList) ((DataGrid) control).DataSource;
		}

		#endregion
	}
}
