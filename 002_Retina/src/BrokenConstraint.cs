/*
 * A sealed ConstraintResult whose three constructors pass an error message, plus optionally one
 * field name or an array of them, straight to the base class.
 */
namespace Retina
{
	public sealed class BrokenConstraint : ConstraintResult
	{
		#region Public Constructors
		public BrokenConstraint(string errorMessage) : base(errorMessage)
		{
		}
		public BrokenConstraint(string errorMessage, string[] fieldsInError) : base(errorMessage, fieldsInError)
		{
		}
		public BrokenConstraint(string errorMessage, string fieldInError) : base(errorMessage, fieldInError)
		{
		}
		#endregion
	}
}
