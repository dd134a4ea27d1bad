/*
 * A sealed ConstraintResult whose three constructors pass a status message, plus optionally one
 * field name or an array of them, straight to the base class.
 */
namespace Retina
{
	public sealed class HeldConstraint : ConstraintResult
	{
		#region Public Constructors
		public HeldConstraint(string statusMessage) : base(statusMessage)
		{
		}
		public HeldConstraint(string statusMessage, string[] fieldsAffected) : base(statusMessage, fieldsAffected)
		{
		}
		public HeldConstraint(string statusMessage, string fieldAffected) : base(statusMessage, fieldAffected)
		{
		}
		#endregion
	}
}
