/*
 * Holds one adapter per exact control type, filled when the type initializes with the five default
 * adapters; Get matches on the control's runtime type, so a subclass of a registered control finds
 * no adapter.
 */
namespace Retina.Web.Forms
{
	using System;
	using System.Collections;
	using System.Web.UI;

	internal sealed class ControlAdapterCache
	{
		private static readonly IControlAdapter[] s_DefaultControlAdapters = new IControlAdapter[]
		{
			new TextBoxAdapter(),
			new CheckBoxAdapter(),
			new ComboBoxAdapter(),
			new DateTimePickerAdapter(),
			new DataGridAdapter()
		};

		private static Hashtable s_ControlAdapterTable;

		static ControlAdapterCache()
		{
			s_ControlAdapterTable = new Hashtable();

			// Add the default set of bindings
			foreach (IControlAdapter adapter in s_DefaultControlAdapters)
				s_ControlAdapterTable.Add(adapter.ControlType, adapter);
		}

		private ControlAdapterCache()
		{
		}

		public static IControlAdapter Get(Control control)
		{
			// The Hashtable indexer gives null for a missing key, which is turned into an
			// ArgumentException.
			IControlAdapter adapter = (IControlAdapter) s_ControlAdapterTable[control.GetType()];
			if (adapter == null)
			{
				throw new ArgumentException(String.Format("No control adapter found for {0}", control.GetType()), "control");
			}

			return adapter;
		}

		public static void Add(IControlAdapter controlAdapter)
		{
			// Replaces any adapter already registered for the same control type, since
			// Hashtable.Add would throw on the duplicate key.
			if (s_ControlAdapterTable.Contains(controlAdapter.ControlType))
				s_ControlAdapterTable.Remove(controlAdapter.ControlType);

			s_ControlAdapterTable.Add(controlAdapter.ControlType, controlAdapter);
		}


	}
}
