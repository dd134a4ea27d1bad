/*
 * Moves DateTime values between an entity member and a DateTimePicker, using the picker's check
 * box to stand for an absent value on nullable members.
 */
namespace Retina.Windows.Forms {
    using System;
    using System.Windows.Forms;

    internal sealed class DateTimePickerAdapter : IControlAdapter {
        public Type ControlType {
            get {
                return typeof(DateTimePicker);
            }
        }

        public void SetValue(object control, EntityMember member, object dataValue) {
            DateTimePicker dtp = (DateTimePicker)control;
            // For a nullable member, no value shows an unchecked check box, while a value hides
            // the check box and sets the date. A value that is not a DateTime counts as absent.
            if (member.GetDataType().IsNullable) {
                DateTime? dt = dataValue as DateTime?;
                if (!dt.HasValue) {
                    dtp.ShowCheckBox = true;
                    dtp.Checked = false;
                }
                else {
                    dtp.ShowCheckBox = false;
                    dtp.Checked = true;
                }
                if (dt.HasValue)
                    dtp.Value = dt.Value;
            }
            else {
                // A non-nullable member needs a DateTime; null throws on this cast.
                dtp.Value = (DateTime)dataValue;
            }
        }

        public object GetValue(object control, EntityMember member) {
            DateTimePicker dtp = (DateTimePicker)control;
            // An unchecked picker reads as null for every member, nullable or not.
            if (!dtp.Checked)
                return null;
            else
                return dtp.Value;
        }
    }
}
