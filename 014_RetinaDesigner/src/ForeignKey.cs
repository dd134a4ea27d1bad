/*
 * Links one field in a parent entity to one field in a child entity by name, as a serializable
 * pair of strings shown under Relationship in a property grid.
 */
using System;
using System.ComponentModel;

namespace Retina.Designer
{
    [Serializable]
    public class ForeignKey
    {
        private string parentFieldName;
        private string childFieldName;

        [Category("Relationship")]
        [Description("Enter the name of the field in the parent entity.")]
        public string ParentFieldName
        {
            get { return parentFieldName; }
            set { parentFieldName = value; }
        }

        [Category("Relationship")]
        [Description("Enter the name of the field in the child entity.")]
        public string ChildFieldName
        {
            get { return childFieldName; }
            // Either name may stay null.
            set { childFieldName = value; }
        }
    }
}
