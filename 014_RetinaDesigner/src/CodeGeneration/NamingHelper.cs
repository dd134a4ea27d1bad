namespace Retina.Designer.CodeGeneration
{
	using System;

	/// <summary>
	/// Names made from the names of a model's classes.
	/// </summary>
	public static class NamingHelper
	{
		/// <summary>
		/// The English plural of a noun: Category gives Categories, Address Addresses, Order Orders.
		/// </summary>
		public static string GetPlural(string name)
		{
			if (string.IsNullOrEmpty(name))
				return name;
			if (name.Length > 1 && name.EndsWith("y", StringComparison.OrdinalIgnoreCase) && "aeiou".IndexOf(char.ToLowerInvariant(name[name.Length - 2])) < 0)
				return name.Substring(0, name.Length - 1) + "ies";
			foreach (string ending in new string[] { "s", "x", "z", "ch", "sh" })
			{
				if (name.EndsWith(ending, StringComparison.OrdinalIgnoreCase))
					return name + "es";
			}
			return name + "s";
		}
	}
}
