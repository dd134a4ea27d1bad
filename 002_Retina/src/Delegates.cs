using System;
using System.Data;

namespace Retina
{
	/// <summary>
	/// Handler of AuditManager.OnPersistenceAction, called after each command Retina runs for an entity.
	/// </summary>
	public delegate void PersistenceActionDelegate(EntityStorageDefn entityDefn, Entity entity, PersistenceAction action, Guid txnId, IDbCommand command);

	/// <summary>
	/// Handler of ConstraintManager.OnBrokenConstraint; setting ignoreException lets the save go on.
	/// </summary>
	public delegate void BrokenConstraintDelegate(Entity entity, ValidationError[] errors, out bool ignoreException);

	/// <summary>
	/// Handler of ConstraintManager.OnHeldConstraint.
	/// </summary>
	public delegate void HeldConstraintDelegate(Entity entity, ValidationError[] constraints);

	/// <summary>
	/// A check an entity runs without the data store.
	/// </summary>
	public delegate IConstraintResult ClientConstraint(object appContext);

	/// <summary>
	/// A check an entity runs inside the transaction of a save.
	/// </summary>
	public delegate IConstraintResult ServerConstraint(ITxnContext txnContext, object appContext);

	/// <summary>
	/// Code an entity runs before or after an action.
	/// </summary>
	public delegate void Trigger(ITxnContext txnContext, object appContext);

	/// <summary>
	/// A compiled call of a parameterless constructor.
	/// </summary>
	public delegate object InstantiateObjectHandler();
}
