using System;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{    
    /// <summary>
    /// A set of methods for a Condition.
    /// </summary>
    public interface IConditionMethods
    {
        /// <summary>
        /// A method invoked when the condition AddComment method is called.
        /// </summary>		
        StatusCode AddComment(RequestContext context, ConditionModel model, Byte[] EventId, LocalizedText Comment);

        #region UaVersion >= 220        
        /// <summary>
        /// A method invoked when the condition Disable method is called.
        /// </summary>		
        StatusCode Disable(RequestContext context, ConditionModel model);

        /// <summary>
        /// A method invoked when the condition Enable method is called.
        /// </summary>		
        StatusCode Enable(RequestContext context, ConditionModel model);
        #endregion
    }
}
