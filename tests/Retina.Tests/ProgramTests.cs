using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Retina.Tests
{
	/// <summary>
	/// The test program (001): its button rebuilds the DiscardableTestingType table on the SQL Server
	/// named in its box and saves one sample record, here through the SQL Server stand-in.
	/// </summary>
	public class ProgramTests
	{
		[Fact]
		public void ButtonRebuildsTheTableAndSavesOneSampleRecord()
		{
			string connection = Settings.SqlServer("G3Db");
			Form form = CreateMainForm();
			form.Show();
			try
			{
				Assert.Empty(Click(form, connection));
				Assert.Equal(1, Count(connection));
				Assert.Empty(Click(form, connection));
				Assert.Equal(1, Count(connection));
				using (SqlConnection sql = new SqlConnection(connection))
				{
					sql.Open();
					SqlDataReader reader = new SqlCommand("select StringData, BooleanData, DoubleData from DiscardableTestingType", sql).ExecuteReader();
					Assert.True(reader.Read());
					Assert.Equal("some string data", reader.GetString(0));
					Assert.True(reader.GetBoolean(1));
					Assert.Equal(10343.09d, reader.GetDouble(2));
				}
				Assert.NotEmpty(Click(form, "Server=127.0.0.1,1;User ID=sa;Password=x;Initial Catalog=G3Db;Connect Timeout=2"));
			}
			finally
			{
				form.Close();
			}
		}

		/// <summary>
		/// The main form, made the way MyApplication.OnCreateMainForm makes it.
		/// </summary>
		private static Form CreateMainForm()
		{
			Type project = typeof(WindowsApplication1.Form1).Assembly.GetType("WindowsApplication1.My.MyProject");
			object forms = project.GetProperty("Forms", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);
			return (Form)forms.GetType().GetProperty("Form1").GetValue(forms, null);
		}

		/// <summary>
		/// Types the connection string and clicks the button; returns the texts of the message boxes it showed.
		/// </summary>
		private static List<string> Click(Form form, string connection)
		{
			form.Controls["txtConnectionString"].Text = connection;
			return Dialogs.Run(form, ((Button)form.Controls["Button1"]).PerformClick);
		}

		private static int Count(string connection)
		{
			using (SqlConnection sql = new SqlConnection(connection))
			{
				sql.Open();
				return (int)new SqlCommand("select count(*) from DiscardableTestingType", sql).ExecuteScalar();
			}
		}
	}
}
