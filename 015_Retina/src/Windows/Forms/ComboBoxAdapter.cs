/*
 * Moves an entity value into a ComboBox and back. A DropDown-style box exchanges plain text. The
 * other styles match the value against each item's ValueMember, found by reflection, to choose the
 * selected item.
 */
namespace Retina.Windows.Forms {
    using System;
    using System.Reflection;
    using System.Windows.Forms;

    internal sealed class ComboBoxAdapter : IControlAdapter {
        public Type ControlType {
            get {
                return typeof(ComboBox);
            }
        }

        public void SetValue(object control, EntityMember member, object dataValue) {
            ComboBox cb = (ComboBox)control;
            // An editable box holds free text, so the value is shown as its string, and null
            // becomes empty text.
            if (cb.DropDownStyle == ComboBoxStyle.DropDown) {
                cb.Text = dataValue == null ? string.Empty : dataValue.ToString();
            }
            else {
                // The selection is cleared first, so a null value or one that matches no item
                // leaves nothing selected.
                cb.SelectedItem = null;
                if (dataValue == null)
                    return;
                BindingFlags flags =
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic;
                // For each item, ValueMember is read first as a public property, then as a field
                // of any visibility; with neither, the item itself is its value. The first item
                // whose value equals dataValue is selected.
                foreach (object item in cb.Items)
                {
                    object itemValue = item;
                    Type itemType = item.GetType();
                    PropertyInfo pi = itemType.GetProperty(cb.ValueMember);
                    if (pi != null)
                    {
                        itemValue = pi.GetValue(item, null);
                    }
                    else
                    {
                        FieldInfo fi = itemType.GetField(cb.ValueMember, flags);
                        if (fi != null)
                        {
                            itemValue = fi.GetValue(item);
                        }
                    }
                    // Equality uses the item value's Equals, so boxed types must match: an int 3
                    // does not equal a long 3.
                    if (itemValue.Equals(dataValue))
                    {
                        cb.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a public ValueMember property only, with no field lookup, and otherwise returns
        /// the selected item itself.
        /// </summary>
        public object GetValue(object control, EntityMember member) {
            ComboBox cb = (ComboBox)control;
            if (cb.DropDownStyle == ComboBoxStyle.DropDown) {
                return cb.Text;
            }
            else {
                object item = cb.SelectedItem;
                Type itemType = item.GetType();
                PropertyInfo pi = itemType.GetProperty(cb.ValueMember);
                if (pi != null)
                {
                    return pi.GetValue(item, null);
                }
                else
                {
                    return item;
                }
            }
        }
    }
}
