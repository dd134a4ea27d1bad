/*
 * Binds a list-valued entity member to a DataGrid by setting the list as the grid's DataSource,
 * and reads it back the same way.
 */
namespace Retina.Windows.Forms {
    using System;
    using System.Collections;
    using System.Windows.Forms;

    internal sealed class DataGridAdapter : IControlAdapter {
        public Type ControlType {
            get {
                return typeof(DataGrid);
            }
        }

        public void SetValue(object control, EntityMember member, object dataValue) {
            DataGrid dg = (DataGrid)control;
            // A value that is not an IList throws InvalidCastException; null clears the grid.
            dg.DataSource = (IList)dataValue;
        }

        public object GetValue(object control, EntityMember member) {
            DataGrid dg = (DataGrid)control;
            return (IList)dg.DataSource;
        }
    }
}
