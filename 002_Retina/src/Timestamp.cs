namespace Retina
{
	/// <summary>
	/// Timestamp field type wrapper
	/// </summary>
	public struct Timestamp
	{
		/// <summary>
		/// Storage value of the timestamp field
		/// </summary>
		public object StorageValue;

		/// <summary>
		/// Returns a string representation of the timestamp
		/// </summary>
		/// <returns>string</returns>
		public override string ToString()
		{
			// A null storage value prints as an empty string instead of throwing.
			if (this.StorageValue != null)
				return this.StorageValue.ToString();
			else
				return string.Empty;
		}
	}
}
