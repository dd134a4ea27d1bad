/*
 * Maps Windows Forms control types to adapters. The static constructor seeds a table with the five
 * default adapters keyed by their ControlType, Get looks an adapter up by a control's runtime
 * type, and Add registers or replaces one.
 */
namespace Retina.Windows.Forms
{
	using System;
	using System.Collections;

	/// <summary>
	/// Caches the control adapters used for each Windows Forms control type.
	/// </summary>
	internal sealed class ControlAdapterCache
	{
		static readonly IControlAdapter[] s_DefaultControlAdapters = new IControlAdapter[]
			{
                new TextBoxAdapter () ,
                new CheckBoxAdapter () ,
                new ComboBoxAdapter () ,
                new DateTimePickerAdapter() ,
                new DataGridAdapter()
			};
		
		static Hashtable s_ControlAdapterTable;
		
		static ControlAdapterCache ()
		{
			s_ControlAdapterTable = new Hashtable ();
			foreach ( IControlAdapter adapter in s_DefaultControlAdapters )
				s_ControlAdapterTable.Add ( adapter.ControlType, adapter ) ;
		}

		private ControlAdapterCache ()
		{
		}

		public static IControlAdapter Get ( System.Windows.Forms.Control control )
		{
			// The lookup matches the exact runtime type, so a control derived from a registered
			// type finds no adapter; a missing key yields null, which becomes an
			// ArgumentException.
			IControlAdapter adapter = ( IControlAdapter ) s_ControlAdapterTable[control.GetType()];
			if ( adapter == null )
				throw new ArgumentException (
					string.Format ( "No control adapter found for {0}", control.GetType () ),
					"control" ) ;
			return adapter ;
		}

		public static void Add ( IControlAdapter controlAdapter )
		{
			// Hashtable.Add throws on a duplicate key, so an existing entry is removed first; the
			// last adapter added for a type wins.
			if ( s_ControlAdapterTable.Contains ( controlAdapter.ControlType ) )
				s_ControlAdapterTable.Remove ( controlAdapter.ControlType ) ;
			s_ControlAdapterTable.Add ( controlAdapter.ControlType, controlAdapter ) ;
		}
	}
}
