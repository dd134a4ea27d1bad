/*
 * Abstract base for the outcome of a constraint check, holding a status message, the names of the
 * fields it concerns and the name of the constraint method. Every constructor leaves
 * FieldsAffected non-null, turning a null input into an empty array.
 */
namespace Retina {
    public abstract class ConstraintResult : IConstraintResult {
        private string _statusMessage;
        private string[] _fieldsAffected;
        private string _constraintMethodName;
       
        public ConstraintResult(string statusMessage) {
            _statusMessage = statusMessage;
            _fieldsAffected = new string[] { };
        }

        public ConstraintResult(string statusMessage, string[] fieldsAffected) {
            _statusMessage = statusMessage;
            // A passed array is stored as is, not copied, so later changes by the caller show
            // through FieldsAffected.
            if(fieldsAffected == null) {
                _fieldsAffected = new string[] { };
            } else {
                _fieldsAffected = fieldsAffected;
            }
        }          
        
        public ConstraintResult(string statusMessage, string fieldsAffected) {
            _statusMessage = statusMessage;
            if(fieldsAffected == null) {
                _fieldsAffected = new string[] { };
            } else {
                // A single field name becomes a one-element array.
                _fieldsAffected = new string[] { fieldsAffected };
            }
        }

        /// <summary>
        /// ConstraintMethodName stays null until this runs; the property has no public setter.
        /// </summary>
        internal void SetConstraintMethodName(string constraintMethodName) {
            _constraintMethodName = constraintMethodName;
        } 

        #region IConstraintResult Members

        public string StatusMessage {
            get {
                return _statusMessage;
            }
        }

        public string[] FieldsAffected {
            get {
                return _fieldsAffected;
            }
        }

        public string ConstraintMethodName {
            get {
                return _constraintMethodName;
            }
        }

        #endregion
    }   
}
