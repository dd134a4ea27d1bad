using System;
using System.Collections.Specialized;

namespace Retina
{
    /// <summary> 
    /// A static class to help with implementation of parameters.  
    /// </summary>
    /// <remarks>
    /// The intention here is to use this class to compile a dynamic set 
    /// of parameters which can then be used to drive the selection of 
    /// data.
    /// </remarks>
    public sealed class ParametersHelper
    {
        #region constructors
        private ParametersHelper()
        {
        }
        #endregion

        #region methods
        /// <summary>
        /// Deals with parameters which need to make reference
        /// to other parameters.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The intention here is to provide a mechanism for parameters to 
        /// override each other. For instance the 
        /// <c>Site</c> parameter might want to contain the value from the
        /// <c>Business Unit</c> parameter if no explicit Site is found. 
        /// </para>
        /// </remarks>
        public static NameValueCollection ResolveParameters(NameValueCollection oldParams, NameValueCollection newParams)
        {
            // The result is always the oldParams instance, which is changed in place. Empty or
            // null newParams leave it unchanged.
            if(newParams == null || newParams.Count == 0)
                return oldParams;
            if(newParams.Count > 0)
            {
                for(int i = 0; i < newParams.Count; i++)
                {
                    for(int j = 0; j < oldParams.Count; j++)
                    {
                        // Stops at the first old key equal to the new one, so only old parameters
                        // before it are substituted.
                        if(newParams.GetKey(i) == oldParams.GetKey(j))
                            break;
                        // If old has BusinessUnit="BU1" and new has Site="$(BusinessUnit)", then
                        // Site="BU1" is added to old.
                        string refParamPlace = string.Format("$({0})",oldParams.GetKey(j));
                        if(newParams[i].IndexOf(refParamPlace) != -1)
                        {
                            string key = newParams.GetKey(i);
                            string val = newParams[i].Replace(refParamPlace,oldParams[j]);
                            // Add appends, so each matching placeholder adds a further value under
                            // the same key. New values with no placeholder are never copied.
                            oldParams.Add(key,val);
                        }
                    }
                }
            }
            return oldParams;
        }
        #endregion
    }
}
