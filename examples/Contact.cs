using System;

namespace Retina.Examples
{
	/// <summary>
	/// The entity the examples edit: a contact with a name that must be given.
	/// </summary>
	[Serializable]
	[TypeStorage(TableName = "Contact", DefaultPersistencePolicy = PersistencePolicy.None)]
	public class Contact : Entity
	{
		[FieldStorage(IsKey = true)]
		public int Id;

		[FieldStorage]
		public string Name;

		[FieldStorage]
		public bool Active;

		[FieldStorage]
		public DateTime Born;

		[FieldStorage]
		public string Kind;

		public override ClientConstraint[] GetClientConstraints()
		{
			return new ClientConstraint[] { NameGiven };
		}

		private IConstraintResult NameGiven(object appContext)
		{
			if (string.IsNullOrEmpty(Name))
			{
				return new BrokenConstraint("A contact needs a name.", "Name");
			}
			return new HeldConstraint("Name given.", "Name");
		}
	}
}
