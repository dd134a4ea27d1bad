/*
 * Holds the parent side of an association: a parent field name and its associated field name in
 * another table, shown under the same Relationship category in a property grid.
 */
using System;
using System.ComponentModel;

namespace Retina.Designer
{
    [Serializable]
    public class AssociateParentForeignKey
    {
        private string parentFieldName;
        /// <summary>
        /// Serializable covers these private fields, and nothing keeps them non-null or distinct.
        /// </summary>
        private string parentAssociatedFieldName;

        [Category("Relationship")]
        [Description("Defines the name of the parent field name in this foreign key.")]
        public string ParentFieldName
        {
            get { return parentFieldName; }
            set { parentFieldName = value; }
        }

        [Category("Relationship")]
        [Description("Defines the name of the associated parent field name in the associated table.")]
        public string ParentAssociatedFieldName
        {
            get { return parentAssociatedFieldName; }
            set { parentAssociatedFieldName = value; }
        }
    }
}
