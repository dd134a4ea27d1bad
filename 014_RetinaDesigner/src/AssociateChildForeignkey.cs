/*
 * Pairs a child field name with its associated field name in another table, held as two strings;
 * the Category and Description attributes group and label both properties in a property grid.
 */
using System;
using System.ComponentModel;

namespace Retina.Designer
{
    [Serializable]
    public class AssociateChildForeignKey
    {
        /// <summary>
        /// Both backing fields start null, and the setters store any value without checks.
        /// </summary>
        private string childFieldName;
        private string childAssociatedFieldName;

        [Description("Defines the name of the child field name in this foreign key.")]
        [Category("Relationship")]
        public string ChildFieldName
        {
            get { return childFieldName; }
            set { childFieldName = value; }
        }

        [Category("Relationship")]
        [Description("Defines the name of the associated child field name in the associated table.")]
        public string ChildAssociatedFieldName
        {
            get { return childAssociatedFieldName; }
            set { childAssociatedFieldName = value; }
        }
    }
}
