using System;
using Retina;

namespace WindowsApplication1
{
    /// <summary>
    /// The sample record the program saves: a string key set by the program and three data fields.
    /// </summary>
    [Serializable]
    [TypeStorage(TableName = "DiscardableTestingType", DefaultPersistencePolicy = PersistencePolicy.None)]
    public class DiscardableTestingType : Entity
    {
        [FieldStorage("ObjectKey", IsKey = true)]
        public string ObjectKey;

        [FieldStorage("StringData")]
        public string StringData;

        [FieldStorage("BooleanData")]
        public bool BooleanData;

        [FieldStorage("DoubleData")]
        public double DoubleData;
    }
}
