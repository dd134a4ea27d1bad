using System;


namespace Retina
{
    /// <summary>
    /// An association like AssociateParentForeignKeyAttribute, but implemented on a child class.
    /// Provides a way to create loose associations between types, without the need for real foreign keys.
    /// Many AssociateChildForeignKeyAttributes can be defined per type, allowing for many child classes to be associated.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AssociateChildForeignKeyAttribute : Attribute
    {
        /// <summary>
        /// The child field to associate with.
        /// </summary>
        public string ChildFieldName;

        /// <summary>
        /// The name of the application layer field to associate with.
        /// </summary>
        public string ChildAssociatedFieldName;
    }
}
