using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

namespace Retina.Tests
{
	/// <summary>
	/// Runs what a user does on a form and closes the message boxes it shows, as the user would.
	/// </summary>
	internal static class Dialogs
	{
		/// <summary>
		/// Runs the action; returns the texts of the message boxes it showed.
		/// </summary>
		internal static List<string> Run(Form form, Action action)
		{
			List<string> messages = new List<string>();
			Timer closer = new Timer { Interval = 200 };
			closer.Tick += delegate
			{
				List<Form> dialogs = new List<Form>();
				foreach (Form open in Application.OpenForms)
				{
					if (open != form)
					{
						dialogs.Add(open);
					}
				}
				foreach (Form dialog in dialogs)
				{
					FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
					messages.Add(text == null ? dialog.Text : (string)text.GetValue(dialog));
					dialog.Close();
				}
			};
			closer.Start();
			try
			{
				action();
			}
			finally
			{
				closer.Stop();
			}
			return messages;
		}
	}
}
