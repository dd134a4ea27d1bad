/*
 * Process-wide registry mapping a WinForms control type to the adapter that reads and writes
 * entity values for it. The five defaults are registered on first use, and Add can extend or
 * replace them.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Retina.Utility;

namespace Retina.Windows.Forms
{
    internal sealed class ControlAdapterCache
	{
        /// <summary>
        /// Static field initializers run before this body, so the default array and the table exist
        /// here even though they are declared below.
        /// </summary>
        static ControlAdapterCache()
        {
            foreach (IControlAdapter controlAdapter in s_DefaultControlAdapters)
                s_ControlAdapterTable.Add(controlAdapter.ControlType, controlAdapter);

        }

        private ControlAdapterCache()
        {
        }

        private static readonly IControlAdapter[] s_DefaultControlAdapters = new IControlAdapter[]
            {
                new TextBoxAdapter(),
                new CheckBoxAdapter(),
                new ComboBoxAdapter(),
                new DateTimePickerAdapter(),
                new DataGridAdapter()
            };

        private static Hashtable s_ControlAdapterTable = new Hashtable();

        static public IControlAdapter Get(Control control)
		{
            // Lookup uses the exact runtime type, so a control derived from TextBox has no adapter
            // unless one is added for it, and Get throws ArgumentException.
            IControlAdapter cs = (IControlAdapter)s_ControlAdapterTable[control.GetType()];

            if (cs == null)
				throw new ArgumentException(string.Format("No control adapter found for {0}", control.GetType()), "control");
			
			return cs;
		}

        public static void Add(IControlAdapter controlAdapter)
        {
            // Removing first lets Add replace an existing registration instead of failing on the
            // duplicate key.
            if (s_ControlAdapterTable.Contains(controlAdapter.ControlType))
                s_ControlAdapterTable.Remove(controlAdapter.ControlType);

            s_ControlAdapterTable.Add(controlAdapter.ControlType, controlAdapter);
        }
    }
}
