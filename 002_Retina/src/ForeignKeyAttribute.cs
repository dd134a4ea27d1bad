using System;

namespace Retina
{
    /// <summary>
    /// Provides a way to create loose associations between types, without the need for real foreign keys.
    /// Many ForeignKeyAttribute can be defined per type, allowing for many parent associations.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple=true)]
    public sealed class ForeignKeyAttribute : Attribute
    {
        /// <summary>
        /// Parent field to associate with.
        /// </summary>
        public string ParentFieldName;
        /// <summary>
        /// Child field to associate with.
        /// </summary>
        public string ChildFieldName;
    }
}
